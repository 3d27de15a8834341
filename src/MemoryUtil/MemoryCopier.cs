using System;

namespace MemoryUtil
{
    /// <summary>
    /// Byte copies between managed arrays and the fixed buffers of the packet structs.
    /// </summary>
    internal static unsafe class MemoryCopier
    {
        internal static byte[] ToArray(void* source, int length)
        {
            byte[] bytes = new byte[length];
            byte* src = (byte*)source;
            for (int index = 0; index < length; index++)
                bytes[index] = src[index];
            return bytes;
        }

        internal static void CopyTo(byte[] source, void* destination, int length)
        {
            byte* dst = (byte*)destination;
            for (int index = 0; index < length; index++)
                dst[index] = source[index];
        }

        /// <summary>
        /// True when the first length bytes of both arrays are equal.
        /// </summary>
        internal static bool AreEqual(byte[] first, byte[] second, int length)
        {
            if (first.Length < length || second.Length < length)
                return false;
            for (int index = 0; index < length; index++)
                if (first[index] != second[index])
                    return false;
            return true;
        }
    }
}
