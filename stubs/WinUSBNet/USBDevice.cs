// Stand-in for the WinUSBNet package (MadWizard.WinUSBNet), which no registry here serves.
// It has only the members UsbFlashProgrammer calls. Instead of the WinUSB driver it reaches the
// stand-in programmers on ProgrammerStandIn.Bus: GetDevices lists those attached under the
// interface GUID, and the four pipes of an opened device carry bytes to and from it.
using ProgrammerStandIn;

namespace MadWizard.WinUSBNet
{
    public class USBException : Exception
    {
        public USBException(string message) : base(message)
        {
        }
    }

    public class USBDeviceInfo
    {
        public string DevicePath { get; internal set; }
    }

    public class USBPipePolicy
    {
        /// <summary>
        /// Milliseconds; 0 waits without limit.
        /// </summary>
        public int PipeTransferTimeout { get; set; }
    }

    public class USBDevice : IDisposable
    {
        readonly ProgrammerDevice device;
        readonly string path;

        public USBDevice(string devicePath)
        {
            device = Bus.Find(devicePath);
            if (device == null)
                throw new USBException("No device at " + devicePath);
            path = device.Path;
            Pipes = new USBPipe[]
            {
                new USBPipe(this, ProgrammerDevice.DataOut),
                new USBPipe(this, ProgrammerDevice.DataIn),
                new USBPipe(this, ProgrammerDevice.StreamOut),
                new USBPipe(this, ProgrammerDevice.StreamIn),
            };
        }

        public USBPipe[] Pipes { get; }

        /// <summary>
        /// The device behind this handle, as long as it is still attached under the opened path.
        /// A device that re-enumerated (boot-loader switch) or was detached is gone for it.
        /// </summary>
        internal ProgrammerDevice Device
        {
            get
            {
                if (disposed || !Bus.IsAttached(device) || device.Path != path)
                    throw new USBException("Device is gone");
                return device;
            }
        }

        bool disposed;

        public void Dispose()
        {
            disposed = true;
        }

        public static USBDeviceInfo[] GetDevices(string guidString)
        {
            Guid guid = new Guid(guidString);
            return Bus.Attached(guid).Select(d => new USBDeviceInfo { DevicePath = d.Path }).ToArray();
        }
    }

    public class USBPipe
    {
        readonly USBDevice owner;

        internal USBPipe(USBDevice owner, byte address)
        {
            this.owner = owner;
            Address = address;
            Policy = new USBPipePolicy();
        }

        public byte Address { get; }
        public bool IsIn => (Address & 0x80) != 0;
        public bool IsOut => !IsIn;
        public USBPipePolicy Policy { get; }

        public void Write(byte[] buffer, int offset, int length)
        {
            if (!IsOut)
                throw new USBException("Not an OUT pipe");
            owner.Device.Receive(Address, buffer.Skip(offset).Take(length).ToArray());
        }

        public int Read(byte[] buffer, int offset, int length)
        {
            return Read(buffer, offset, length, Policy.PipeTransferTimeout);
        }

        int Read(byte[] buffer, int offset, int length, int timeout)
        {
            if (!IsIn)
                throw new USBException("Not an IN pipe");
            return owner.Device.Send(Address, buffer, offset, length, timeout);
        }

        /// <summary>
        /// The device takes the bytes at once, so the transfer is complete on return.
        /// </summary>
        public IAsyncResult BeginWrite(byte[] buffer, int offset, int length, AsyncCallback userCallback, object stateObject)
        {
            Task task;
            try
            {
                Write(buffer, offset, length);
                task = Task.CompletedTask;
            }
            catch (Exception ex)
            {
                task = Task.FromException(ex);
            }
            userCallback?.Invoke(task);
            return task;
        }

        public void EndWrite(IAsyncResult asyncResult)
        {
            ((Task)asyncResult).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The read waits on a worker with the timeout set when it begins; userCallback runs when
        /// it ends.
        /// </summary>
        public IAsyncResult BeginRead(byte[] buffer, int offset, int length, AsyncCallback userCallback, object stateObject)
        {
            int timeout = Policy.PipeTransferTimeout;
            Task<int> task = Task.Factory.StartNew(_ => Read(buffer, offset, length, timeout), stateObject, TaskCreationOptions.LongRunning);
            if (userCallback != null)
                task.ContinueWith(t => userCallback(t));
            return task;
        }

        public int EndRead(IAsyncResult asyncResult)
        {
            return ((Task<int>)asyncResult).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Drops what the device has queued on this IN pipe.
        /// </summary>
        public void Flush()
        {
            owner.Device.Flush(Address);
        }
    }
}
