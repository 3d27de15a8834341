// Left out of the build: a second, shorter struct under the same name. The one built is in
// SecurityRegisters.cs, whose size makes the 123-byte flash record add up and whose members the callers use.
#if false
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace SecurityLayouts
{
    /// <summary>
    /// Pack = 1 keeps the three registers contiguous, so the size is 3.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct SecurityRegisters
    {
        internal byte FirstRegister;
        internal byte SecondRegister;
        internal byte ThirdRegister;
    }
}
#endif
