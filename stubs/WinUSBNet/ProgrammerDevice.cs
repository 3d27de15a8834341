// Stand-in for the USB chip programmer itself (the device is not rebuilt here). It answers the
// packets UsbFlashProgrammer and the programmer classes send, as they send and expect them:
// 64-byte command packets on the data pipes (byte 0 bits 3-7 the command, byte 1 the length,
// then channel/address/data, byte 63 the seal of WebAI3 f3, checked with f4), and raw chip data
// on the stream pipes after a Vendor 6 (write start) or Vendor 7 (read) request.
// It holds two sockets (Sockets[0], Sockets[1]; see Chip), its own MCU memory with the
// image header at 0x08005000 that the program validates, and a boot-loader (DFU) mode for the
// firmware upgrade, in which it enumerates under another path.
using System.Runtime.InteropServices;
using System.Text;

namespace ProgrammerStandIn
{
    public class ProgrammerDevice
    {
        public const byte DataOut = 0x01;
        public const byte DataIn = 0x81;
        public const byte StreamOut = 0x02;
        public const byte StreamIn = 0x82;

        // UsbCommand codes
        const byte FAILED = 1, ACK = 2, UPDATE_INFO = 3, LOCK_STATUS = 4, UPDATE_START = 6, UPDATE_RESET = 7,
            SECTOR_ERASE = 10, WRITE_BLOCK = 11, READ_BLOCK = 12, PROGRAM_BLOCK = 13, VERIFY_BLOCK = 16,
            WRITE_CHUNK = 17, ERASE_BTM_PROCESS = 18, LOCK_BOOT_ARA = 20, Vendor = 21, FlashControl = 22,
            BootControl = 23, EEPROM24_Config = 24, EEPROM24_RW_Status = 25, SPIEEPROM_Config = 26,
            SPIEEPROM_RW_Status = 27;

        // AddressCommand areas
        const byte FlashMain = 0x10, I2cMain = 0x20, SpiMain = 0x30, Otp = 0x40, IdPage = 0x50, Eeprom = 0x60,
            Uid = 0x70, Sfdp = 0x80;

        public const uint McuBase = 0x08000000;
        public const uint HeaderAddress = 0x08005000;
        public const uint AppStart = 0x08006000;
        public const uint AppSize = 0x19800;
        public const uint InfoAddress = 0x0801FF00;
        const int HeaderSize = 952;

        readonly object sync = new object();
        readonly Queue<byte> dataIn = new Queue<byte>();
        readonly Queue<byte> streamIn = new Queue<byte>();

        public ProgrammerDevice(string serial)
        {
            Serial = serial;
            Sockets[0] = Chip.Default();
            Mcu = new Memory(0x20000);
            Mcu.Write(InfoAddress - McuBase, Info, false);
            Mcu.Write(HeaderAddress - McuBase, BuildHeader(), false);
        }

        public string Serial { get; }
        public Guid InterfaceGuid { get; set; } = Bus.ProgrammerGuid;
        public string Version { get; set; } = "1.0.3";

        /// <summary>
        /// In boot-loader mode the device shows the serial "DFU" + Serial and another product ID.
        /// </summary>
        public bool BootMode { get; set; }

        public string Path => BootMode
            ? $@"\\?\usb#vid_0483&pid_df11#dfu{Serial}#{InterfaceGuid:B}"
            : $@"\\?\usb#vid_0483&pid_5750#{Serial}#{InterfaceGuid:B}";

        public Chip[] Sockets { get; } = new Chip[2];
        public bool Powered { get; private set; }

        /// <summary>
        /// Last job flags sent with Vendor 4: ok (pass), primary (running), secondary (fail).
        /// All three zero is the stopped state.
        /// </summary>
        public byte[] Flags { get; private set; } = new byte[3];

        /// <summary>
        /// The MCU's own memory from 0x08000000: header, info block, application area.
        /// </summary>
        public Memory Mcu { get; }

        /// <summary>
        /// The 12-byte identity the header is bound to, made from the serial.
        /// </summary>
        public byte[] Info => Encoding.ASCII.GetBytes(Serial.PadLeft(12, '0')[^12..]);

        int selectedSocket = -1;
        byte writeArea;
        uint writeAddress;

        Chip Selected => selectedSocket >= 0 ? Sockets[selectedSocket] : Sockets.FirstOrDefault(c => c != null);

        /// <summary>
        /// Bytes the host wrote to an OUT pipe.
        /// </summary>
        internal void Receive(byte pipe, byte[] bytes)
        {
            lock (sync)
            {
                if (pipe == StreamOut)
                    StreamWrite(bytes);
                else if (bytes.Length == 64 && Seal.Check(bytes))
                    Handle(bytes);
            }
        }

