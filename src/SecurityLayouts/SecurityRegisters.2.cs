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
