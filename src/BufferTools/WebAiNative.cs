/*
 * Exposes five exports of the native WebAI3.dll through public methods that forward their
 * arguments unchanged. The library loads on the first call.
 */
using System.Runtime.InteropServices;

namespace BufferTools
{
  internal class WebAiNative
  {
    [DllImport("WebAI3.dll", EntryPoint = "fp")]
    internal static extern void fp(byte[] p0);

    public static void InvokeFp(byte[] c)
    {
      WebAiNative.fp(c);
    }

    [DllImport("WebAI3.dll", EntryPoint = "f2")]
    internal static extern void f2(byte[] p0, int p1);

    public static void InvokeF2(byte[] buf, int size)
    {
      WebAiNative.f2(buf, size);
    }

    [DllImport("WebAI3.dll", EntryPoint = "f3")]
    internal static extern void f3(byte[] p0);

    public static void InvokeF3(byte[] buf)
    {
      WebAiNative.f3(buf);
    }

    [DllImport("WebAI3.dll", EntryPoint = "f4")]
    internal static extern byte f4(byte[] p0);

    public static byte InvokeF4(byte[] buf)
    {
      return WebAiNative.f4(buf);
    }

    /// <summary>
    /// Only this import states Cdecl; the others use the DllImport default convention.
    /// </summary>
    [DllImport("WebAI3.dll", EntryPoint = "f5", CallingConvention = CallingConvention.Cdecl)]
    private static extern int f5(
      string p0,
      byte[] p1,
      int p2);

    /// <summary>
    /// The native side receives only a pointer to outBuf, so outSize is its only size bound.
    /// </summary>
    public static int InvokeF5(string s, byte[] outBuf, int outSize)
    {
      return WebAiNative.f5(s, outBuf, outSize);
    }
  }
}
