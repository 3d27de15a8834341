/*
 * Drives a USB device through WinUSB so that its memory can be read and written and a firmware
 * image can be streamed into it. Each request is a 64-byte packet built through one view of the
 * UsbPacket union, passed through PreparePacket and written to the lowest-numbered OUT pipe. Each
 * reply is read whole from the lowest-numbered IN pipe and accepted only after CheckPacket. The
 * retry helpers pair one request with one reply: they retry up to RetryCount times when sending or
 * receiving fails, but stop at the first reply that is not ACK. OpenDevice has to succeed before
 * any transfer, because while the pipes are null every send and receive returns false. FlashImage
 * validates an image, streams it in 56-byte chunks while an asynchronous read watches for a
 * failure packet, and then writes a final word at the application's flag address.
 */
using System;
using System.Runtime.InteropServices; // These are for managed memory communication (marshaling)
using System.IO;
using System.Threading;
using System.Diagnostics; //Stopwatch

using MadWizard.WinUSBNet;
using BitFields;
using BufferTools;
using ImageFormat;
using Localization;
using MemoryUtil;
using Serialization;

namespace UsbSupport
{
    internal unsafe partial class UsbFlashProgrammer
    {
        /// <summary>
        /// The open device. OpenDevice replaces it after closing any previous device, and
        /// CloseDevice disposes it and clears it together with all four pipe fields.
        /// </summary>
        USBDevice usbDevice;
        /// <summary>
        /// Lowest-numbered IN endpoint. It carries every 64-byte reply read by ReceivePacket, as
        /// well as the asynchronous read used while flashing.
        /// </summary>
        USBPipe readPipe;
        /// <summary>
        /// Lowest-numbered OUT endpoint. Every packet from SendPacket and BeginSendPacket is
        /// written here.
        /// </summary>
        USBPipe writePipe;
        /// <summary>
        /// Second IN endpoint, if the device has one. Only the raw byte helpers ReadBytes,
        /// FlushPipe and FlushAckPipe use it. It is null on a device with a single IN endpoint, and
        /// those helpers then return false or do nothing.
        /// </summary>
        USBPipe ackInPipe;
        /// <summary>
        /// Second OUT endpoint, if present, used only by WriteAckBytes. It is null when the device
        /// exposes one OUT endpoint.
        /// </summary>
        USBPipe ackOutPipe;
        /// <summary>
        /// Set by BeginWriteBytes and cleared only when EndWriteBytes finishes without an
        /// exception. A non-null value after EndWriteBytes therefore marks a failed write, and
        /// FlashImage checks for exactly that.
        /// </summary>
        IAsyncResult pendingWrite;
        /// <summary>
        /// Set by BeginAsyncRead and cleared by a successful EndAsyncRead. FlashImage treats a
        /// non-null value as a read that may still be outstanding and must be ended.
        /// </summary>
        IAsyncResult pendingRead;
        /// <summary>
        /// Cleared by BeginAsyncRead and set by the completion callback. The callback can run on
        /// another thread, which is why it writes the flag with Volatile.Write.
        /// </summary>
        bool asyncReadCompleted;
        /// <summary>
        /// The last packet delivered by the asynchronous read that passed CheckPacket. A delivered
        /// packet that fails the check leaves the earlier value in place, even though the
        /// completion flag is still set.
        /// </summary>
        UsbPacket asyncReadPacket;
        /// <summary>
        /// Keeps the entry exactly as it was passed to OpenDevice, including any "NAME@" prefix
        /// added by ListDevicePaths.
        /// </summary>
        string openedDevicePath = "";// now opened one.
        /// <summary>
        /// Firmware version text read by OpenDevice, or empty when it could not be read.
        /// </summary>
        string statusMessage = "";
        /// <summary>
        /// Holds the bytes of the one outstanding asynchronous write. BeginWriteBytes overwrites
        /// it, so the next write may start only after EndWriteBytes has finished the previous one.
        /// </summary>
        byte[] writeBuffer = new byte[64];
        /// <summary>
        /// Target of the asynchronous read. OnAsyncReadCompleted copies all 64 bytes out of it into
        /// a packet before checking them.
        /// </summary>
        byte[] readBuffer = new byte[64];

        /* structure define */
        internal enum ProgramResult
        {
            /// <summary>
            /// FlashImage returns NO on success. It returns FILE_NOT_EXISTS for a null or empty
            /// image, PARA when the header's GUID text does not parse, and FILE_NOT_RIGHT when
            /// validation rejects the image. It returns FILE_LOAD when splitting the image throws
            /// and DEVICE_WRITE for any failure while transferring.
            /// </summary>
            NO = 0,
            PARA,
            FILE_NOT_EXISTS,
            FILE_CANNOT_OPEN,
            FILE_NOT_RIGHT,
            FILE_LOAD,
            DEVICE_NOT_FIND,
            DEVICE_CANNOT_OPEN,
            DEVICE_WRITE
        }

        /// <summary>
        /// Receives a percentage from 0 to 100 while FlashImage streams an image.
        /// </summary>
        internal delegate void ProgressCallback(int range);

        internal enum LockState
        {
            Unlocked = 0,
            Locked,
            CannotLock,
            Failed,
            Unknown
        };

        internal enum UsbCommand
        {
            /// <summary>
            /// These codes travel in the Command bit field of the first packet byte in both
            /// directions. The retry helpers require ACK in reply, and FlashImage and
            /// QueryLockFailure treat a FAILED reply as a reported failure.
            /// </summary>
            NONE = 0,
            FAILED = 1,
            ACK = 2,
            UPDATE_INFO = 3,
            LOCK_STATUS = 4,
            UPDATE_START = 6,
            UPDATE_RESET = 7,
            SECTOR_ERASE = 10,
            WRITE_BLOCK = 11,
            READ_BLOCK = 12,
            PROGRAM_BLOCK = 13,
            VERIFY_BLOCK = 16,
            WRITE_CHUNK = 17,
            ERASE_BTM_PROCESS = 18,
            LOCK_BOOT_ARA = 20,
            // Chip commands: the channel byte picks the operation, with 0x80 for the second
            // socket.
            Vendor = 21,
            FlashControl = 22,
            BootControl = 23,
            EEPROM24_Config = 24,
            EEPROM24_RW_Status = 25,
            SPIEEPROM_Config = 26,
            SPIEEPROM_RW_Status = 27
        }

        /// <summary>
        /// The area byte that leads a Vendor 6 (write start) or Vendor 7 (read) request. The main
        /// array has one code per chip family, and the names used for each are aliases.
        /// </summary>
        internal enum AddressCommand : byte
        {
            Flash = 0x10,
            FlashWrite = Flash,
            FlashRead = Flash,
            ReadFlash = Flash,
            FlashChip = Flash,
            FlashAddress = Flash,
            AreaID = Flash,
            BULK_CTRL = Flash,
            WriteSIntegrated = Flash,
            I2cEeprom = 0x20,
            I2cEepromWrite = I2cEeprom,
            I2cWrite = I2cEeprom,
            ReadI2cEeprom = I2cEeprom,
            EepromRead = I2cEeprom,
            EepromINFO = I2cEeprom,
            EEPROM24_Address = I2cEeprom,
            WriteSplit = I2cEeprom,
            SpiEeprom = 0x30,
            SpiEepromWrite = SpiEeprom,
            SpiWrite = SpiEeprom,
            SpiFlash = SpiEeprom,
            ReadSpiEeprom = SpiEeprom,
            ReadData = SpiEeprom,
            SPIEEPROM_Address = SpiEeprom,
            WriteSplit_0x14 = SpiEeprom,
            // flash OTP blocks
            Otp = 0x40,
            // SPI EEPROM ID page
            IdPage = 0x50,
            // I2C EEPROM ID (security) page
            Eeprom = 0x60,
            // unique ID
            ReadUid = 0x70,
            ReadUniqueId = ReadUid,
            // SFDP table
            ReadSfdp = 0x80
        }

        /* constants */
        static readonly int RetryCount = 10;
        static readonly int WriteRetryCount = 50;

        /// <summary>
        /// Every view starts at offset 0 and spans 64 bytes, so a packet filled through one view is
        /// sent and received through Raw. Byte tallies: Status is 1+1+61+1, Write is 1+1+4+1+56+1,
        /// Pipe is 1+1+1+60+1 and Sector is 1+1+1+4+1+55+1. In each view the last byte, 63, is
        /// Checksum.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 64)]
        internal struct UsbPacket
        {
            [FieldOffset(0)]
            internal DataBlock64 Raw;
            [FieldOffset(0)]
            internal DataBlock63 Data;
            [FieldOffset(0)]
            internal StatusPacket Status;
            [FieldOffset(0)]
            internal WritePacket Write;
            [FieldOffset(0)]
            internal PipePacket Pipe;
            [FieldOffset(0)]
            internal SectorPacket Sector;
            [FieldOffset(0)]
            internal VerifyPacket Verify;
        }

        /// <summary>
        /// The whole packet as 64 raw bytes. Size is the transfer length that SendPacket and
        /// ReceivePacket use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct DataBlock64
        {
            internal fixed byte Bytes[64];

            internal byte Size
            {
                get { return 64; }
            }
        }

        /// <summary>
        /// The first 63 bytes plus a separate final byte, Trailer, which overlaps byte 63 and so
        /// shares it with each view's Checksum.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct DataBlock63
        {
            internal fixed byte Bytes[63];
            internal byte Trailer;

            internal byte Size
            {
                get { return 63; }
            }
        }