        /// <summary>
        /// Bytes for the host on an IN pipe: waits up to timeout ms (0 without limit) for any.
        /// </summary>
        internal int Send(byte pipe, byte[] buffer, int offset, int length, int timeout)
        {
            Queue<byte> queue = pipe == StreamIn ? streamIn : dataIn;
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            lock (sync)
            {
                while (queue.Count == 0)
                {
                    TimeSpan left = end - DateTime.Now;
                    if (timeout > 0 && left <= TimeSpan.Zero)
                        throw new MadWizard.WinUSBNet.USBException("Timeout");
                    Monitor.Wait(sync, timeout > 0 ? left : TimeSpan.FromMilliseconds(100));
                    if (!Bus.IsAttached(this))
                        throw new MadWizard.WinUSBNet.USBException("Device is gone");
                }
                // The data pipe hands out one 64-byte packet per transfer.
                int count = Math.Min(length, pipe == StreamIn ? queue.Count : 64);
                for (int index = 0; index < count; index++)
                    buffer[offset + index] = queue.Dequeue();
                if (switchTo.HasValue && dataIn.Count == 0)
                {
                    BootMode = switchTo.Value;
                    switchTo = null;
                    Powered = false;
                    streamIn.Clear();
                }
                return count;
            }
        }

        internal void Flush(byte pipe)
        {
            lock (sync)
                (pipe == StreamIn ? streamIn : dataIn).Clear();
        }

        void Reply(byte command, byte length, byte[] body)
        {
            byte[] packet = new byte[64];
            packet[0] = (byte)(command << 3);
            packet[1] = length;
            body?.CopyTo(packet, 2);
            Seal.Apply(packet);
            foreach (byte b in packet)
                dataIn.Enqueue(b);
            Monitor.PulseAll(sync);
        }

        void Answer(bool ok)
        {
            Reply(ok ? ACK : FAILED, 0, null);
        }

        /// <summary>
        /// Reply to a channel read: the command and channel echoed, Length = 1 + data.
        /// </summary>
        void AnswerData(byte command, byte channel, byte[] data)
        {
            Reply(command, (byte)(1 + data.Length), new byte[] { channel }.Concat(data).ToArray());
        }

        void Handle(byte[] p)
        {
            byte command = (byte)(p[0] >> 3);
            uint address = BitConverter.ToUInt32(p, 2);
            switch (command)
            {
                case UPDATE_INFO:
                case UPDATE_START:
                case UPDATE_RESET:
                    Answer(true);
                    break;
                case LOCK_STATUS:
                    // ACK: in the boot loader; FAILED: running the application.
                    Answer(BootMode);
                    break;
                case LOCK_BOOT_ARA:
                    Answer(true);
                    Reenumerate(true);
                    break;
                case ERASE_BTM_PROCESS:
                    Answer(true);
                    Reenumerate(false);
                    break;
                case SECTOR_ERASE:
                    Mcu.Erase((address - McuBase) & ~0x1FFu, 512);
                    Answer(true);
                    break;
                case WRITE_BLOCK:
                case PROGRAM_BLOCK:
                    Mcu.Write(address - McuBase, p.Skip(7).Take(p[6]).ToArray(), false);
                    Answer(true);
                    break;
                case VERIFY_BLOCK:
                    Answer(Mcu.Read(address - McuBase, p[6]).SequenceEqual(p.Skip(7).Take(p[6])));
                    break;
                case READ_BLOCK:
                    Reply(READ_BLOCK, p[6], Mcu.Read(address - McuBase, Math.Min((int)p[6], 61)));
                    break;
                case WRITE_CHUNK:
                    // Streamed without replies; only a refused chunk is reported.
                    if (BootMode && address >= AppStart && address + p[6] <= AppStart + AppSize)
                        Mcu.Write(address - McuBase, p.Skip(7).Take(p[6]).ToArray(), false);
                    else
                        Answer(false);
                    break;
                case Vendor:
                case FlashControl:
                case BootControl:
                case EEPROM24_Config:
                case EEPROM24_RW_Status:
                case SPIEEPROM_Config:
                case SPIEEPROM_RW_Status:
                    Channel(command, p[2], p.Skip(3).Take(Math.Max(p[1] - 1, 0)).ToArray());
                    break;
                default:
                    Answer(false);
                    break;
            }
        }

        /// <summary>
        /// The mode switch takes effect once the host has read the reply to it; then the device
        /// shows up under its other path and the handles to the old one are gone.
        /// </summary>
        void Reenumerate(bool boot)
        {
            switchTo = boot;
        }

        bool? switchTo;

