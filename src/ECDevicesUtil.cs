/*
 * Builds a machine identifier from Win32 queries: GetMachineId walks the adapter list, formats the
 * first Ethernet adapter's address with getMACString, and prefixes it with processor figures from
 * getProcessorString. getVolumeSerialNumber separately returns a drive's serial number as decimal
 * text. The helpers swallow exceptions and return what they built, often ""; GetMachineId wraps
 * adapter failures in an ApplicationException and frees its buffer either way.
 */
using System;
using System.Text;

namespace CyreZo
{
    /* This class contains static utility functions to get the HDD serial number,
     * MOBO/processor serial numbers. We use Interop servies because we cannot rely
     * on low-level fucntionality in C# or .NET to get the inforation we want.
     * The Win32 SDK can be used to obtain this information.
	 */
    class ECDevicesUtil
    {
        /// <summary>
        /// Formats the first uintLen bytes as two-digit uppercase hex joined by colons, e.g. {0x0A,
        /// 0x1B, 0xFF} with length 3 gives "0A:1B:FF"; a length of 0 gives "".
        /// </summary>
        static string getMACString(byte[] arrMacAddr, uint uintLen)
        {
            string strResult = "";

            try
            {
                for (int I = 0; I < uintLen; I++)
                    strResult += arrMacAddr[I].ToString("X").PadLeft(2, '0').ToUpper() + ":";

                // Drops the colon appended after the last byte.
                if (strResult.EndsWith(":") && strResult.Length > 1)
                    strResult = strResult.Substring(0, strResult.Length - 1);
            }
            catch
            {
            }			
            return strResult;
        }
        /// <summary>
        /// Returns the serial number in decimal, e.g. 255 gives "255", or "" when the call returns
        /// false or throws.
        /// </summary>
        public static string getVolumeSerialNumber(string strDrive)
        {
            StringBuilder sVolName, sFileSystemName;
            uint uintSerNum, uintMaxCompLen, uintVolFlags;
            string strResult = "";

            sVolName = new StringBuilder(256);
            sFileSystemName = new StringBuilder(256);

            try
            {
                if (ECWin32Lib.GetVolumeInformation(strDrive, sVolName, sVolName.Capacity, out uintSerNum, out uintMaxCompLen,
                    out uintVolFlags, sFileSystemName, sFileSystemName.Capacity))
                    strResult = uintSerNum.ToString();
            }
            catch
            {
            }
            return strResult;
        }

        public static string getProcessorString()
        {
            string strResult = "";
            SYSTEM_INFO si = new SYSTEM_INFO();

            try
            {
                ECWin32Lib.GetSystemInfo(ref si);
                // The three decimal values are joined with no separator, e.g. type 100, revision
                // 2, level 3 give "10023".
                strResult = si.dwProcessorType.ToString() + si.dwProcessorRevision.ToString() + si.dwProcessorLevel.ToString();
            }
            catch
            {
            }
            return strResult;
        }
        /// <summary>
        /// Returns "&lt;processor&gt;-&lt;MAC&gt;"; if the adapter query does not return 0 or no
        /// adapter has the Ethernet type, the MAC part is empty, e.g. "10023-".
        /// </summary>
        public static string GetMachineId()
        {
            IntPtr ptrAdapterInfo = IntPtr.Zero;
            IntPtr ptrBuffer = IntPtr.Zero;
            int iOutBufLen;
            int iStatus;
            IP_ADAPTER_INFO myAdapterInfo;
            string strMAC, strCPU;

            strMAC = strCPU = "";

            try
            {
                iOutBufLen = 0;

                //Initial call to determine the memory required by the API.
                //Placed in try-catch
                iStatus = ECWin32Lib.GetAdaptersInfo(ptrAdapterInfo, ref iOutBufLen);

                //Allocate the memory for the linked list using the API declared in Kernel32.dll

                ptrAdapterInfo = ECWin32Lib.AllocateMemory((uint)iOutBufLen);
                // Keeps the buffer start for freeing, since ptrAdapterInfo moves along the list.
                ptrBuffer = ptrAdapterInfo;

                iStatus = ECWin32Lib.GetAdaptersInfo(ptrAdapterInfo, ref iOutBufLen);

                if (iStatus == 0)
                {
                    if (ptrAdapterInfo != IntPtr.Zero)
                        while (ptrAdapterInfo != IntPtr.Zero)
                        {
                            myAdapterInfo = new IP_ADAPTER_INFO(ptrAdapterInfo);

                            // Only the first Ethernet adapter is used; once strMAC is set, later
                            // matches are skipped.
                            if (strMAC.Length == 0 && myAdapterInfo.Type == ECWin32Lib.MIB_IF_TYPE_ETHERNET)
                            {
                                strMAC = getMACString(myAdapterInfo.Address, myAdapterInfo.AddressLength);
                            }

                            // The walk ends when Next is zero, or when a record's Next points back
                            // to itself.
                            if (ptrAdapterInfo != myAdapterInfo.Next)
                                ptrAdapterInfo = myAdapterInfo.Next;
                            else
                                break;

                        }
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException("Unable to retrieve machine Id.", e);
            }
            finally
            {
                ECWin32Lib.DeallocateMemory(ptrBuffer);
            }

            // Outside the try, so a processor lookup failure gives an empty prefix, not an
            // exception.
            strCPU = getProcessorString();
            return strCPU + "-" + strMAC;
        }
    }
}
