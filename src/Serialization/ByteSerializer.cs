using System;
using System.Runtime.InteropServices;

namespace Serialization
{
    /// <summary>
    /// Copies a sequential struct to its marshalled bytes and back, the form in which structs
    /// travel to the programmer.
    /// </summary>
    internal static class ByteSerializer
    {
        internal static byte[] Serialize(object value)
        {
            int size = Marshal.SizeOf(value);
            byte[] bytes = new byte[size];
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(value, buffer, false);
                Marshal.Copy(buffer, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return bytes;
        }

        /// <summary>
        /// Null when bytes is shorter than the struct.
        /// </summary>
        internal static object Deserialize(byte[] bytes, Type type)
        {
            int size = Marshal.SizeOf(type);
            if (bytes == null || bytes.Length < size)
                return null;
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(bytes, 0, buffer, size);
                return Marshal.PtrToStructure(buffer, type);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