        /// <summary>
        /// Chip commands. Bit 0x80 of the channel picks socket 1; reads carry the wanted length
        /// as their one data byte.
        /// </summary>
        void Channel(byte command, byte channel, byte[] data)
        {
            Chip chip = (channel & 0x80) != 0 ? Sockets[1] : Sockets[0];
            int code = channel & 0x7F;
            if (command == Vendor)
            {
                VendorCommand(channel, data);
                return;
            }
            if (!Powered || chip == null)
            {
                Answer(false);
                return;
            }
            if (command == FlashControl)
            {
                switch (code)
                {
                    case 2:
                        // descriptor format version: 0, the Header of a valid chip descriptor
                        AnswerData(command, channel, new byte[1]);
                        return;
                    case 6:
                        AnswerData(command, channel, Ids());
                        return;
                    case 7:
                        // accepted while an erase runs; erases here finish at once
                        Answer(false);
                        return;
                    case 9:
                        chip.Main.EraseAll();
                        break;
                    case 10:
                    case 11:
                    case 12:
                        uint size = code == 10 ? 0x1000u : code == 11 ? 0x8000u : 0x10000u;
                        chip.Main.Erase(BitConverter.ToUInt32(data, 0) & ~(size - 1), size);
                        break;
                    case 13:
                        chip.QuadEnable = data[0] != 0;
                        break;
                    case 14:
                        chip.ProtectConfig = data;
                        break;
                    case 16:
                        AnswerData(command, channel, new byte[] { (byte)chip.Uid.Length });
                        return;
                    case 18:
                        AnswerData(command, channel, BitConverter.GetBytes((ushort)chip.Sfdp.Length));
                        return;
                    case 43:
                        AnswerData(command, channel, new byte[] { chip.OtpLockBits });
                        return;
                    case 44:
                        int block = Array.IndexOf(chip.OtpBlocks, BitConverter.ToUInt32(data, 0));
                        if (block < 0 || (chip.OtpLockBits & (1 << block)) != 0)
                        {
                            Answer(false);
                            return;
                        }
                        chip.Otp.Erase(chip.OtpBlocks[block], chip.OtpBlockSize);
                        break;
                    case 45:
                        if (data[0] >= chip.OtpBlocks.Length)
                        {
                            Answer(false);
                            return;
                        }
                        chip.OtpLockBits |= (byte)(1 << data[0]);
                        break;
                }
                Answer(true);
                return;
            }
            if (command == BootControl && code == 5)
            {
                AnswerData(command, channel, new byte[data.Length > 0 ? data[0] : 0]);
                return;
            }
            if (command == EEPROM24_Config || command == SPIEEPROM_Config)
            {
                switch (code)
                {
                    case 3:
                        chip.IdPageLocked = true;
                        break;
                    case 4:
                        // LockState: 0 unlocked, 1 locked
                        AnswerData(command, channel, new byte[] { (byte)(chip.IdPageLocked ? 1 : 0) });
                        return;
                    case 5:
                        if (command == SPIEEPROM_Config)
                            chip.BlockProtect = data[0];
                        else
                            chip.WriteProtectRegister = BitConverter.ToUInt32(data, 0);
                        break;
                    case 6:
                        AnswerData(command, channel, BitConverter.GetBytes(chip.WriteProtectRegister));
                        return;
                }
            }
            // chip descriptors, access modes, flags: taken as they come
            Answer(true);
        }

        void VendorCommand(byte channel, byte[] data)
        {
            switch (channel)
            {
                case 1:
                    AnswerData(Vendor, channel, Ids());
                    return;
                case 2:
                    Powered = data[0] != 0;
                    break;
                case 4:
                    Flags = data.Take(3).ToArray();
                    break;
                case 5:
                    selectedSocket = data[0];
                    break;
                case 6:
                    if (!Powered || Selected == null || Area(Selected, data[0]) == null)
                    {
                        Answer(false);
                        return;
                    }
                    writeArea = data[0];
                    writeAddress = BitConverter.ToUInt32(data, 1);
                    break;
                case 7:
                    byte[] read = Powered && Selected != null ? ReadArea(Selected, data[0], BitConverter.ToUInt32(data, 1), (int)BitConverter.ToUInt32(data, 5)) : null;
                    if (read == null)
                    {
                        Answer(false);
                        return;
                    }
                    Answer(true);
                    foreach (byte b in read)
                        streamIn.Enqueue(b);
                    Monitor.PulseAll(sync);
                    return;
                case 9:
                    // status word: 0 = ready; writes finish as they arrive
                    AnswerData(Vendor, channel, new byte[4]);
                    return;
            }
            Answer(true);
        }

