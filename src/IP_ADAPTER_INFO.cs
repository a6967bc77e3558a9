/*
 * Copies one adapter record out of the buffer that GetAdaptersInfo fills, reading each field at a
 * fixed byte offset through MarshalPtr; GetMachineId follows Next from record to record until it
 * is zero.
 */
using System;

namespace CyreZo
{
    class IP_ADAPTER_INFO
    {
        public IntPtr Next;
        public uint ComboIndex;
        public string AdapterName;
        public string Description;
        public uint AddressLength;
        public byte[] Address;
        public uint Index;
        public uint Type;
        public uint DhcpEnabled;
        public IP_ADDR_STRING CurrentIpAddress;
        public IP_ADDR_STRING IpAddressList;
        public IP_ADDR_STRING GatewayList;
        public IP_ADDR_STRING DhcpServer;
        public uint HaveWins;
        public IP_ADDR_STRING PrimaryWinsServer;
        public IP_ADDR_STRING SecondaryWinsServer;
        public int LeaseObtained;
        public int LeaseExpires;

        /// <summary>
        /// The offsets treat Next as 4 bytes, so ComboIndex sits at 4 and AdapterName at 8;
        /// Description starts at 8 + 256 + 4 = 268 and takes 128 bytes. Address always has 8 bytes,
        /// of which AddressLength are used.
        /// </summary>
        public IP_ADAPTER_INFO(IntPtr ptrSource)
        {
            Next = MarshalPtr.getIntPtr(ptrSource, 0);
            ComboIndex = MarshalPtr.getUInt(ptrSource, 4);
            AdapterName = MarshalPtr.getASCIIString(ptrSource, 8, ECWin32Lib.MAX_INTERFACE_NAME_LEN);
            Description = MarshalPtr.getASCIIString(ptrSource, 8 + ECWin32Lib.MAX_INTERFACE_NAME_LEN + 4 /* Expected over allocation */, 128);
            AddressLength = MarshalPtr.getUInt(ptrSource, 400);
            Address = MarshalPtr.getByteArray(ptrSource, 404, ECWin32Lib.MAXLEN_PHYSADDR);
            Index = MarshalPtr.getUInt(ptrSource, 412);
            Type = MarshalPtr.getUInt(ptrSource, 416);
            DhcpEnabled = MarshalPtr.getUInt(ptrSource, 420);
            // Embedded address entries are read in place, 40 bytes apart (428, 468, 508), matching
            // the 4 + 16 + 16 + 4 bytes that IP_ADDR_STRING reads.
            IpAddressList = new IP_ADDR_STRING(new IntPtr((int)ptrSource + 428));
            GatewayList = new IP_ADDR_STRING(new IntPtr((int)ptrSource + 468));
            DhcpServer = new IP_ADDR_STRING(new IntPtr((int)ptrSource + 508));
            HaveWins = MarshalPtr.getUInt(ptrSource, 548);
            PrimaryWinsServer = new IP_ADDR_STRING(new IntPtr((int)ptrSource + 552));
            SecondaryWinsServer = new IP_ADDR_STRING(new IntPtr((int)ptrSource + 592));
            LeaseObtained = MarshalPtr.getInt(ptrSource, 632);
            LeaseExpires = MarshalPtr.getInt(ptrSource, 636);
        }
    }
}
