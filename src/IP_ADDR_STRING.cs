/*
 * Reads one address entry in place: Next at offset 0, address and mask strings at 4 and 20,
 * Context at 36.
 */
using System;

namespace CyreZo
{
    class IP_ADDR_STRING
    {
        public IntPtr Next;
        public IP_ADDRESS_STRING IPAddress;
        public IP_ADDRESS_STRING IPMask;
        public int Context;

        public IP_ADDR_STRING(IntPtr ptrSource)
        {
            Next = MarshalPtr.getIntPtr(ptrSource, 0);
            IPAddress = new IP_ADDRESS_STRING(ptrSource, 4);
            IPMask = new IP_ADDRESS_STRING(ptrSource, 4 + 16);
            Context = MarshalPtr.getInt(ptrSource, 4 + 16 + 16);
        }
    }
}
