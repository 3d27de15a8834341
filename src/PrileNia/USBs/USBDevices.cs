using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using PrileNia.Resources;
using UsbSupport;

namespace PrileNia.USBs
{
    /// <summary>
    /// The programmers attached under Writer.guid, polled every 500 ms on the UI thread, and the
    /// one selected by name. A device's name is the serial segment of its path, which carries
    /// "DFU" while it runs its boot loader.
    /// </summary>
    public class USBDevices : INotifyPropertyChanged
    {
        public List<DeviceInfo>? devices;
        private string selName = "";
        private string initilized = "";
        private readonly DispatcherTimer timer;

        /// <summary>
        /// Raised with the new list and the selected name when devices come or go.
        /// </summary>
        public event Action<List<DeviceInfo>?, string?>? DevicesListChanged;
        /// <summary>
        /// Raised when a change of the list moved the selection.
        /// </summary>
        public event Action<List<DeviceInfo>?, string?>? DevicesSelChanged;
        /// <summary>
        /// Raised when SelName is set to another name, so every device list shows it.
        /// </summary>
        public event Action<string?>? UsrSelChanged;
        public event PropertyChangedEventHandler? PropertyChanged;

        public USBDevices()
        {
            Refresh();
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (s, e) => Refresh();
            timer.Start();
        }

        /// <summary>
        /// The note shown above the device list: no_device while none is attached.
        /// </summary>
        public string Initilized
        {
            get { return initilized; }
            private set
            {
                if (initilized != value)
                {
                    initilized = value;
                    OnPropertyChanged();
                }
            }
        }

        public string SelName
        {
            get { return selName; }
            set
            {
                value ??= "";
                if (selName != value)
                {
                    selName = value;
                    Writer.DeviceSN = SelectedDevice()?.sn ?? "";
                    UsrSelChanged?.Invoke(selName);
                }
            }
        }

        /// <summary>
        /// The selected device's path as ListDevicePaths gives it, "" when none is selected.
        /// </summary>
        public string SelPath
        {
            get { return SelectedDevice()?.path ?? ""; }
        }

        public bool IsSelPathContainDFU()
        {
            return SelPath.ToUpperInvariant().Contains("DFU");
        }

        private DeviceInfo? SelectedDevice()
        {
            if (devices != null)
                foreach (var device in devices)
                    if (device.name == selName)
                        return device;
            return null;
        }

        /// <summary>
        /// A selection whose device is gone moves to the first device, or to "" when none is
        /// left.
        /// </summary>
        private void Refresh()
        {
            List<DeviceInfo> list = new List<DeviceInfo>();
            try
            {
                foreach (var path in UsbFlashProgrammer.ListDevicePaths(Writer.guid))
                {
                    string name = UsbFlashProgrammer.ExtractDeviceName(path);
                    list.Add(new DeviceInfo { path = path, name = name, sn = new string(name.Where(char.IsDigit).ToArray()) });
                }
            }
            catch (Exception)
            {
            }
            if (devices != null && devices.Select(d => d.path).SequenceEqual(list.Select(d => d.path)))
                return;
            devices = list;
            bool moved = false;
            if (SelectedDevice() == null)
            {
                selName = list.Count > 0 ? list[0].name : "";
                moved = true;
            }
            Writer.DeviceSN = SelectedDevice()?.sn ?? "";
            Initilized = list.Count > 0 ? "" : Langs.no_device;
            DevicesListChanged?.Invoke(devices, selName);
            if (moved)
                DevicesSelChanged?.Invoke(devices, selName);
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
