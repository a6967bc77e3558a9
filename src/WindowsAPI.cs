/*
 * Declares the Win32 entry points and layouts used to read machine details: volume and system
 * information from kernel32, the adapter list from iphlpapi, and LocalAlloc and LocalFree, which
 * AllocateMemory and DeallocateMemory wrap for the adapter buffer.
 */
namespace CyreZo
{
	using System;
	using System.Text;
    using System.Runtime.InteropServices;
	/*---------------------------------------------------------------*
	*	Support class used to handle call backs and structs	in a	 *
	*	consistent manner across all platforms.					     *	
	*----------------------------------------------------------------*/
	
	class ECWin32Lib
	{
        public const uint LMEM_FIXED = 0x0000;
        public const uint LMEM_ZEROINIT = 0x0040;
        /// <summary>
        /// LPTR = 0x0000 | 0x0040 = 0x0040: fixed memory that LocalAlloc fills with zeros.
        /// </summary>
        public const uint LPTR = LMEM_FIXED | LMEM_ZEROINIT;
        /// <summary>
        /// Length of the Address array copied for each adapter; AddressLength says how many of
        /// these bytes getMACString formats.
        /// </summary>
        public const int MAXLEN_PHYSADDR = 8;
        public const int MAXLEN_IFDESCR = 0x100;
        public const int MAX_INTERFACE_NAME_LEN = 0x100;
        /// <summary>
        /// The adapter Type value that GetMachineId accepts when picking the MAC address.
        /// </summary>
        public const int MIB_IF_TYPE_ETHERNET = 6;
                        
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean GetVolumeInformation(
            string RootPathName,
            StringBuilder VolumeNameBuffer,
            int VolumeNameSize,
            out uint VolumeSerialNumber,
            out uint MaximumComponentLength,
            out uint FileSystemFlags,
            StringBuilder FileSystemNameBuffer,
            int nFileSystemNameSize
            );

        [DllImport("kernel32.dll")]
        public static extern void GetSystemInfo([MarshalAs(UnmanagedType.Struct)] ref SYSTEM_INFO lpSystemInfo);
        /// <summary>
        /// GetMachineId calls this twice: with a zero buffer to learn the needed size in
        /// pOutBufLen, then with a buffer of that size; a return of 0 means success.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        public static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref int pOutBufLen);
        [DllImport("IPHlpApi.dll")]
        public static extern uint GetIfTable(IntPtr pIfTable, ref uint pdwSize, bool bOrder);
        [DllImport("kernel32.dll")]
        public static extern IntPtr LocalAlloc(uint uFlags, uint Bytes);
        [DllImport("kernel32.dll")]
        public static extern IntPtr LocalFree(IntPtr hMem);
        
        public static IntPtr AllocateMemory(uint uintSize)
        {
            return LocalAlloc(LPTR, uintSize);
        }
        /// <summary>
        /// Ignores a zero pointer, so callers can free unconditionally in a finally block.
        /// </summary>
        public static void DeallocateMemory(IntPtr ptrSource)
        {
            if (ptrSource != IntPtr.Zero)
                LocalFree(ptrSource);
        }  
	}

    /// <summary>
    /// Overlays dwOemId with the architecture and reserved halves at offsets 0 and 2.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    struct _PROCESSOR_INFO_UNION
    {
        [FieldOffset(0)]
        internal uint dwOemId;
        [FieldOffset(0)]
        internal ushort wProcessorArchitecture;
        [FieldOffset(2)]
        internal ushort wReserved;
    }

    /// <summary>
    /// GetSystemInfo fills the fields in declaration order; getProcessorString reads only type,
    /// level and revision.
    /// </summary>
    struct SYSTEM_INFO
    {
        internal _PROCESSOR_INFO_UNION uProcessorInfo;
        public uint dwPageSize;
        public uint lpMinimumApplicationAddress;
        public uint lpMaximumApplicationAddress;
        public uint dwActiveProcessorMask;
        public uint dwNumberOfProcessors;
        public uint dwProcessorType;
        public uint dwAllocationGranularity;
        public uint dwProcessorLevel;
        public uint dwProcessorRevision;
    }
}
