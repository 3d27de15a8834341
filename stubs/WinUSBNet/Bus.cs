// Part of the programmer stand-in behind the WinUSBNet stand-in: the list of attached devices.
// One programmer is attached at start, under the interface GUID the program looks for
// (Writer.guid), with Chip.Default in socket 0. Tests replace it through Attach/Detach.
namespace ProgrammerStandIn
{
    public static class Bus
    {
        /// <summary>
        /// Writer.guid of the program.
        /// </summary>
        public static readonly Guid ProgrammerGuid = new Guid("f17df2b6-e278-4148-ba78-78ff3badb67e");

        static readonly List<ProgrammerDevice> devices = new List<ProgrammerDevice> { new ProgrammerDevice("20230001") };

        public static ProgrammerDevice Attach(ProgrammerDevice device)
        {
            lock (devices)
                devices.Add(device);
            return device;
        }

        public static void Detach(ProgrammerDevice device)
        {
            lock (devices)
                devices.Remove(device);
        }

        public static void DetachAll()
        {
            lock (devices)
                devices.Clear();
        }

        public static ProgrammerDevice[] Attached(Guid guid)
        {
            lock (devices)
                return devices.Where(d => d.InterfaceGuid == guid).ToArray();
        }

        public static bool IsAttached(ProgrammerDevice device)
        {
            lock (devices)
                return devices.Contains(device);
        }

        public static ProgrammerDevice Find(string path)
        {
            lock (devices)
                return devices.FirstOrDefault(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
        }
    }
}
