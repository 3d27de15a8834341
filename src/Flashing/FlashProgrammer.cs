/*
 * Drives a USB flash programmer by sending numbered sub-commands under two USB command groups,
 * BootControl and FlashControl, through the base class's send and receive helpers. Nearly every
 * method picks a sub-command index and sets its high bit 0x80 when a chip index is nonzero; that
 * index is either passed in or read from the shared UIInfo.Instance.ChipCheckIndex. ProgramDevice
 * looks up chip parameters from the model and variant names given to the constructor and uploads
 * them to the device in a fixed order. The erase and wait helpers loop over addresses or time,
 * report progress to UIInfo, and stop early when the shared BurnPara.Instance.Stop flag is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ChipData;
using PrileNia.Resources;
using Localization;
using ChipProgramming;
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using UsbSupport;

namespace Flashing;

class FlashProgrammer : ChipProgrammer
{
    protected string modelName;
    protected string variantName;
    protected string prod_type;
    /// <summary>
    /// Holds the chip parameters that the last ProgramDevice call found, set even if the later
    /// upload fails.
    /// </summary>
    public ChipDescriptors.ChipInfo currentDevice;

    /// <summary>
    /// Gives 3 only when level is 3; any other stored value comes back as 4.
    /// </summary>
    public byte GetLevel()
    {
        return level == 3 ? (byte)3 : (byte)4;
    }

    public void SetLevel(byte value)
    {
        level = value;
    }

    private byte level = 3;

    /// <summary>
    /// Sets the names to empty rather than null; either way ProgramDevice rejects them through
    /// IsNullOrEmpty.
    /// </summary>
    public FlashProgrammer()
    {
        modelName = string.Empty;
        variantName = string.Empty;
    }

    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="device_path"></param>
    public FlashProgrammer(string device_path) : base(device_path)
    {
    }
    public FlashProgrammer(string device_path, string kuname, string ck) : base(device_path)
    {
        modelName = kuname;
        variantName = ck;
    }


    public FlashProgrammer(string device_path, string prod_type, string kuname, string ck) : base(device_path)
    {
        this.prod_type = prod_type;
        modelName = kuname;
        variantName = ck;
    }
    /// <summary>
    /// The reset argument is not used; the device path and both names come from the current
    /// selection and UIInfo.
    /// </summary>
    public FlashProgrammer(bool reset) : this(GetSelectedDevicePath(), UIInfo.Instance.ChipManufacturer, UIInfo.Instance.ChipName)
    {

    }

    #region OBP2 custom command

    /// <summary>
    /// OBP2_boot_io
    /// </summary>
    /// <param name="idx"></param>
    /// <returns></returns>
    public bool SendFlaggedCommand(byte idx)
    {
        byte tx_idx = 1;
        if (idx != 0)
            tx_idx |= 0x80;
        return TrySendCommand(UsbFlashProgrammer.UsbCommand.BootControl, tx_idx, 1000);
    }

    public bool SendUiFlaggedCommand()
    {
        return SendFlaggedCommand((byte)UIInfo.Instance.ChipCheckIndex);
    }

    /// <summary>
    /// OBP2_boot_io
    /// </summary>
    /// <returns></returns>
    public bool SendModeCommand()
    {
        byte tx_idx = 2;
        return TrySendCommand(UsbFlashProgrammer.UsbCommand.BootControl, tx_idx, 1000);
    }
    /// <summary>
    /// OBP2_boot_io
    /// </summary>
    /// <param name="idx"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public bool WriteFlagCommand(byte idx, bool value)
    {
        byte tx_idx = 3;
        // The byte is inverted: true sends 0 and false sends 1.
        byte[] buf = [(byte)(value ? 0 : 1)];
        if (idx != 0)
            tx_idx |= 0x80;
        return TrySendData(UsbFlashProgrammer.UsbCommand.BootControl, tx_idx, buf, (byte)buf.Length, 100);
    }

    /// <summary>
    /// OBP2_boot_io
    /// </summary>
    /// <param name="idx"></param>
    /// <param name="data"></param>
    /// <param name="cnt"></param>
    /// <returns></returns>
    public bool WriteDataCommand(byte idx, byte[] data, byte cnt)
    {
        byte tx_idx = 4;
        if (idx != 0)
            tx_idx |= 0x80;
        return TrySendData(UsbFlashProgrammer.UsbCommand.BootControl, tx_idx, data, cnt, 100);
    }

    public bool ReadDataCommand(byte idx, out byte[] rsp, byte wantbyte)
    {
        byte tx_idx = 5;
        if (idx != 0)
            tx_idx |= 0x80;
        // Gives rsp a non-null value before the receive call assigns it.
        rsp = [];
        return TryReceiveData(UsbFlashProgrammer.UsbCommand.BootControl, tx_idx, out rsp, wantbyte);
    }

    public bool Obp2ReportForPercent(out byte per)
    {
        // 0xFF is what callers see when the read fails or the reply is not exactly one byte.
        per = 0xFF;
        if (TryReceiveData(UsbFlashProgrammer.UsbCommand.FlashControl, 2, out var prssrp, 1)
            && prssrp.Length == 1)
        {
            per = prssrp[0];
            return true;
        }
        else
            return false;
    }

    public bool ReadIdentityPair(out uint[] info)
    {
        info = [];
        if (TryReceiveData(UsbFlashProgrammer.UsbCommand.FlashControl, 6, out var prssrp, 8)
            && prssrp.Length == 8)
        {
            info = new uint[2];
            //copy back info0 info1
            Buffer.BlockCopy(prssrp, 0, info, 0, 8);

            return true;
        }
        else
        {
            return false;
        }

    }

    public bool SendEnableCommand()
    {
        byte tx_idx = 15;
        if (UIInfo.Instance.ChipCheckIndex != 0)
            tx_idx |= 0x80;
        if (TrySendCommand(UsbFlashProgrammer.UsbCommand.FlashControl, tx_idx, 1000))
        {
            return true;
        }
        return false;
    }

    public int ReadCounterByte()
    {
        byte tx_idx = 16;
        if (UIInfo.Instance.ChipCheckIndex != 0)
            tx_idx |= 0x80;
        // A failed read returns 0, so a real counter value of 0 looks the same as a failure.
        if (TryReceiveData(UsbFlashProgrammer.UsbCommand.FlashControl, tx_idx, out var ret, 1))
        {
            return ret[0];
        }
        return 0;
    }


    public bool SendLockCommand()
    {
        byte tx_idx = 17;
        if (PrileNia.Resources.UIInfo.Instance.ChipCheckIndex != 0)
            tx_idx |= 0x80;
        if (TrySendCommand(UsbFlashProgrammer.UsbCommand.FlashControl, tx_idx, 1000))
        {
            return true;
        }
        return false;
    }


    public int ReadUInt16Value()
    {
        byte tx_idx = 18;
        if (UIInfo.Instance.ChipCheckIndex != 0)
            tx_idx |= 0x80;
        if (TryReceiveData(UsbFlashProgrammer.UsbCommand.FlashControl, tx_idx, out var ret, 2))
        {
            // Little-endian combine: ret[0] = 0x34 and ret[1] = 0x12 give 0x1234, or 4660.
            return (((ushort)(((ushort)((ret)[1] << 8)) | (ret)[0])));
        }
        return 0;
    }

    public bool ProgramDevice()
    {
        bool ret = false;

        // session comes from the base class; without it none of the FlashControl uploads below can
        // run.
        if (session == null)
        {
            MessageBox.Show(ResourceDecryptor.LoadString(587062985 ^ 587064499));
            return ret;
        }

        try
        {
            // Both names are needed for the registry lookup; null or empty throws, and the catch
            // below shows the message.
            if (string.IsNullOrEmpty(modelName) || string.IsNullOrEmpty(variantName))
            {
                throw new InvalidOperationException(ResourceDecryptor.LoadString(~1545715533 ^ -1545701056));
            }
            var _f = FlashVendorRegistry.Instance.FindChip(modelName, variantName);
            if (_f == null)
            {
                throw new InvalidOperationException(ResourceDecryptor.LoadString(963667126 ^ 963665650));
            }

            var flashPara = _f.Value;
            currentDevice = flashPara;
            // The byte read back from FlashControl sub-command 2 must equal the chip's Header
            // before anything is written.
            if (!Obp2ReportForPercent(out var _retret))
            {
                MessageBox.Show(Langs.dev_inf_access_fail);
            }
            else if (_retret != flashPara.Header)
            {
                MessageBox.Show(Langs.flash_version_not_cmp);
            }
            else
            {
                // Uploads go in a fixed order, header (1), registers (3), extended block (4),
                // timing (5), and each one is sent only if the previous one succeeded; ret becomes
                // true only after all four are accepted.
                byte[] buf = [flashPara.Header];
                if (session.ExecuteDataCommand(UsbFlashProgrammer.UsbCommand.FlashControl, 1, buf, (byte)buf.Length, 100))
                {
                    // Each parameter block is serialized to bytes, and its length is passed as a
                    // single byte.
                    buf = Serialization.ByteSerializer.Serialize(flashPara.Registers);
                    if (session.ExecuteDataCommand(UsbFlashProgrammer.UsbCommand.FlashControl, 3, buf, (byte)buf.Length, 100))
                    {
                        buf = Serialization.ByteSerializer.Serialize(flashPara.ExtendedBlock);
                        if (session.ExecuteDataCommand(UsbFlashProgrammer.UsbCommand.FlashControl, 4, buf, (byte)buf.Length, 100))
                        {
                            buf = Serialization.ByteSerializer.Serialize(flashPara.Timing);
                            if (session.ExecuteDataCommand(UsbFlashProgrammer.UsbCommand.FlashControl, 5, buf, (byte)buf.Length, 100))
                            {
                                ret = true;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
        return ret;
    }

    public bool SendPrepareCommand(byte idx)
    {
        byte tx_idx = 9;
        if (idx != 0)
            tx_idx |= 0x80;
        return TrySendCommand(UsbFlashProgrammer.UsbCommand.FlashControl, tx_idx, 1000);
    }


    /// <summary>
    /// Erases one unit at Addr; the mode chooses sub-command 10, 11 or 12, and the address goes as
    /// four bytes from BitConverter.GetBytes, in the machine's byte order.
    /// </summary>
    public bool EraseBlock(byte idx, EraseModeEnum EraseMode, uint Addr)
    {
        byte tx_idx = 0;
        byte[] txbuf = BitConverter.GetBytes(Addr);
        switch (EraseMode)
        {
            case EraseModeEnum.Sector:
                tx_idx = 10;
                break;
            case EraseModeEnum.Block32KB:
                tx_idx = 11;
                break;
            case EraseModeEnum.Block64KB:
                tx_idx = 12;
                break;
            // Any other mode leaves sub-command 0, plus 0x80 when idx is nonzero.
            default:
                break;
        }
        if (idx != 0)
            tx_idx |= 0x80;
        return TrySendData(UsbFlashProgrammer.UsbCommand.FlashControl, tx_idx, txbuf, (byte)txbuf.Length, 1000);
    }


    public bool SendWriteEnable()
    {
        byte tx_idx = 41;
        if (UIInfo.Instance.ChipCheckIndex != 0)
            tx_idx |= 0x80;
        return TrySendCommand(UsbFlashProgrammer.UsbCommand.FlashControl, tx_idx, 1000);
    }


    /// <summary>
    /// Sends write-enable (41) first; the four-byte value goes under sub-command 44 only if that is
    /// accepted, otherwise the result is false.
    /// </summary>
    public bool WriteAddress(byte idx, uint cs)
    {

        byte tx_idx;
        byte[] txbuf = BitConverter.GetBytes(cs);
        if (SendWriteEnable())
        {
            tx_idx = 44;
            if (idx != 0)
                tx_idx |= 0x80;
            return TrySendData(UsbFlashProgrammer.UsbCommand.FlashControl, tx_idx, txbuf, (byte)txbuf.Length, 1000);
        }
        return false;
    }

    public bool WriteAddressFlagged(uint cs)
    {
        return WriteAddress((byte)PrileNia.Resources.UIInfo.Instance.ChipCheckIndex, cs);
    }
    public bool SendReadBegin()
    {
        byte tx_idx = 42;
        if (UIInfo.Instance.ChipCheckIndex != 0)
            tx_idx |= 0x80;
        return TrySendCommand(UsbFlashProgrammer.UsbCommand.FlashControl, tx_idx, 1000);
    }

    /// <summary>
    /// Sends read-begin (42) and then reads one byte under 43; the tuple is (true, byte) on success
    /// and (false, 0) on any failure.
    /// </summary>
    public (bool, byte) TryReadStatus()
    {
        bool ret = false;
        byte padst = 0;
        if (SendReadBegin())
        {
            byte tx_idx = 43;
            if (UIInfo.Instance.ChipCheckIndex != 0)
                tx_idx |= 0x80;
            if (TryReceiveData(UsbFlashProgrammer.UsbCommand.FlashControl, tx_idx, out var rsp, 1) && rsp.Length == 1)
            {
                ret = true;
                padst = rsp[0];
            }
        }
        return (ret, padst);
    }
    public bool WriteStatusByte(byte pad_mode)
    {
        // The write path also begins with sub-command 42 before sending the byte under 45.
        if (SendReadBegin())
        {
            byte tx_idx = 45;
            if (UIInfo.Instance.ChipCheckIndex != 0)
                tx_idx |= 0x80;
            byte[] txbuf = new byte[1];
            txbuf[0] = pad_mode;
            return TrySendData(UsbFlashProgrammer.UsbCommand.FlashControl, tx_idx, txbuf, (byte)txbuf.Length, 100);
        }
        return false;
    }

    public bool SendVerifyCommand(byte idx)
    {
        byte tx_idx = 7;
        if (idx != 0)
            tx_idx |= 0x80;
        return TrySendCommand(UsbFlashProgrammer.UsbCommand.FlashControl, tx_idx, 1000);
    }

    /// <summary>
    /// Polls condition every 100 ms until it returns true or Seconds pass; with Seconds 0 the
    /// condition is never checked and the result is false.
    /// </summary>
    public bool WaitUntil(Func<bool> condition, uint Seconds)
    {
        var stopwatch = Stopwatch.StartNew();  // 启动计时器​
        while (stopwatch.Elapsed.TotalSeconds < Seconds)  // 循环直到 n 秒结束​
        {
            // 在这里执行任务​
            if (condition())
                return true;
            Thread.Sleep(100);
        }
        return false;
    }

    /// <summary>
    /// Wait Info or timeout
    /// </summary>
    /// <param name="idx"></param>
    /// <param name="outtime_s"></param>
    /// <returns></returns>
    public async Task<bool> WaitForReadyAsync(byte idx, uint outtime_s)
    {
        bool ret_flag = false;
        // The wait starts only if the prepare command (9) is accepted; otherwise the result is
        // false without polling.
        if (SendPrepareCommand(idx))
        {
            int i = 0;
            // This short blocking pause happens before the first status poll.
            Thread.Sleep(50);
            Stopwatch? busyTimer = Stopwatch.StartNew();
            UIInfo.Instance.NoteAddString(ResourceDecryptor.LoadString(-1417103595 >> 2 ^ -354279141));
            var watip = "zZZ";
            while ((busyTimer.Elapsed.TotalSeconds < outtime_s) && (PrileNia.Resources.BurnPara.Instance.Stop == false))
            {
                // Every tenth pass turns the last note character into '.' and appends a fresh
                // line, so long waits show one dot per roughly ten polls.
                if (++i % 10 == 0)
                {
                    UIInfo.Instance.NoteChangeLastChar('.');
                    UIInfo.Instance.NoteAddString(ResourceDecryptor.LoadString(-678963479 ^ -678994015));
                }
                // The last note character switches between 'z' and 'Z' every three passes: i mod 6
                // of 0 to 2 shows 'z', and 3 to 5 shows 'Z'.
                if ((i % 6) < 3)
                    UIInfo.Instance.NoteChangeLastChar(watip[0]);
                else
                    UIInfo.Instance.NoteChangeLastChar(watip[1]);

                // Each pass first asks the session to enter the bootloader; if that fails the wait
                // ends with false.
                if (session.EnterBootloader())
                {
                    // The loop ends with true when the verify command (7) is not accepted; while
                    // it is accepted, polling goes on.
                    if (!SendVerifyCommand(idx))
                    {
                        ret_flag = true;
                        break;
                    }
                }
                else
                {
                    ret_flag = false;
                    break;
                }
                // When the timeout or the Stop flag ends the loop, ret_flag keeps its initial
                // false.
                await Task.Delay(100);
            }

            UIInfo.Instance.NoteChangeLastChar('.');
            busyTimer = null;

        }
        return ret_flag;
    }

    public bool EraseRange(byte idx, EraseModeEnum erase_mode, uint start_addr, uint end_addr)
    {
        bool ret_flag = true;
        //warning:the erase type must be sector,block32,block64.
        uint addr_tru = start_addr;
        // The step matches the erase unit; any other mode keeps the 4096 default, although
        // EraseBlock then sends a different sub-command.
        uint erase_step = 4096;
        if (erase_mode == EraseModeEnum.Sector)
            erase_step = 4096;
        else if (erase_mode == EraseModeEnum.Block32KB)
            erase_step = 32768;
        else if (erase_mode == EraseModeEnum.Block64KB)
            erase_step = 65536;
        // The loop steps from start_addr while the address is below end_addr. Example: Block32KB
        // from 0 to 0x10000 erases at 0 and 0x8000, and progress reads 50 and then 100. If the
        // range is not a multiple of the step, the last erase covers addresses past end_addr. When
        // end_addr is not above start_addr the loop never runs and the result is true.
        while ((addr_tru < end_addr) && (PrileNia.Resources.BurnPara.Instance.Stop == false))
        {
            if (EraseBlock(idx, erase_mode, addr_tru) == false)
            {
                ret_flag = false;
                break;
            }
            addr_tru += erase_step;
            // Progress is computed after the step, so it shows the share of the range that has
            // been covered.
            PrileNia.Resources.UIInfo.Instance.ProgressValue = (int)((addr_tru - start_addr) * 100d / (end_addr - start_addr));
        }
        // A stop request counts as failure even if every erase issued so far succeeded.
        if (PrileNia.Resources.BurnPara.Instance.Stop)
            ret_flag = false;

        return ret_flag;
    }

    public bool Obp2Transdate(byte[] arry)
    {
        byte tx_idx = 0x50;
        if (PrileNia.Resources.UIInfo.Instance.ChipCheckIndex != 0)
            tx_idx |= 0x80;
        return TrySendData(UsbFlashProgrammer.UsbCommand.FlashControl, tx_idx, arry, (byte)arry.Length, 100);
    }

    public bool SendBooleanFlag(bool spibyte)
    {
        var bt = new byte[1];
        byte tx_idx = 13;
        if (PrileNia.Resources.UIInfo.Instance.ChipCheckIndex != 0)
            tx_idx |= 0x80;
        bt[0] = (byte)(spibyte ? 1 : 0);
        // The flag goes as one byte, 1 or 0, under sub-command 13, with a 500 ms timeout.
        return TrySendData(UsbFlashProgrammer.UsbCommand.FlashControl, tx_idx, bt, 1, 500);
    }


    public bool WriteConfig(UsbFlashProgrammer.VersionInfo2 uiwrte)
    {
        // The serialized config is sent under sub-command 14; its length is cast to a byte like
        // the other uploads.
        byte[] txbuf = Serialization.ByteSerializer.Serialize(uiwrte);
        byte tx_idx = 14;
        if (PrileNia.Resources.UIInfo.Instance.ChipCheckIndex != 0)
            tx_idx |= 0x80;
        return TrySendData(UsbFlashProgrammer.UsbCommand.FlashControl, tx_idx, txbuf, (byte)txbuf.Length, 500);

    }

    public async Task<bool> WaitStatusAsync()
    {
        // Runs the ready wait on a thread-pool thread, so its blocking pause and polling stay off
        // the caller's thread.
        return await Task.Run(() => WaitEraseReadyAsync());
    }

    public async Task<bool> EraseRangeAsync(EraseModeEnum erase_mode, uint start_addr, uint end_addr)
    {
        bool ret_flag = false;
        // EraseRange blocks on each USB erase, so it runs on the thread pool; ret_flag is read
        // only after that work finishes.
        await Task.Run(() =>
        {
            ret_flag = EraseRange((byte)PrileNia.Resources.UIInfo.Instance.ChipCheckIndex, erase_mode, start_addr, end_addr);
        });
        return ret_flag;
    }

    private async Task<bool> WaitEraseReadyAsync()
    {
        // The chip index comes from UIInfo, and the timeout in seconds comes from the configured
        // maximum erase time.
        return await WaitForReadyAsync((byte)PrileNia.Resources.UIInfo.Instance.ChipCheckIndex, (uint)PrileNia.Resources.Config.Instance.Default.Erase_max_time);
    }
    #endregion OBP2 custom command

}
