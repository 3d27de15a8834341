/*
 * A uint and two bytes; without Pack = 1, the default alignment applies.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace EditRecords
{
    struct AddressRecord
    {
        internal uint addr;
        internal byte FirstByte;
        internal byte SecondByte;
    }
}
