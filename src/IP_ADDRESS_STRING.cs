/*
 * Reads a 16-byte ASCII address field, cut at its first null character.
 */
using System;

namespace CyreZo
{
    class IP_ADDRESS_STRING
    {
        public string String;

        public IP_ADDRESS_STRING(IntPtr ptrSource, int intOffset)
        {
            String = MarshalPtr.getASCIIString(ptrSource, intOffset, 16);
        }
    }
}
