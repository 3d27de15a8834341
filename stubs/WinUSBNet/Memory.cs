// Part of the programmer stand-in: a sparse byte store in which unwritten bytes read 0xFF.
namespace ProgrammerStandIn
{
    public class Memory
    {
        const int PageSize = 4096;
        readonly Dictionary<uint, byte[]> pages = new Dictionary<uint, byte[]>();

        public Memory(uint size)
        {
            Size = size;
        }

        /// <summary>
        /// Bytes at or past Size read 0xFF and take no writes.
        /// </summary>
        public uint Size { get; }

        public byte[] Read(uint address, int count)
        {
            byte[] data = new byte[count];
            for (int index = 0; index < count; index++)
            {
                uint at = address + (uint)index;
                data[index] = at < Size && pages.TryGetValue(at / PageSize, out byte[] page) ? page[at % PageSize] : (byte)0xFF;
            }
            return data;
        }

        /// <summary>
        /// With program set the bytes are and-ed in, as flash programming can only clear bits;
        /// otherwise they replace what was there.
        /// </summary>
        public void Write(uint address, byte[] data, bool program)
        {
            for (int index = 0; index < data.Length; index++)
            {
                uint at = address + (uint)index;
                if (at >= Size)
                    break;
                if (!pages.TryGetValue(at / PageSize, out byte[] page))
                {
                    page = Enumerable.Repeat((byte)0xFF, PageSize).ToArray();
                    pages[at / PageSize] = page;
                }
                page[at % PageSize] = program ? (byte)(page[at % PageSize] & data[index]) : data[index];
            }
        }

        public void Erase(uint address, uint count)
        {
            Write(address, Enumerable.Repeat((byte)0xFF, (int)count).ToArray(), false);
        }

        public void EraseAll()
        {
            pages.Clear();
        }
    }
}
