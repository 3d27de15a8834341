/*
 * Reads a serial number from a 24-series EEPROM chip through an I2C programmer and reports it to
 * the user. After the device and chip-type checks pass, it opens a connection, powers on, writes
 * chip info, applies the protection setting, then reads the serial. Each failed step adds a note
 * line and throws, and the catch turns that into an error sound and a dialog. The finally block
 * sends lock bits and closes the connection if one was created, ends the busy state, and logs the
 * note.
 */
using System;
using System.Threading.Tasks;
using DialogHelpers;
using I2cEeprom;
using PrileNia.Resources;
using ChipProgramming;

namespace BinaryBurnVerification
{
    internal partial class BurnWorkflow
    {
        public static async Task<(bool, string)> ReadChipSerialAsync()
        {
            // The chip type is checked only after the async device check returns true; if either
            // fails, the method returns (false, "").
            if ((await ChipProgrammer.CheckDeviceAndChipAsync())
                && UIInfo.Instance.IsEeprom24ChipType)
            {
                // These flags are read in finally to decide what to report, and are set together
                // only just before the successful return.
                bool succeeded = false, started = false, resultSet = false;
                uint readValue = 0;
                I2cEepromProgrammer? connection = null;
                // Clearing the note first means the log appended in finally holds only this run's
                // lines.
                UIInfo.Instance.NoteClear();
                try
                {
                    started = true;
                    UIInfo.LogInsertTitle(Langs.read_wp_reg + "professional" + Langs.professional);
                    UIInfo.Instance.NoteAddLineString(Langs.read_wp_reg + "professional" + Langs.professional);
                    ChipProgrammer.BeginBusy();

                    connection = new I2cEepromProgrammer();
                    var conned = await connection.TryPowerOnAsync();
                    if (conned)
                    {
                        if (!connection.WriteChipInfo())
                        {
                            UIInfo.Instance.NoteAddLineString(Langs.read_ng + "step2");
                            throw new Exception(Langs.read_ng + "step2");
                        }
                        if (!connection.ApplyProtectionSetting())
                        {
                            UIInfo.Instance.NoteAddLineString(Langs.read_ng + "B4");
                            throw new Exception(Langs.read_ng + "B4");
                        }

                        // Item1 is the read success flag and Item2 the serial value.
                        var cmd = connection.ReadSerialNumber();
                        var mn = cmd.Item1;
                        var snm = cmd.Item2;
                        if (!mn)
                        {
                            UIInfo.Instance.NoteAddLineString(Langs.read_ng + "ARG");
                            throw new Exception(Langs.read_ng + "ScriptLoad");
                        }
                        // An all-ones value (0xFFFFFFFF) is reported as empty rather than
                        // returned.
                        if (snm == uint.MaxValue)
                        {
                            UIInfo.Instance.NoteAddLineString(Langs.read_ng + "empty");
                            throw new Exception(Langs.read_ng + "empty");
                        }
                        readValue = snm;
                        succeeded = true;
                        resultSet = true;
                        // Finally runs before the caller gets this tuple, so the success sound and
                        // log come first; a serial of 0x1A2B gives a message ending in "1A2B".
                        return (true, Langs.player_getted + snm.ToString("X"));
                    }
                    // Reached when TryPowerOnAsync returns false.
                    throw new Exception(Langs.dev_cannot_open + "stm32");
                }
                catch (Exception ex)
                {
                    // After handling, control leaves try/catch and reaches the final return of
                    // (false, "").
                    SoundPlayer.Play(SoundPlayer.SoundType.Error);
                    UIInfo.Instance.NoteAddLineString(ex.Message);
                    await MessageDialogs.ShowMessageAsync(ex.Message, null, null);
                }
                finally
                {
                    // Null-conditional calls cover a failure before the connection was assigned.
                    connection?.SendLockBits();
                    connection?.ResetAndClose();
                    ChipProgrammer.EndBusy();
                    // The flag is set on entry to try, so the log is appended for every attempt
                    // that got past the checks.
                    if (started)
                    {
                        if (resultSet)
                        {
                            if (succeeded)
                            {
                                SoundPlayer.Play(SoundPlayer.SoundType.Success);
                                UIInfo.Instance.NoteAddLineString(Langs.read_ok + "[0x" + readValue.ToString("X") + "]");
                            }
                            else
                            {
                                SoundPlayer.Play(SoundPlayer.SoundType.Error);
                                UIInfo.Instance.NoteAddLineString(Langs.read_ng + "step3");
                            }
                        }
                        
                        UIInfo.LogAppendContent(UIInfo.Instance.Note, true);
                    }
                }
            }
            return (false,"");
        }
    }
}