        /// <summary>
        /// Socket IDs as two little-endian words; an empty socket, or no power, reads 0xFFFFFF.
        /// </summary>
        byte[] Ids()
        {
            return Sockets.SelectMany(c => BitConverter.GetBytes(Powered && c != null ? c.Id : 0xFFFFFFu)).ToArray();
        }

        static Memory Area(Chip chip, byte area)
        {
            switch (area)
            {
                case FlashMain:
                case I2cMain:
                case SpiMain:
                    return chip.Main;
                case Otp:
                    return chip.OtpBlocks.Length > 0 ? chip.Otp : null;
                case IdPage:
                case Eeprom:
                    return chip.IdPage.Size > 0 ? chip.IdPage : null;
            }
            return null;
        }

        static byte[] ReadArea(Chip chip, byte area, uint address, int length)
        {
            if (area == Uid || area == Sfdp)
            {
                byte[] source = area == Uid ? chip.Uid : chip.Sfdp;
                return Enumerable.Range((int)address, length).Select(i => i < source.Length ? source[i] : (byte)0xFF).ToArray();
            }
            return Area(chip, area)?.Read(address, length);
        }

        /// <summary>
        /// Raw data after a Vendor 6 request goes to its area from its address on. Flash arrays
        /// and OTP blocks program (bits only clear); a locked OTP block or ID page takes nothing.
        /// </summary>
        void StreamWrite(byte[] bytes)
        {
            Chip chip = Selected;
            Memory memory = chip == null || !Powered ? null : Area(chip, writeArea);
            if (memory != null)
            {
                bool locked = (writeArea == IdPage || writeArea == Eeprom) && chip.IdPageLocked;
                if (writeArea == Otp)
                {
                    int block = Array.FindIndex(chip.OtpBlocks, a => writeAddress >= a && writeAddress < a + chip.OtpBlockSize);
                    locked = block < 0 || (chip.OtpLockBits & (1 << block)) != 0;
                }
                if (!locked)
                    memory.Write(writeAddress, bytes, chip.IsFlash && writeArea != IdPage && writeArea != Eeprom);
            }
            writeAddress += (uint)bytes.Length;
        }

        /// <summary>
        /// The 952-byte image header the program reads at 0x08005000 and validates against the
        /// info block: GUID text, revision text, info address (Value1), application start, flag
        /// offset and size, xor word of the info (Value2), its mix under the operations in
        /// Extra (Byte7), and the checksum in the last byte.
        /// </summary>
        byte[] BuildHeader()
        {
            byte[] h = new byte[HeaderSize];
            Encoding.ASCII.GetBytes(InterfaceGuid.ToString()).CopyTo(h, 4);
            Encoding.ASCII.GetBytes("PROG").CopyTo(h, 41);
            Encoding.ASCII.GetBytes("STANDIN").CopyTo(h, 58);
            Encoding.ASCII.GetBytes(Version).CopyTo(h, 75);
            BitConverter.GetBytes(InfoAddress).CopyTo(h, 80);
            BitConverter.GetBytes(AppStart).CopyTo(h, 96);
            BitConverter.GetBytes((ushort)0x200).CopyTo(h, 100);
            BitConverter.GetBytes(AppSize).CopyTo(h, 102);
            byte[] info = Info;
            byte[] lanes = new byte[4];
            for (int i = 0; i < info.Length; i++)
                lanes[i % 4] ^= info[i];
            BitConverter.GetBytes(BitConverter.ToUInt32(lanes, 0)).CopyTo(h, 106);
            byte[] operations = { 0, 2, 1, 5, 0, 2, 3, 0 };
            operations.CopyTo(h, 115);
            byte mix = 0;
            for (int i = 0; i < info.Length; i++)
            {
                byte op = operations[i % operations.Length];
                mix = op switch { 0 => (byte)(mix + info[i]), 1 => (byte)(mix - info[i]), 2 => (byte)(mix ^ info[i]), 3 => (byte)(mix & info[i]), 4 => (byte)(mix * info[i]), 5 => (byte)(mix | info[i]), _ => mix };
            }
            h[110] = mix;
            byte checksum = 0;
            for (int i = 0; i < HeaderSize - 1; i++)
                checksum ^= h[i];
            h[HeaderSize - 1] = (byte)(checksum ^ 0xAA);
            return h;
        }
    }

    /// <summary>
    /// The packet seal both sides share: the native WebAI3 stand-in's f3 and f4.
    /// </summary>
    static class Seal
    {
        [DllImport("WebAI3.dll", EntryPoint = "f3")]
        static extern void f3(byte[] packet);

        [DllImport("WebAI3.dll", EntryPoint = "f4")]
        static extern byte f4(byte[] packet);

        internal static void Apply(byte[] packet) => f3(packet);

        internal static bool Check(byte[] packet) => f4(packet) != 0;
    }
}