        /// <summary>
        /// Bare command and plain data form. Length counts only the data bytes that follow it: 0
        /// for a bare command and at most 61.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct StatusPacket
        {
            byte header;
            internal byte Length;
            internal fixed byte Data[61];
            internal byte Checksum;

            /// <summary>
            /// The command is held in part of the header byte and is read and written through
            /// BitHelper with the arguments 3 and 7. Every view defines the same accessor, so the
            /// command of a received packet can be read through any of them.
            /// </summary>
            internal byte Command
            {
                get
                {
                    uint bits = header;
                    return (byte)BitHelper.ExtractBits(bits, 3, 7);
                }
                set
                {
                    BitHelper.SetBits(ref header, value, 3, 7);
                }
            }

            internal byte DataSize
            {
                get { return 61; }
            }
        }

        /// <summary>
        /// Address form. Length counts the four Address bytes, the DataLength byte and the data, so
        /// it is 5 plus the number of data bytes. Address is laid out in the host's byte order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct WritePacket
        {
            byte header;
            internal byte Length;
            internal uint Address;
            internal byte DataLength;
            internal fixed byte Data[56];
            internal byte Checksum;

            internal byte Command
            {
                get
                {
                    uint bits = header;
                    return (byte)BitHelper.ExtractBits(bits, 3, 7);
                }
                set
                {
                    BitHelper.SetBits(ref header, value, 3, 7);
                }
            }

            internal byte DataSize
            {
                get { return 56; }
            }
        }

        /// <summary>
        /// Channel form. Length is 1 for the Channel byte plus the number of data bytes, which is
        /// the size ReceiveData expects in a reply.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct PipePacket
        {
            byte header;
            internal byte Length;
            internal byte Channel;
            internal fixed byte Data[60];
            internal byte Checksum;

            internal byte Command
            {
                get
                {
                    uint bits = header;
                    return (byte)BitHelper.ExtractBits(bits, 3, 7);
                }
                set
                {
                    BitHelper.SetBits(ref header, value, 3, 7);
                }
            }

            internal byte DataSize
            {
                get { return 60; }
            }
        }

        /// <summary>
        /// Channel-and-address form. Length starts at 6 (Channel, four Address bytes, DataLength)
        /// and the number of data bytes is added to it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SectorPacket
        {
            byte header;
            internal byte Length;
            internal byte Channel;
            internal uint Address;
            internal byte DataLength;
            internal fixed byte Data[55];
            internal byte Checksum;

            internal byte Command
            {
                get
                {
                    uint bits = header;
                    return (byte)BitHelper.ExtractBits(bits, 3, 7);
                }
                set
                {
                    BitHelper.SetBits(ref header, value, 3, 7);
                }
            }

            internal byte DataSize
            {
                get { return 55; }
            }
        }

        /// <summary>
        /// The six VersionInfo2 bytes sit between Channel and Data, giving 1+1+1+6+54+1 = 64 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct VerifyPacket
        {
            byte header;
            internal byte Length;
            internal byte Channel;
            VersionInfo2 version;
            internal fixed byte Data[54];
            internal byte Checksum;

            internal byte Command
            {
                get
                {
                    uint bits = header;
                    return (byte)BitHelper.ExtractBits(bits, 3, 7);
                }
                set
                {
                    BitHelper.SetBits(ref header, value, 3, 7);
                }
            }

            internal byte DataSize
            {
                get { return 55; }
            }
        }

        /// <summary>
        /// Six single bytes with no padding. Inside a VerifyPacket they occupy bytes 3 to 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct VersionInfo2
        {
            internal byte ProtectEnable;
            internal byte ProtectMode;
            internal byte Cmp;
            internal byte Tb;
            internal byte Sec;
            internal byte BlockMask;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct ResponseHeader
        {
            internal byte ok;
            internal byte PrimaryFlag;
            internal byte SecondaryFlag;
        }

        /// <summary>
        /// Packed with no padding, the fields add up to 952 bytes. ReadHeader fetches them with
        /// 60-byte reads, and ComputeChecksum covers the first 951. RevisionText sits at offset 75
        /// (2+2+37+17+17), which ReadVersion reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct ImageHeader
        {
            internal ushort Tag;
            internal ushort Version;
            internal fixed byte GuidText[37];
            internal fixed byte NameText[17];
            internal fixed byte ModelText[17];
            internal fixed byte RevisionText[5];
            internal uint Value1;
            internal ushort Short1;
            internal ushort Short2;
            internal ushort Short3;
            internal byte Byte1;
            internal byte Byte2;
            internal byte Byte3;
            internal byte Byte4;
            internal byte Byte5;
            internal byte Byte6;
            internal uint AppStartAddress;
            internal ushort AppFlagOffset;
            internal uint MaxImageSize;
            internal uint Value2;
            internal byte Byte7;
            internal uint Value3;
            internal fixed byte Extra[8];
            internal fixed byte Payload[700];
            internal fixed byte Data[128];
            internal byte Checksum;

            /// <summary>
            /// Address of the device's 12-byte info block.
            /// </summary>
            internal uint InfoAddress
            {
                get { return Value1; }
            }

            /// <summary>
            /// The header belongs to the device whose info block is info: Value2 is the xor word
            /// of info, Byte7 its mix under the operations in Extra, and Checksum the header's own
            /// checksum.
            /// </summary>
            internal unsafe bool Validate(byte[] info)
            {
                // Extra is a fixed buffer, so its eight bytes are copied out under fixed to give
                // MixBytes a managed array of operation codes.
                byte[] operations = new byte[8];
                fixed (byte* extra = Extra)
                    for (int index = 0; index < operations.Length; index++)
                        operations[index] = extra[index];
                // All three tests must hold. Because && short-circuits, MixBytes runs only when
                // the xor word matches, and the checksum is computed only when both earlier tests
                // pass.
                return (XorWord(info) == Value2) && (MixBytes(info, operations) == Byte7) && (ComputeChecksum(ref this) == Checksum);
            }

            /// <summary>
            /// Folds data into one byte, starting from 0. Byte i is combined with the running
            /// result by the code operations[i % count]: 0 adds, 1 subtracts, 2 xors, 3 ands, 4
            /// multiplies, 5 ors, and any other code skips that byte. Arithmetic wraps at 8 bits.
            /// Example: data {3,5,6} with codes starting {0,2,1} gives 0+3=3, then 3^5=6, then
            /// 6-6=0.
            /// </summary>
            byte MixBytes(byte[] data, byte[] operations)
            {
                int index, operation, count;
                byte result = 0;
                count = operations.Length;
                for (index = 0; index < data.Length; index++)
                {
                    operation = index % count;
                    if (operations[operation] == 0)
                        result += data[index];
                    else if (operations[operation] == 1)
                        result -= data[index];
                    else if (operations[operation] == 2)
                        result ^= data[index];
                    else if (operations[operation] == 3)
                        result &= data[index];
                    else if (operations[operation] == 4)
                        result *= data[index];
                    else if (operations[operation] == 5)
                        result |= data[index];
                }
                return result;
            }

            /// <summary>
            /// Copies length bytes one to one as chars and drops zero bytes wherever they occur
            /// instead of stopping at the first, so the bytes 'A','B',0,'C' give "ABC".
            /// </summary>
            unsafe string BytesToString(byte* text, int length)
            {
                string result = "";
                for (int index = 0; index < length; index++)
                    if (text[index] != 0)
                        result += (char)text[index];
                return result;
            }

            /// <summary>
            /// Reads all 37 bytes of GuidText, without their zero bytes, and parses them with the
            /// Guid constructor. Any text the constructor rejects gives null, which FlashImage
            /// reports as PARA.
            /// </summary>
            internal unsafe Guid? GetGuid()
            {
                string text;
                fixed (byte* bytes = GuidText)
                    text = BytesToString(bytes, 37);
                try
                {
                    return new Guid(text);
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Xors byte i into lane i % 4 and packs lane 0 as the low byte. Example:
            /// {0x01,0x02,0x03,0x04,0x10} gives lanes 0x11, 0x02, 0x03 and 0x04, so the word is
            /// 0x04030211.
            /// </summary>
            uint XorWord(byte[] data)
            {
                int index;
                byte b0, b1, b2, b3;
                b0 = b1 = b2 = b3 = 0;
                for (index = 0; index < data.Length; index++)
                    if ((index % 4) == 0)
                        b0 ^= data[index];
                    else if ((index % 4) == 1)
                        b1 ^= data[index];
                    else if ((index % 4) == 2)
                        b2 ^= data[index];
                    else if ((index % 4) == 3)
                        b3 ^= data[index];
                return (uint)((b3 << 24) | (b2 << 16) | (b1 << 8) | (b0));
            }

            /// <summary>
            /// Marshals a copy of the header into unmanaged memory and xors every byte except the
            /// last, which is the Checksum field itself. For the 952-byte header that covers bytes
            /// 0 to 950. The memory is freed and the result is xored with 0xAA before it is
            /// returned.
            /// </summary>
            unsafe byte ComputeChecksum(ref ImageHeader header)
            {
                byte* buffer;
                int index;
                byte checksum = 0;
                buffer = (byte*)Marshal.AllocHGlobal(Marshal.SizeOf(header));
                if (buffer != null)
                {
                    Marshal.StructureToPtr(header, new IntPtr(buffer), false);
                    for (index = 0; index < Marshal.SizeOf(typeof(ImageHeader)) - 1; index++)
                        checksum ^= buffer[index];
                    Marshal.FreeHGlobal(new IntPtr(buffer));
                    checksum ^= 0xaa;
                }
                return checksum;
            }
        }

        /// <summary>
        /// Direct import of WinUsb_ResetPipe, taking a WinUSB interface handle and a pipe ID.
        /// SetLastError lets Marshal.GetLastWin32Error give the cause after a false return.
        /// </summary>
        [DllImport("winusb.dll", EntryPoint = "WinUsb_ResetPipe", SetLastError = true)]
        public static extern bool ResetPipe(IntPtr iface, byte PipeID);

        /**************/
        static void PreparePacket(ref UsbPacket packet)
        {
            // The packet is serialized, the array is handed to WebAiNative.InvokeF3, and the array
            // is deserialized back over the caller's packet. SendPacket and BeginSendPacket run
            // this as their last step before writing, so every field has to be set before the
            // call.
            byte[] bytes = ByteSerializer.Serialize(packet);
            WebAiNative.InvokeF3(bytes);
            packet = (UsbPacket)ByteSerializer.Deserialize(bytes, typeof(UsbPacket));
        }

        static void BuildCommandPacket(ref UsbPacket packet, byte command)
        {
            // Only the command and a zero Length are set. Every other byte keeps what the caller's
            // packet held, which is zero for the fresh UsbPacket each Send helper creates.
            packet.Status.Command = command;
            packet.Status.Length = 0;
        }

        static void BuildAddressPacket(ref UsbPacket packet, byte command, uint address, byte length)
        {
            // DataLength is the requested byte count for READ_BLOCK and the data count for write
            // commands. SendSectorErase passes 0.
            packet.Write.Command = command;
            packet.Write.Length = 0x5;
            packet.Write.Address = address;
            packet.Write.DataLength = length;
        }

        static unsafe void BuildDataPacket(ref UsbPacket packet, byte command, byte[] data, byte length)
        {
            // At most 61 data bytes fit. A larger length throws before anything is sent. CopyTo
            // copies length bytes from data, so data must hold at least that many.
            if (length > packet.Status.DataSize)
                throw new ArgumentOutOfRangeException(nameof(length));
            packet.Status.Command = command;
            packet.Status.Length = length;
            fixed (byte* bytes = packet.Status.Data)
                MemoryCopier.CopyTo(data, bytes, length);
        }

        static unsafe void BuildWriteDataPacket(ref UsbPacket packet, byte command, uint address, byte[] data, byte length)
        {
            // At most 56 data bytes fit, which is the chunk size FlashImage streams with.
            if (length > packet.Write.DataSize)
                throw new ArgumentOutOfRangeException(nameof(length));
            BuildAddressPacket(ref packet, command, address, length);
            // The data follows the 5 header bytes.
            packet.Write.Length = (byte)(0x5 + length);
            fixed (byte* bytes = packet.Write.Data)
                MemoryCopier.CopyTo(data, bytes, length);
        }

        static unsafe void BuildChannelDataPacket(ref UsbPacket packet, byte command, byte channel, byte[] data, byte length)
        {
            // At most 60 data bytes fit after the Channel byte.
            if (length > packet.Pipe.DataSize)
                throw new ArgumentOutOfRangeException(nameof(length));
            BuildChannelPacket(ref packet, command, channel);
            // Channel plus data, as ReceiveData expects of a reply.
            packet.Pipe.Length = (byte)(0x1 + length);
            fixed (byte* bytes = packet.Pipe.Data)
                MemoryCopier.CopyTo(data, bytes, length);
        }

        static unsafe void BuildSectorDataPacket(ref UsbPacket packet, byte command, byte channel, uint address, byte[] data, byte length)
        {
            // At most 55 data bytes fit. For example, 16 data bytes give a Length of 6 + 16 = 22.
            if (length > packet.Sector.DataSize)
                throw new ArgumentOutOfRangeException(nameof(length));
            BuildSectorHeader(ref packet, command, channel, address, length);
            packet.Sector.Length = (byte)(0x6 + length);
            fixed (byte* bytes = packet.Sector.Data)
                MemoryCopier.CopyTo(data, bytes, length);
        }

        /// <summary>
        /// Length 1 counts the Channel byte alone. BuildChannelDataPacket adds the data count
        /// afterwards.
        /// </summary>
        static void BuildChannelPacket(ref UsbPacket packet, byte command, byte channel)
        {
            packet.Pipe.Command = command;
            packet.Pipe.Channel = channel;
            packet.Pipe.Length = 0x1;
        }
        /// <summary>
        /// Length 6 counts Channel, Address and DataLength. BuildSectorDataPacket raises it by the
        /// data count afterwards.
        /// </summary>
        static void BuildSectorHeader(ref UsbPacket packet, byte command, byte channel, uint address, byte length)
        {
            packet.Sector.Command = command;
            packet.Sector.Channel = channel;
            packet.Sector.Length = 0x6;
            packet.Sector.Address = address;
            packet.Sector.DataLength = length;
        }

        /// <summary>
        /// The received bytes go to WebAiNative.InvokeF4. Only a nonzero result accepts the packet,
        /// and then the array, after that call, replaces the caller's packet. On zero the packet is
        /// left unchanged. ReceivePacket and OnAsyncReadCompleted both filter incoming packets
        /// through this.
        /// </summary>
        static bool CheckPacket(ref UsbPacket packet)
        {
            byte[] bytes = ByteSerializer.Serialize(packet);
            if (WebAiNative.InvokeF4(bytes) != 0)
            {
                packet = (UsbPacket)ByteSerializer.Deserialize(bytes, typeof(UsbPacket));
                return true;
            }
            return false;
        }
        /************************/
        /* static*/
        internal static bool ValidateImageFile(string path, Guid guid, uint maxSize)
        {
            // Applies the same checks as ValidateImageBytes to the whole file read into memory.
            // Any exception, for example from a missing or locked file, leaves the result false.
            // FileShare.ReadWrite lets the file be opened while another process holds it for
            // writing.
            bool valid = false;
            try
            {
                ImageFileHeader header;
                object parsed = null;
                FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] content;
                uint length = (uint)stream.Length;
                content = new byte[length];
                stream.Seek(0, SeekOrigin.Begin);
                // A single Read call is expected to fill content, and the checks below run over
                // whatever it left in the array.
                stream.Read(content, 0, (int)length);
                stream.Flush();
                stream.Close();

                /* check file header */
                if (length - Marshal.SizeOf(typeof(ImageFileHeader)) > maxSize)
                    valid = false;
                else
                {
                    parsed = ByteSerializer.Deserialize(content, typeof(ImageFileHeader));
                    if (parsed != null)
                    {
                        string title;
                        byte xorSum;
                        uint addSum;
                        title = "";
                        xorSum = 0;
                        addSum = 0;
                        header = (ImageFileHeader)parsed;
                        uint start;
                        uint index;
                        // Title is read up to 16 bytes or up to the first zero, one byte per char.
                        // It must equal a resource string, and the header's DeviceGuid must equal
                        // guid.
                        for (index = 0; index < 16; index++)
                        {
                            if (header.Title[index] == 0x00)
                                break;
                            title += (char)header.Title[index];
                        }
                        if ((title == ResourceDecryptor.LoadString(-197141460 ^ -197143112)) && (header.DeviceGuid == guid))
                        {
                            // The comparison is strictly less-than, so the file must hold at least
                            // one byte beyond the header plus the declared payload. A file that
                            // ends exactly at the payload is rejected.
                            if ((header.PayloadLength + Marshal.SizeOf<ImageFileHeader>(header)) < length)
                            {
                                start = (uint)Marshal.SizeOf<ImageFileHeader>(header);
                                // Both sums run only over the declared payload bytes. The add sum
                                // is a 32-bit wrapping total and the xor sum is one byte. Example:
                                // payload {1,2,3} gives xorSum 0 and addSum 6.
                                for (index = start; index < (start + header.PayloadLength); index++)
                                {
                                    xorSum ^= content[index];
                                    addSum += content[index];
                                }
                                if ((header.XorSum == xorSum) && (header.AddSum == addSum))
                                    valid = true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return valid;
        }

        /// <summary>
        /// Applies the file checks to the first dataLength bytes of data: the size limit, title,
        /// GUID, payload bounds and both sums. If data is shorter than dataLength, Array.Copy
        /// throws, and the catch turns that into false.
        /// </summary>
        internal static bool ValidateImageBytes(byte[] data, int dataLength, Guid guid, uint maxSize)
        {
            bool valid = false;
            try
            {
                ImageFileHeader header;
                object parsed = null;
                byte[] content;
                uint length = (uint)dataLength;
                content = new byte[length];
                Array.Copy(data, 0, content, 0, dataLength);
                /* check file header */
                if (length - Marshal.SizeOf(typeof(ImageFileHeader)) > maxSize)
                    valid = false;
                else
                {
                    parsed = ByteSerializer.Deserialize(content, typeof(ImageFileHeader));
                    if (parsed != null)
                    {
                        string title;
                        byte xorSum;
                        uint addSum;
                        uint start;
                        xorSum = 0;
                        addSum = 0;
                        title = "";
                        header = (ImageFileHeader)parsed;
                        uint index;
                        for (index = 0; index < 16; index++)
                        {
                            if (header.Title[index] == 0x00)
                                break;
                            title += (char)header.Title[index];
                        }
                        if ((title == ResourceDecryptor.LoadString(516902595 ^ 516900695)) && (header.DeviceGuid == guid))
                        {
                            if ((header.PayloadLength + Marshal.SizeOf<ImageFileHeader>(header)) < length)
                            {
                                start = (uint)Marshal.SizeOf<ImageFileHeader>(header);
                                for (index = start; index < (start + header.PayloadLength); index++)
                                {
                                    xorSum ^= content[index];
                                    addSum += content[index];
                                }
                                if ((header.XorSum == xorSum) && (header.AddSum == addSum))
                                    valid = true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return valid;
        }

        public string StatusMessage
        {
            get { return statusMessage; }
        }

        /// <summary>
        /// Returns one entry per device, in the order GetDevices lists them. The interface GUID is
        /// passed in the braced "B" format. Each entry is the segment between the last two '#'
        /// characters of the device path, uppercased, then "@", then the full device path. For the
        /// sample path below the entry starts "7&amp;39EB4C06&amp;0&amp;0000@".
        /// </summary>
        internal static string[] ListDevicePaths(Guid guid)
        {
            string[] paths;
            string path;
            int index, position;
            var devices = USBDevice.GetDevices(guid.ToString("B"));
            paths = new string[devices.Length];
            if (devices.Length > 0)
            {
                index = 0;
                foreach (var device in devices)
                {
                    path = device.DevicePath;
                    // The path is lowercased only to search it. The entry ends with the unchanged
                    // DevicePath, so the appended path keeps its original case.
                    path = path.ToLower();
                    // \\?\usb#vid_03eb&pid_2080&mi_00#7&39eb4c06&0&0000#{ae18aa60-7f6a-11d4-97dd-00010229b959}
                    // ^ 在路径中查找最后一个 '#' 字符
                    position = path.LastIndexOf('#');
                    paths[index] = "";
                    if (position >= 0)
                    {
                        // 截取最后一个 '#' 之前的部分
                        path = path.Substring(0, position);
                        // 然后查找这部分中最后一个 '#' 字符
                        position = path.LastIndexOf('#');
                        if (position >= 0)
                        {
                            // 提取位于倒数第二个'#'和最后一个'#'之间的子字符串
                            // 例如从 ...#<target_substring>#{guid} 提取 <target_substring>
                            path = path.Substring(position + 1, path.Length - position - 1);
                            path = path.ToUpper();
                            paths[index] = path;
                            paths[index] += "@";
                        }
                    }
                    // A path with fewer than two '#' characters yields the bare device path with
                    // no '@'. ExtractDeviceName then returns "", and IsAppDevice and IsBootDevice
                    // return false.
                    paths[index] += device.DevicePath;
                    index++;
                }
            }
            return paths;
        }

        /// <summary>
        /// Returns the text before the first '@', cut after its last backslash, or "" when there is
        /// no '@'. For entries from ListDevicePaths the prefix has no backslash, so the whole
        /// prefix comes back.
        /// </summary>
        internal static string ExtractDeviceName(string devicePath)
        {
            string name = "";
            int position = devicePath.IndexOf('@');
            if (position >= 0)
            {
                name = devicePath.Substring(0, position);
                position = name.LastIndexOf('\\');
                if (position != -1)
                    name = name.Substring(position + 1);
            }
            return name;
        }

        /// <summary>
        /// Looks only at the text before '@' and compares case-sensitively against a resource
        /// string. ListDevicePaths uppercases that prefix.
        /// </summary>
        internal static bool IsAppDevice(string devicePath)
        {
            int position = devicePath.IndexOf('@');
            if (position >= 0)
                if (devicePath.Substring(0, position).Contains(ResourceDecryptor.LoadString(2014206499 ^ 2014204829)))
                    return true;
            return false;
        }

        /// <summary>
        /// Unlike IsAppDevice, this searches the whole entry and ignores case.
        /// </summary>
        internal static bool IsBootDevice(string devicePath)
        {
            // The search covers the whole entry, but an entry without '@' is still rejected.
            int position = devicePath.IndexOf('@');
            if (position >= 0)
                if (devicePath.ToUpper().Contains("VID_0403&PID_6010"))
                    return true;
            return false;
        }

        /// <summary>
        /// Accepts an entry from ListDevicePaths or a bare path, and opens the text after the first
        /// '@'. It succeeds only when the device has at least one IN and one OUT pipe. The instance
        /// fields change only after success, so a failed open leaves any current device in use.
        /// </summary>
        internal bool OpenDevice(string devicePath)
        {
            bool opened = false;
            int position;
            USBDevice device = null;
            USBPipe inPipe = null;
            USBPipe outPipe = null;
            USBPipe secondInPipe = null;
            USBPipe secondOutPipe = null;
            string fullPath = devicePath;
            position = devicePath.IndexOf('@');
            if (position >= 0)
            {
                devicePath = devicePath.Substring(position + 1, devicePath.Length - position - 1);
            }

            try
            {
                device = new USBDevice(devicePath);
                // The pipe with the lowest endpoint number (address with the direction bit 0x80
                // masked off) becomes primary. When a lower one turns up, the old primary moves to
                // secondary. Example: IN endpoints 0x82 then 0x81 make 0x81 the read pipe and 0x82
                // the second IN pipe.
                foreach (var pipe in device.Pipes)
                {
                    if (pipe.IsIn)
                        if (inPipe == null)
                            inPipe = pipe;
                        else if ((pipe.Address & 0x7f) < (inPipe.Address & 0x7f))
                        {
                            secondInPipe = inPipe;
                            inPipe = pipe;
                        }
                        else
                            secondInPipe = pipe;
                    else if (pipe.IsOut)
                        if (outPipe == null)
                            outPipe = pipe;
                        else if ((pipe.Address & 0x7f) < (outPipe.Address & 0x7f))
                        {
                            secondOutPipe = outPipe;
                            outPipe = pipe;
                        }
                        else
                            secondOutPipe = pipe;
                }
                if ((device != null) && (inPipe != null) && (outPipe != null))
                    opened = true;
            }
            catch (Exception)
            {
                opened = false;
            }
            finally
            {
                // On failure the new device is disposed. These flushes act on the pipes this
                // instance already holds, not on the failed device.
                if (!opened)
                {
                    FlushReadPipe();
                    FlushAckPipe();
                    if (device != null)
                        device.Dispose();
                    device = null;
                }
            }
            if (opened)
            {
                // CloseDevice clears every pipe field, so it has to run before the new device and
                // pipes are stored.
                if (usbDevice != null)
                    CloseDevice();
                openedDevicePath = fullPath;
                usbDevice = device;
                readPipe = inPipe;
                writePipe = outPipe;
                ackInPipe = secondInPipe;
                ackOutPipe = secondOutPipe;

                // Stale packets are drained so that the reply ReadVersion waits for is not
                // confused with leftover data.
                FlushReadPipe();
                FlushAckPipe();

                Thread.Sleep(10);
                // The version read goes through ReadMemory and its retries. On failure
                // statusMessage is emptied, but the open still counts as successful.
                var (found, text) = ReadVersion();
                if (found)
                    statusMessage = text;
                else
                    statusMessage = "";
            }

            return opened;
        }

        /// <summary>
        /// Flushes both IN pipes before disposing the device. With no device open it only clears
        /// the fields.
        /// </summary>
        internal void CloseDevice()
        {
            FlushReadPipe();
            FlushAckPipe();
            if (usbDevice != null)
                usbDevice.Dispose();
            usbDevice = null;
            readPipe = null;
            writePipe = null;
            ackInPipe = null;
            ackOutPipe = null;
        }

        /************************/
        bool WriteBytes(byte[] data, int length, int timeout)
        {
            // Synchronous write with a per-transfer timeout in milliseconds. Any exception becomes
            // false, and a null write pipe gives false without an attempt.
            bool written = false;
            if (writePipe != null)
            {
                try
                {
                    writePipe.Policy.PipeTransferTimeout = timeout;
                    writePipe.Write(data, 0, length);
                    written = true;
                }
                catch (Exception)
                {
                }
            }
            return written;
        }

        bool BeginWriteBytes(byte[] data, int length, int timeout)
        {
            bool started = false;
            // The copy happens before the null check and outside the try, so a length above 64
            // throws to the caller instead of returning false.
            Array.Copy(data, writeBuffer, length);
            if (writePipe != null)
            {
                try
                {
                    writePipe.Policy.PipeTransferTimeout = timeout;
                    // No callback is given. WaitForWrite polls for completion and EndWriteBytes
                    // collects the result.
                    pendingWrite = writePipe.BeginWrite(writeBuffer, 0, length, null, null);
                    started = true;
                }
                catch (Exception)
                {
                }
            }
            return started;
        }

        unsafe bool BeginWritePointer(byte* data, int length, int timeout)
        {
            // Copies the bytes from the pointer into a new array, which BeginWriteBytes then
            // copies into writeBuffer.
            byte[] bytes = MemoryCopier.ToArray(data, length);
            return BeginWriteBytes(bytes, length, timeout);
        }

        void WaitForWrite()
        {
            // Spins on IsCompleted without sleeping and returns at once when no write is pending.
            // The pipe's transfer timeout is what bounds the wait.
            if (pendingWrite != null)
            {
                for (; ; )
                    if (pendingWrite.IsCompleted)
                        break;
            }
        }

        void EndWriteBytes()
        {
            // pendingWrite is cleared only when EndWrite succeeds. An exception leaves it set,
            // which FlashImage reads as a failed chunk.
            if ((writePipe != null) && (pendingWrite != null))
            {
                try
                {
                    writePipe.EndWrite(pendingWrite);
                    pendingWrite = null;
                }
                catch (Exception)
                {
                }
            }
        }

        unsafe bool WritePointer(byte* data, int length, int timeout)
        {
            byte[] bytes = MemoryCopier.ToArray(data, length);
            return WriteBytes(bytes, length, timeout);
        }

        /// <summary>
        /// Reads count bytes into a local array that is then discarded, so it only consumes data
        /// and reports whether count bytes arrived. timeout is both the per-transfer limit and the
        /// overall deadline, and a timeout of 0 or less removes the deadline. FlashImage calls it
        /// with 64 bytes and 3 ms to drain the pipe.
        /// </summary>
        public bool ReadExactBytes(int count, int timeout)
        {
            bool done;
            int received;
            int start;
            done = false;
            received = 0;
            start = Environment.TickCount;
            if (readPipe != null)
            {
                try
                {
                    byte[] buffer;
                    buffer = new byte[count];
                    readPipe.Policy.PipeTransferTimeout = timeout;
                    // An exception from Read leaves the loop through the outer catch and returns
                    // false, whatever has been received so far.
                    while (received < count)
                    {
                        // Check overall timeout
                        int elapsed = Environment.TickCount - start;
                        if (timeout > 0 && elapsed >= timeout) break;
                        int remaining = count - received;
                        int read = readPipe.Read(buffer, received, remaining);
                        if (read > 0)
                        {
                            received += read;
                        }
                        else
                        {
                            // Tiny sleep to yield CPU if no data was read
                            Thread.Sleep(5);
                        }
                    }
                    if (received >= count)
                        done = true;
                }
                catch (Exception)
                {
                }
            }
            return done;
        }

        /// <summary>
        /// Fills data from offset 0 up to size, with a fixed 300 ms limit per transfer and time_out
        /// as the overall deadline (0 or less means none). An exception ends the whole read with
        /// false, and any bytes already read stay in data. ReceivePacket uses this overload through
        /// the pointer version to read 64 bytes.
        /// </summary>
        bool read(ref byte[] data, int size, int time_out)
        {
            bool done;
            int received;
            int start;
            done = false;
            received = 0;
            start = Environment.TickCount;
            if (readPipe != null)
            {
                try
                {
                    readPipe.Policy.PipeTransferTimeout = 300;
                    while (received < size)
                    {
                        // Check overall timeout
                        int elapsed = Environment.TickCount - start;
                        if (time_out > 0 && elapsed >= time_out) break;
                        int remaining = size - received;
                        int count = readPipe.Read(data, received, remaining);
                        if (count > 0)
                        {
                            received += count;
                        }
                        else
                        {
                            // A zero-length read waits 5 ms before trying again, so the loop does
                            // not spin hard until the deadline.
                            Thread.Sleep(5);
                        }
                    }
                    if (received >= size)
                        done = true;
                }
                catch (Exception)
                {
                }
            }
            return done;
        }

        /// <summary>
        /// Reads 64-byte chunks with a 1 ms limit and discards them until a read returns nothing or
        /// throws. It runs before commands whose reply is taken as the next packet, so an old reply
        /// is not mistaken for the new one.
        /// </summary>
        public void FlushReadPipe()
        {
            if (readPipe != null)
            {
                try
                {
                    readPipe.Policy.PipeTransferTimeout = 1;
                    byte[] buffer = new byte[64];
                    int count;
                    do
                    {
                        count = 0;
                        try { count = readPipe.Read(buffer, 0, buffer.Length); } catch { break; }
                    } while (count > 0);
                }
                catch { }
            }
        }
        /// <summary>
        /// Same draining loop for the second IN pipe, which ReadBytes reads from.
        /// </summary>
        public void FlushAckPipe()
        {
            if (ackInPipe != null)
            {
                try
                {
                    ackInPipe.Policy.PipeTransferTimeout = 1;
                    byte[] buffer = new byte[64];
                    int count;
                    do
                    {
                        count = 0;
                        try { count = ackInPipe.Read(buffer, 0, buffer.Length); } catch { break; }
                    } while (count > 0);
                }
                catch { }
            }
        }

        /// <summary>
        /// Reads into a temporary array and copies to the destination only on success, so on
        /// failure the destination is untouched.
        /// </summary>
        unsafe bool read(byte* data, int size, int time_out)
        {
            byte[] buffer = new byte[size];
            if (read(ref buffer, size, time_out))
            {
                MemoryCopier.CopyTo(buffer, data, size);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Raw read from the second IN pipe into buffer from offset 0. The try sits inside the
        /// loop, so each failed transfer (1000 ms limit each) is swallowed and the loop keeps going
        /// until count bytes arrive or the overall timeout passes. Example: count 8 satisfied by
        /// two 4-byte reads returns true.
        /// </summary>
        public bool ReadBytes(ref byte[] buffer, uint count, int timeout)
        {
            bool done;
            int received;
            int start;
            done = false;
            received = 0;
            start = Environment.TickCount;
            if (ackInPipe != null)
            {
                // Read until we have count bytes or timeout.
                while (received < count)
                {
                    int elapsed = Environment.TickCount - start;
                    if (timeout > 0 && elapsed >= timeout) break;
                    try
                    {
                        ackInPipe.Policy.PipeTransferTimeout = 1000;
                        int read, remaining;
                        remaining = (int)(count - received);
                        read = ackInPipe.Read(buffer, received, remaining);
                        if (read > 0)
                            received += read;// Ignore 0 length reads - continue until timeout.
                    }
                    catch (Exception)
                    {
                    }
                }
                if (received >= count)
                    done = true;
            }
            return done;
        }

        /// <summary>
        /// Reads into a temporary array and copies count bytes to the destination only when all
        /// arrived.
        /// </summary>
        public unsafe bool ReadBytesPointer(byte* buffer, uint count, int timeout)
        {
            byte[] bytes = new byte[count];
            if (ReadBytes(ref bytes, count, timeout))
            {
                MemoryCopier.CopyTo(bytes, buffer, (int)count);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Calls Flush on the second IN pipe. Returns false when there is no such pipe or the flush
        /// throws.
        /// </summary>
        public bool FlushPipe()
        {
            bool flushed = false;
            if (ackInPipe != null)
            {
                try {
                    ackInPipe.Flush();
                    flushed = true;
                } catch (Exception) {
                }
            }
            return flushed;
        }

        /// <summary>
        /// Synchronous write to the second OUT pipe. Returns false when the pipe is absent or the
        /// write throws.
        /// </summary>
        public bool WriteAckBytes(byte[] data, int length, int timeout)
        {
            bool written = false;
            if (ackOutPipe != null)
            {
                try
                {
                    ackOutPipe.Policy.PipeTransferTimeout = timeout;
                    ackOutPipe.Write(data, 0, length);
                    written = true;
                }
                catch (Exception)
                {
                    written = false;
                }
            }
            return written;
        }

        public unsafe bool WriteAckPointer(byte* data, int length, int timeout)
        {
            byte[] bytes = MemoryCopier.ToArray(data, length);
            return WriteAckBytes(bytes, length, timeout);
        }

        /// <summary>
        /// Runs when the read started by BeginAsyncRead finishes. It copies the 64 bytes of
        /// readBuffer, keeps them only if CheckPacket accepts them, and sets the flag last.
        /// Volatile.Write has release semantics, so a thread that sees the flag set also sees the
        /// stored packet. EndRead is left to EndAsyncRead.
        /// </summary>
        unsafe void OnAsyncReadCompleted(IAsyncResult result)
        {
            UsbPacket packet;
            packet = new UsbPacket();
            MemoryCopier.CopyTo(readBuffer, packet.Raw.Bytes, 64);
            if (CheckPacket(ref packet))
                asyncReadPacket = packet;
            Volatile.Write(ref asyncReadCompleted, true);
        }

        /// <summary>
        /// The flag is cleared before the read starts, so only this read's completion can set it. A
        /// pipe timeout of 0 means no time limit under WinUSB, so the read stays open until the
        /// device sends a packet. Returns false for a null pipe or an exception; the flag is
        /// cleared either way.
        /// </summary>
        bool BeginAsyncRead()
        {
            bool started = false;
            asyncReadCompleted = false;
            if (readPipe != null)
            {
                try
                {
                    readPipe.Policy.PipeTransferTimeout = 0;
                    pendingRead = readPipe.BeginRead(readBuffer, 0, 64, new AsyncCallback(OnAsyncReadCompleted), null);
                    started = true;
                }
                catch (Exception)
                {
                }
            }
            return started;
        }

        bool IsAsyncReadCompleted()
        {
            return asyncReadCompleted;
        }

        /// <summary>
        /// Waits for the pending read through EndRead and clears pendingRead. An exception leaves
        /// pendingRead set.
        /// </summary>
        void EndAsyncRead()
        {
            if ((pendingRead != null) && (readPipe != null))
            {
                try
                {
                    readPipe.EndRead(pendingRead);
                    pendingRead = null;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Reads exactly packet.Raw.Size, that is 64 bytes, within timeout milliseconds, and keeps
        /// them only if CheckPacket accepts them. Otherwise the caller's packet is left unchanged.
        /// </summary>
        unsafe bool ReceivePacket(ref UsbPacket packet, int timeout = 500)
        {
            UsbPacket received;
            received = new UsbPacket();
            if (read(received.Raw.Bytes, packet.Raw.Size, timeout))
                if (CheckPacket(ref received))
                {
                    packet = received;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// The packet must also carry the expected command. Packets with any other command are
        /// rejected but still consumed from the pipe.
        /// </summary>
        bool ReceiveReply(ref UsbPacket packet, UsbCommand command, int timeout = 500)
        {
            if (ReceivePacket(ref packet, timeout))
                if (packet.Status.Command == (byte)command)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns NONE when no accepted packet arrives. NONE is 0, so a packet whose command is 0
        /// looks the same; TryReceiveCommand keeps the two cases apart.
        /// </summary>
        UsbCommand ReceiveCommand(int timeout = 500)
        {
            UsbPacket packet;
            packet = new UsbPacket();
            if (ReceivePacket(ref packet, timeout))
                return (UsbCommand)packet.Status.Command;
            return UsbCommand.NONE;
        }

        /// <summary>
        /// Returns true for any accepted packet, whatever its command. The retry helpers then
        /// compare the command with ACK themselves.
        /// </summary>
        bool TryReceiveCommand(ref UsbCommand command, int timeout = 500)
        {
            UsbPacket packet;
            packet = new UsbPacket();
            if (ReceivePacket(ref packet, timeout))
            {
                command = (UsbCommand)packet.Status.Command;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the Channel byte after the command, so replies to one socket's channel are not
        /// taken for another's.
        /// </summary>
        bool ReceiveChannelReply(ref UsbPacket packet, UsbCommand command, byte channel, int timeout = 500)
        {
            if (ReceiveReply(ref packet, command, timeout))
                if (packet.Pipe.Channel == channel)
                    return true;
            return false;
        }

        /// <summary>
        /// The packet is passed by value, so PreparePacket changes only the copy that is written.
        /// The default transfer timeout is 100 ms.
        /// </summary>
        unsafe bool SendPacket(UsbPacket packet, int timeout = 100)
        {
            PreparePacket(ref packet);
            return WritePointer(packet.Raw.Bytes, packet.Raw.Size, timeout);
        }

        /// <summary>
        /// Asynchronous counterpart of SendPacket. The write is finished through WaitForWrite and
        /// EndWriteBytes.
        /// </summary>
        unsafe bool BeginSendPacket(UsbPacket packet, int timeout = 100)
        {
            PreparePacket(ref packet);
            return BeginWritePointer(packet.Raw.Bytes, packet.Raw.Size, timeout);
        }

        bool SendCommand(UsbCommand command, int timeout = 100)
        {
            UsbPacket packet;
            packet = new UsbPacket();
            // Each Send helper starts from a fresh zeroed packet, fills one view and writes it
            // synchronously.
            BuildCommandPacket(ref packet, (byte)command);
            return SendPacket(packet, timeout);
        }

        bool SendDataCommand(UsbCommand command, byte[] data, byte length, int timeout = 100)
        {
            UsbPacket packet;
            packet = new UsbPacket();
            BuildDataPacket(ref packet, (byte)command, data, length);
            return SendPacket(packet, timeout);
        }

        bool SendAddressCommand(UsbCommand command, uint address, byte length, int timeout = 100)
        {
            UsbPacket packet;
            packet = new UsbPacket();
            // DataLength carries length, which READ_BLOCK uses as the number of bytes to return.
            BuildAddressPacket(ref packet, (byte)command, address, length);
            return SendPacket(packet, timeout);
        }

        bool SendWriteCommand(UsbCommand command, uint address, byte[] data, byte length, int timeout = 100)
        {
            UsbPacket packet;
            packet = new UsbPacket();
            BuildWriteDataPacket(ref packet, (byte)command, address, data, length);
            return SendPacket(packet, timeout);
        }

        bool BeginSendWriteCommand(UsbCommand command, uint address, byte[] data, byte length, int timeout = 100)
        {
            UsbPacket packet;
            packet = new UsbPacket();
            // Builds the same packet as SendWriteCommand but only starts the write. Used by
            // SendWriteChunk.
            BuildWriteDataPacket(ref packet, (byte)command, address, data, length);
            return BeginSendPacket(packet, timeout);
        }

        bool SendChannelCommand(UsbCommand command, byte channel, int timeout = 100)
        {
            UsbPacket packet;
            packet = new UsbPacket();
            BuildChannelPacket(ref packet, (byte)command, channel);
            return SendPacket(packet, timeout);
        }

        bool SendChannelDataCommand(UsbCommand command, byte channel, byte[] data, byte length, int timeout = 100)
        {
            UsbPacket packet;
            packet = new UsbPacket();
            BuildChannelDataPacket(ref packet, (byte)command, channel, data, length);
            return SendPacket(packet, timeout);
        }

        bool SendSectorCommand(UsbCommand command, byte channel, uint address, byte length, int timeout = 100)
        {
            UsbPacket packet;
            packet = new UsbPacket();
            // Sends only the channel-and-address header. DataLength is set to length but no data
            // bytes follow.
            BuildSectorHeader(ref packet, (byte)command, channel, address, length);
            return SendPacket(packet, timeout);
        }

        bool SendSectorDataCommand(UsbCommand command, byte channel, uint address, byte[] data, byte length, int timeout = 100)
        {
            UsbPacket packet;
            packet = new UsbPacket();
            BuildSectorDataPacket(ref packet, (byte)command, channel, address, data, length);
            return SendPacket(packet, timeout);
        }

        /// <summary>
        /// Called by the retry helpers after every third consecutive failed attempt, after which
        /// their counters restart.
        /// </summary>
        void OnRepeatedFailure()
        {
        }

        /// <summary>
        /// Makes up to RetryCount (10) send-and-receive attempts. A failed send or the absence of
        /// an accepted reply counts as a failure and is retried. A reply other than ACK stops at
        /// once with false. Example: two timeouts followed by ACK succeed on the third attempt;
        /// FAILED on the first attempt returns false with no further tries.
        /// </summary>
        public bool ExecuteCommandWithRetry(UsbCommand command, byte channel, int timeout = 100)
        {
            int attempt;
            bool success;
            UsbCommand reply;
            int failures;
            attempt = 0;
            success = false;
            reply = UsbCommand.NONE;
            failures = 0; // consecutive failure counter
            while (attempt++ < RetryCount && !success)
            {
                if (SendChannelCommand(command, channel, timeout) && TryReceiveCommand(ref reply))
                {
                    if (reply != UsbCommand.ACK)
                        break;
                    success = true;
                    break;
                }

                failures++;
                // With 10 attempts this fires after the 3rd, 6th and 9th consecutive failures.
                if (failures >= 3)
                {
                    OnRepeatedFailure();
                    failures = 0;
                }
            }
            return success;
        }

        /// <summary>
        /// Same retry and ACK rule as ExecuteCommandWithRetry, with up to 60 data bytes after the
        /// channel.
        /// </summary>
        public bool ExecuteDataCommand(UsbCommand command, byte channel, byte[] data, byte length, int timeout = 100)
        {
            int attempt;
            bool success;
            UsbCommand reply;
            int failures;
            attempt = 0;
            success = false;
            reply = UsbCommand.NONE;
            failures = 0; // consecutive failure counter
            while (attempt++ < RetryCount && !success)
            {
                if (SendChannelDataCommand(command, channel, data, length, timeout) && TryReceiveCommand(ref reply))
                {
                    if (reply != UsbCommand.ACK)
                        break;
                    success = true;
                    break;
                }

                failures++;
                if (failures >= 3)
                {
                    OnRepeatedFailure();
                    failures = 0;
                }
            }
            return success;
        }

        /// <summary>
        /// The reply must match the command and channel and have Pipe.Length exactly length+1
        /// (channel plus data). Only then are length bytes copied from Pipe.Data. The receive uses
        /// ReceiveChannelReply's 500 ms default. On failure data is an empty array.
        /// </summary>
        unsafe bool ReceiveData(UsbCommand command, byte channel, out byte[] data, byte length, int timeout = 100)
        {
            UsbPacket packet;
            packet = new UsbPacket();
            if (ReceiveChannelReply(ref packet, command, channel) && packet.Pipe.Length == length + 1)
            {
                data = MemoryCopier.ToArray(packet.Pipe.Data, length);
                return true;
            }
            data = new byte[0];
            return false;
        }

        /// <summary>
        /// Sends one data byte holding the wanted count and expects the same command and channel
        /// back with that many bytes. Example: length 8 sends Pipe.Length 2 with data {8} and
        /// expects Pipe.Length 9. length must be at least 1, because request[0] is written, and at
        /// most 60. Any failure, including a reply of the wrong shape, is retried.
        /// </summary>
        public bool ReceiveDataCommand(UsbCommand command, byte channel, out byte[] data, byte length)
        {
            int attempt;
            bool success;
            int failures;
            attempt = 0;
            success = false;
            failures = 0; // consecutive failure counter
            data = new byte[0];
            byte[] request = new byte[length];
            request[0] = length;
            while (attempt++ < RetryCount && !success)
            {
                if (SendChannelDataCommand(command, channel, request, 1) && ReceiveData(command, channel, out data, length))
                {
                    success = true;
                    break;
                }

                failures++;
                if (failures >= 3)
                {
                    OnRepeatedFailure();
                    failures = 0;
                }
            }
            return success;
        }

        /// <summary>
        /// Same retry and ACK rule as ExecuteCommandWithRetry, applied to a bare command packet
        /// with no channel.
        /// </summary>
        internal bool ExecuteSimpleCommandWithRetry(UsbCommand command)
        {
            int attempt;
            bool success;
            UsbCommand reply;
            int failures;
            attempt = 0;
            success = false;
            reply = UsbCommand.NONE;
            failures = 0; // consecutive failure counter
            while (attempt++ < RetryCount && !success)
            {
                if (SendCommand(command) && TryReceiveCommand(ref reply))
                {
                    if (reply != UsbCommand.ACK)
                        break;
                    success = true;
                    break;
                }

                failures++;
                if (failures >= 3)
                {
                    OnRepeatedFailure();
                    failures = 0;
                }
            }
            return success;
        }

        /// <summary>
        /// Retries only when sending fails or no accepted packet arrives. The first reply received
        /// is returned in reply whether or not it is ACK. The lock queries rely on this to tell ACK
        /// from FAILED.
        /// </summary>
        internal bool TryReceiveReply(UsbCommand command, ref UsbCommand reply)
        {
            int attempt;
            bool success;
            int failures;
            attempt = 0;
            success = false;
            failures = 0; // consecutive failure counter
            while (attempt++ < RetryCount && !success)
            {
                if (SendCommand(command))
                {
                    UsbCommand received = UsbCommand.NONE;
                    if (TryReceiveCommand(ref received))
                    {
                        reply = received;
                        success = true;
                        break;
                    }
                }

                failures++;
                if (failures >= 3)
                {
                    OnRepeatedFailure();
                    failures = 0;
                }
            }
            return success;
        }

        internal bool StartCommand()
        {
            // StartCommand, ResetCommand and SwitchMode each send a bare command and need ACK
            // within the usual retries.
            return ExecuteSimpleCommandWithRetry(UsbCommand.UPDATE_START);
        }

        internal bool ResetCommand()
        {
            return ExecuteSimpleCommandWithRetry(UsbCommand.UPDATE_RESET);
        }

        internal bool SwitchMode()
        {
            return ExecuteSimpleCommandWithRetry(UsbCommand.ERASE_BTM_PROCESS);
        }

        /// <summary>
        /// Address form with DataLength 0 and no data. Success needs ACK, and any other reply ends
        /// without retry.
        /// </summary>
        internal bool SendSectorErase(uint address)
        {
            int attempt;
            bool success;
            UsbCommand reply;
            int failures;
            attempt = 0;
            success = false;
            reply = UsbCommand.NONE;
            failures = 0; // consecutive failure counter
            while (attempt++ < RetryCount && !success)
            {
                if (SendAddressCommand(UsbCommand.SECTOR_ERASE, address, 0x00) && TryReceiveCommand(ref reply))
                {
                    if (reply != UsbCommand.ACK)
                        break;
                    success = true;
                    break;
                }

                failures++;
                if (failures >= 3)
                {
                    OnRepeatedFailure();
                    failures = 0;
                }
            }
            return success;
        }

        /// <summary>
        /// Sends at most 56 bytes and needs only ACK; nothing is read back. WriteMemory adds the
        /// read-back comparison.
        /// </summary>
        internal bool SendWriteBlock(uint address, byte[] data, byte length)
        {
            int attempt;
            bool success;
            UsbCommand reply;
            int failures;
            attempt = 0;
            success = false;
            reply = UsbCommand.NONE;
            failures = 0; // consecutive failure counter
            while (attempt++ < RetryCount && !success)
            {
                if (SendWriteCommand(UsbCommand.WRITE_BLOCK, address, data, length) && TryReceiveCommand(ref reply))
                {
                    if (reply != UsbCommand.ACK)
                        break;
                    success = true;
                    break;
                }

                failures++;
                if (failures >= 3)
                {
                    OnRepeatedFailure();
                    failures = 0;
                }
            }
            return success;
        }

        /// <summary>
        /// READ_BLOCK with the address and length; the device answers READ_BLOCK with Length
        /// equal to length and the bytes in Status.Data. length is at most 61.
        /// </summary>
        internal unsafe bool ReadMemory(uint address, ref byte[] data, byte length)
        {
            int attempt;
            int failures;
            UsbPacket packet;
            attempt = 0;
            failures = 0; // consecutive failure counter
            while (attempt++ < RetryCount)
            {
                packet = new UsbPacket();
                if (SendAddressCommand(UsbCommand.READ_BLOCK, address, length) && ReceivePacket(ref packet))
                {
                    // A reply with another command or length ends the loop without retry. Only
                    // missing or rejected packets are retried. data is replaced only on success.
                    if ((packet.Status.Command != (byte)UsbCommand.READ_BLOCK) || (packet.Status.Length != length))
                        break;
                    data = MemoryCopier.ToArray(packet.Status.Data, length);
                    return true;
                }

                failures++;
                if (failures >= 3)
                {
                    OnRepeatedFailure();
                    failures = 0;
                }
            }
            return false;
        }

        /// <summary>
        /// The firmware version is the RevisionText of the header at Writer.RegInfAddr, e.g.
        /// "1.0.3". Not found when the read fails or the text is empty.
        /// </summary>
        internal (bool, string) ReadVersion()
        {
            int length = 5;
            byte[] text = new byte[length];
            // RevisionText is at offset 75 of ImageHeader, so five bytes are read from RegInfAddr
            // + 75.
            uint address = PrileNia.Resources.Writer.RegInfAddr + (uint)Marshal.OffsetOf(typeof(ImageHeader), nameof(ImageHeader.RevisionText));
            if (ReadMemory(address, ref text, (byte)length))
            {
                string version = "";
                // Zero bytes are skipped wherever they occur, and each remaining byte becomes one
                // char. Five zero bytes give "", which counts as not found.
                foreach (byte b in text)
                    if (b != 0)
                        version += (char)b;
                if (version != "")
                    return (true, version);
            }
            return (false, "");
        }

        /// <summary>
        /// Takes the next packet the device sends, all 64 bytes. Null when none arrives.
        /// </summary>
        internal unsafe byte[] ReadBlock()
        {
            UsbPacket packet = new UsbPacket();
            // The bytes returned are the packet as it stood after CheckPacket, header and Checksum
            // byte included.
            if (ReceivePacket(ref packet))
                return MemoryCopier.ToArray(packet.Raw.Bytes, packet.Raw.Size);
            return null;
        }

        /// <summary>
        /// The buffer is written only on success, and it must have room for length bytes.
        /// </summary>
        internal unsafe bool ReadMemoryPointer(uint address, void* buffer, byte length)
        {
            byte[] bytes = new byte[length];
            if (ReadMemory(address, ref bytes, length))
            {
                MemoryCopier.CopyTo(bytes, buffer, length);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes with SendWriteBlock, reads the same length back from the same address and
        /// compares. Any step failing gives false. The only retries are those inside the two
        /// helpers.
        /// </summary>
        internal bool WriteMemory(uint address, byte[] data, byte length)
        {
            byte[] readBack;
            if (SendWriteBlock(address, data, length))
            {
                readBack = new byte[length];
                if (ReadMemory(address, ref readBack, length))
                    if (MemoryCopier.AreEqual(readBack, data, length))
                        return true;
            }
            return false;
        }

        internal unsafe bool WriteMemoryPointer(uint address, void* data, byte length)
        {
            // Copies length bytes from the pointer into an array for WriteMemory.
            byte[] bytes = MemoryCopier.ToArray(data, length);
            return WriteMemory(address, bytes, length);
        }

        /// <summary>
        /// Same address-and-data packet as WRITE_BLOCK under the PROGRAM_BLOCK command. Success
        /// needs ACK, and any other reply ends at once.
        /// </summary>
        internal bool SendProgramBlock(uint address, byte[] data, byte length)
        {
            int attempt;
            bool success;
            UsbCommand reply;
            int failures;
            attempt = 0;
            success = false;
            reply = UsbCommand.NONE;
            failures = 0; // consecutive failure counter
            while (attempt++ < RetryCount && !success)
            {
                if (SendWriteCommand(UsbCommand.PROGRAM_BLOCK, address, data, length) && TryReceiveCommand(ref reply))
                {
                    if (reply != UsbCommand.ACK)
                        break;
                    success = true;
                    break;
                }

                failures++;
                if (failures >= 3)
                {
                    OnRepeatedFailure();
                    failures = 0;
                }
            }
            return success;
        }

        /// <summary>
        /// Same packet form under VERIFY_BLOCK, carrying the data to compare. True only on an ACK
        /// reply.
        /// </summary>
        internal bool SendVerifyBlock(uint address, byte[] data, byte length)
        {
            int attempt;
            bool success;
            UsbCommand reply;
            int failures;
            attempt = 0;
            success = false;
            reply = UsbCommand.NONE;
            failures = 0; // consecutive failure counter
            while (attempt++ < RetryCount && !success)
            {
                if (SendWriteCommand(UsbCommand.VERIFY_BLOCK, address, data, length) && TryReceiveCommand(ref reply))
                {
                    if (reply != UsbCommand.ACK)
                        break;
                    success = true;
                    break;
                }

                failures++;
                if (failures >= 3)
                {
                    OnRepeatedFailure();
                    failures = 0;
                }
            }
            return success;
        }

        /// <summary>
        /// Only starts an asynchronous write; no reply is awaited here. FlashImage waits for the
        /// write and watches the asynchronous read for failure packets.
        /// </summary>
        internal bool SendWriteChunk(uint address, byte[] data, byte length)
        {
            return BeginSendWriteCommand(UsbCommand.WRITE_CHUNK, address, data, length);
        }

        internal bool EnterBootloader()
        {
            // The pipe is flushed first so the reply that is read belongs to this command.
            FlushReadPipe();
            return ExecuteSimpleCommandWithRetry(UsbCommand.UPDATE_INFO);
        }

        internal bool ExitBootloader()
        {
            FlushReadPipe();
            return ExecuteSimpleCommandWithRetry(UsbCommand.LOCK_BOOT_ARA);
        }

        /// <summary>
        /// The first value is true when any reply came back, and the second is true only when that
        /// reply was ACK. Example: a FAILED reply gives (true, false), and no reply gives (false,
        /// false).
        /// </summary>
        internal (bool, bool) QueryLockStatus()
        {
            bool answered;
            bool locked;
            UsbCommand reply;
            answered = false;
            locked = false;
            reply = UsbCommand.NONE;
            FlushReadPipe();
            if (TryReceiveReply(UsbCommand.LOCK_STATUS, ref reply))
            {
                answered = true;
                if (reply == UsbCommand.ACK)
                    locked = true;
            }
            return (answered, locked);
        }

        /// <summary>
        /// Sends the same LOCK_STATUS request, but the second value is true only for FAILED, so an
        /// ACK reply gives (true, false).
        /// </summary>
        internal (bool, bool) QueryLockFailure()
        {
            bool answered;
            bool failed;
            UsbCommand reply;
            answered = false;
            failed = false;
            reply = UsbCommand.NONE;
            FlushReadPipe();
            if (TryReceiveReply(UsbCommand.LOCK_STATUS, ref reply))
            {
                answered = true;
                if (reply == UsbCommand.FAILED)
                    failed = true;
            }
            return (answered, failed);
        }

        /// <summary>
        /// Reads 19 bytes starting 7 before address and returns the last 12, which are the bytes at
        /// address through address+11. Example: address 0x100 reads 0xF9 to 0x10B and returns 0x100
        /// to 0x10B. Returns null when the read fails. The 12 bytes are the info block that
        /// ImageHeader.Validate takes.
        /// </summary>
        internal byte[] ReadDeviceInfo(uint address)
        {
            byte[] buffer;
            byte[] info;
            buffer = new byte[19];
            info = new byte[12];
            if (ReadMemory(address - 0x7, ref buffer, (byte)buffer.Length))
            {
                Array.Copy(buffer, 0x7, info, 0, 12);
                return info;
            }
            return null;
        }

        internal unsafe ImageHeader? ReadHeader(uint address)
        {
            byte chunkSize, length;
            bool ok;
            int offset;
            ok = false;
            ImageHeader header;
            byte* bytes;
            UsbPacket packet;
            header = new ImageHeader();
            bytes = (byte*)&header;
            packet = new UsbPacket();
            // 61 rounded down to a multiple of 4 gives 60. For the 952-byte header that means 15
            // reads of 60 bytes and a final read of 52.
            chunkSize = packet.Status.DataSize;
            chunkSize &= 0xfc;
            offset = 0;
            while (offset < Marshal.SizeOf(header))
            {
                ok = true;
                length = chunkSize;
                if ((length + offset) > Marshal.SizeOf(header))
                    length = (byte)(Marshal.SizeOf(header) - offset);
                // Each chunk lands directly in the header's own bytes. Any failed read stops the
                // loop and returns null, so a partial header is not returned.
                if (ReadMemoryPointer((uint)(address + offset), &bytes[offset], length))
                {
                    offset += length;
                    continue;
                }
                else
                {
                    ok = false;
                    break;
                }
            }
            if (ok)
                return header;
            return null;
        }

        /// <summary>
        /// Sends the four bytes of value in the host's memory order through WriteMemory, so the
        /// word is read back and compared.
        /// </summary>
        internal unsafe bool WriteWord(uint address, uint value)
        {
            MemoryCopier.ToArray(&value, 4);
            return WriteMemoryPointer(address, &value, 4);
        }

        /// <summary>
        /// The image is an ImageFileHeader followed by data. It is validated against the device
        /// header's GUID and MaxImageSize, then the data is streamed to AppStartAddress in 56-byte
        /// chunks. On success a marker word is written at AppStartAddress + AppFlagOffset.
        /// </summary>
        internal ProgramResult FlashImage(byte[] image, int length, ImageHeader header, ProgressCallback cb_fuc)
        {
            ProgramResult result;
            ProgressCallback progress;
            result = ProgramResult.NO;
            progress = null;
            // A null callback is allowed, and progress is then simply not reported.
            if (cb_fuc != null)
                progress = cb_fuc.Invoke;
            if ((image != null) && (length > 0))
            {
                Guid? guid = header.GetGuid();
                if (guid != null)
                {
                    // Title, GUID, size and both sums are checked before anything is sent, so a
                    // rejected image results in no transfer to the device.
                    if (ValidateImageBytes(image, length, (Guid)guid, header.MaxImageSize))
                    {
                        try
                        {
                            ImageFileHeader fileHeader;
                            byte[] headerBytes;
                            uint dataLength;
                            byte[] data;
                            headerBytes = new byte[Marshal.SizeOf(typeof(ImageFileHeader))];
                            // The data is everything after ImageFileHeader. A passed validation
                            // guarantees the image is longer than the header, so this length is
                            // positive.
                            dataLength = (uint)(length - Marshal.SizeOf(typeof(ImageFileHeader)));
                            data = new byte[dataLength];
                            Array.Copy(image, 0, headerBytes, 0, headerBytes.Length);
                            fileHeader = (ImageFileHeader)ByteSerializer.Deserialize(headerBytes, typeof(ImageFileHeader));
                            Array.Copy(image, Marshal.SizeOf(typeof(ImageFileHeader)), data, 0, dataLength);
                            /* Write each data at a block, make sure only one action send every time to the MCU.*/
                            try
                            {
                                int percent, lastPercent;
                                uint offset;
                                byte chunkLength, maxChunk;
                                byte[] chunk;
                                uint baseAddress = header.AppStartAddress;
                                if (progress != null)
                                    progress(0);
                                // 56 is the data capacity of a WritePacket.
                                maxChunk = 56;
                                chunk = new byte[maxChunk];
                                baseAddress = header.AppStartAddress;
                                percent = 0;
                                lastPercent = 0;
                                offset = 0;
                                // Validation needs more than PayloadLength bytes after the header, so
                                // this cap always applies after it and bytes past the declared
                                // payload are never sent.
                                if (dataLength > fileHeader.PayloadLength)
                                    dataLength = fileHeader.PayloadLength;
                                // The read is armed before the first chunk so that a failure
                                // packet the device sends during streaming is caught.
                                if (BeginAsyncRead())
                                {
                                    while (offset < dataLength)
                                    {
                                        chunkLength = maxChunk;
                                        // The last chunk is shortened. Example: 1000 data bytes go
                                        // out as 17 chunks of 56 (952 bytes) followed by one of
                                        // 48.
                                        if ((offset + chunkLength) > dataLength)
                                            chunkLength = (byte)(dataLength - offset);

                                        Array.Copy(data, offset, chunk, 0, chunkLength);
                                        if (!SendWriteChunk(baseAddress + offset, chunk, chunkLength))
                                        {
                                            result = ProgramResult.DEVICE_WRITE;
                                            break;
                                        }

                                        // Checked after every send. A FAILED packet (command 1)
                                        // stops the transfer, and any other completed packet
                                        // re-arms the read.
                                        if (IsAsyncReadCompleted())
                                        {
                                            if (asyncReadPacket.Status.Command == 1)
                                            {
                                                result = ProgramResult.DEVICE_WRITE;
                                                EndAsyncRead();
                                                break;
                                            }
                                            if (!BeginAsyncRead())
                                            {
                                                result = ProgramResult.DEVICE_WRITE;
                                                break;
                                            }
                                        }
                                        // Each write is finished before the next chunk overwrites
                                        // writeBuffer. A pendingWrite still set after
                                        // EndWriteBytes means the chunk failed.
                                        WaitForWrite();
                                        EndWriteBytes();
                                        if (pendingWrite != null)
                                        {
                                            result = ProgramResult.DEVICE_WRITE;
                                            break;
                                        }

                                        offset += chunkLength;
                                        // Example: with 1000 data bytes, the first chunk gives
                                        // 56*100/1000 = 5%. The callback fires only when the
                                        // percentage rises.
                                        percent = (int)(offset * 100 / dataLength);
                                        if ((percent > lastPercent) && (progress != null))
                                            progress(percent);
                                        lastPercent = percent;
                                    }
                                    EndWriteBytes();

                                    // This check runs only when no failure has been recorded yet,
                                    // so a FAILED packet arriving in this window still fails the
                                    // flash.
                                    if (pendingRead != null)
                                    {
                                        if (result == ProgramResult.NO)
                                        {
                                            Thread.Sleep(100); // wait for last callback to return.
                                            if (IsAsyncReadCompleted() && (asyncReadPacket.Status.Command == 1))
                                            {
                                                result = ProgramResult.DEVICE_WRITE;
                                            }
                                        }
                                        // EndAsyncRead waits on a read that has no time limit, so
                                        // UPDATE_INFO is sent first; replies arrive on the same
                                        // read pipe.
                                        SendCommand(UsbCommand.UPDATE_INFO);
                                        EndAsyncRead();
                                    }

                                    // Up to 20 reads of 64 bytes at 3 ms each, stopping after 600
                                    // ms. Whatever the device still sends is discarded so later
                                    // commands start from an empty pipe.
                                    int drainCount = 0;
                                    Stopwatch drainTimer = Stopwatch.StartNew();
                                    while (drainCount++ < 20 && drainTimer.ElapsedMilliseconds < 600)
                                    {
                                        ReadExactBytes(64, 3);
                                    }
                                    drainTimer.Stop();

                                    if (result == ProgramResult.NO)
                                    {
                                        // Written only when streaming succeeded, using the
                                        // write-and-read-back path. Example: AppStartAddress
                                        // 0x8000 and AppFlagOffset 0x10 put the word at 0x8010.
                                        if (!WriteWord(header.AppStartAddress + header.AppFlagOffset, 0xfffffffe))
                                        {
                                            result = ProgramResult.DEVICE_WRITE;
                                        }
                                    }
                                }
                                else
                                {
                                    result = ProgramResult.DEVICE_WRITE;
                                }
                            }
                            catch (Exception)
                            {
                                result = ProgramResult.DEVICE_WRITE;
                            }
                            // 100 is reported even when a transfer failed, so callers must look at
                            // the result.
                            if (progress != null)
                                progress(100);
                        }
                        catch (Exception)
                        {
                            // Reached when splitting the image into header and data throws.
                            result = ProgramResult.FILE_LOAD;
                        }
                    }
                    else
                        result = ProgramResult.FILE_NOT_RIGHT;
                }
                else
                    result = ProgramResult.PARA;
            }
            else
                result = ProgramResult.FILE_NOT_EXISTS;
            return result;
        }

        /// <summary>
        /// The address must be a multiple of alignment. The sector is then erased and value written
        /// with read-back. Example: 0x2000 with alignment 0x1000 proceeds, while 0x2004 returns
        /// false without sending anything. An alignment of 0 throws DivideByZeroException.
        /// </summary>
        internal bool CheckAlignedWrite(uint address, uint alignment, uint value)
        {
            if (((address % alignment) == 0))
                if (SendSectorErase(address))
                    if (WriteWord(address, value))
                        return true;
            return false;
        }

    }
}
