/*
 * Reads typed values from unmanaged memory at a byte offset from a base pointer, mostly by copying
 * bytes into a managed array and converting them with BitConverter or an Encoding. Every reader
 * treats a zero base pointer as absent and returns a default value (zero, a zero-filled array, or
 * an empty string) without touching memory. Most readers add the offset after casting the pointer
 * to int. Multi-byte values use the byte order of the running machine, as BitConverter does.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace CyreZo
{
    /*-----------------------------------------------------------------------
     * Helper class to handle struct members because Win32 typically passes
     * data back in structs.
    *-----------------------------------------------------------------------*/
    class MarshalPtr
    {
        /// <summary>
        /// Reads two bytes as one UTF-16 char; the result is (char)0 for a zero base pointer.
        /// </summary>
        public static char getChar(IntPtr ptrSource, int intOffset)
        {
            byte[] arrData = new byte[2];
            char cData = (char)0;

            if (ptrSource != IntPtr.Zero)
            {
                Marshal.Copy((IntPtr)((int)ptrSource + intOffset), arrData, 0, 2);
                cData = BitConverter.ToChar(arrData, 0);
            }
            return cData;
        }
        /// <summary>
        /// The result always has intLen elements; with a zero base pointer they stay zero.
        /// </summary>
        public static byte[] getByteArray(IntPtr ptrSource, int intOffset, int intLen)
        {
            byte[] arrData = new byte[intLen];

            if (ptrSource != IntPtr.Zero)
                Marshal.Copy((IntPtr)((int)ptrSource + intOffset), arrData, 0, intLen);

            return arrData;
        }
        public static short getShortInt(IntPtr ptrSource, int intOffset)
        {
            byte[] arrData = new byte[2];
            short shData = 0;

            if (ptrSource != IntPtr.Zero)
            {
                Marshal.Copy((IntPtr)((int)ptrSource + intOffset), arrData, 0, 2);
                shData = BitConverter.ToInt16(arrData, 0);
            }
            return shData;
        }
        public static ushort getUShortInt(IntPtr ptrSource, int intOffset)
        {
            byte[] arrData = new byte[2];
            ushort usData = 0;

            if (ptrSource != IntPtr.Zero)
            {
                Marshal.Copy((IntPtr)((int)ptrSource + intOffset), arrData, 0, 2);
                usData = BitConverter.ToUInt16(arrData, 0);
            }
            return usData;
        }
        public static int getInt(IntPtr ptrSource, int intOffset)
        {
            byte[] arrData = new byte[4];
            int iData = 0;

            if (ptrSource != IntPtr.Zero)
            {
                Marshal.Copy((IntPtr)((int)ptrSource + intOffset), arrData, 0, 4);
                iData = BitConverter.ToInt32(arrData, 0);
            }
            return iData;
        }
        /// <summary>
        /// Reads eight bytes; the short, int and long readers differ only in byte count and
        /// BitConverter method.
        /// </summary>
        public static long getLong(IntPtr ptrSource, int intOffset)
        {
            byte[] arrData = new byte[8];
            long lnData = 0;

            if (ptrSource != IntPtr.Zero)
            {
                Marshal.Copy((IntPtr)((int)ptrSource + intOffset), arrData, 0, 8);
                lnData = BitConverter.ToInt64(arrData, 0);
            }
            return lnData;
        }
        public static uint getUInt(IntPtr ptrSource, int intOffset)
        {
            byte[] arrData = new byte[4];
            uint uData = 0;

            if (ptrSource != IntPtr.Zero)
            {
                Marshal.Copy((IntPtr)((int)ptrSource + intOffset), arrData, 0, 4);
                uData = BitConverter.ToUInt32(arrData, 0);
            }
            return uData;
        }

        /// <summary>
        /// Copies intCharsToGet * 2 bytes, e.g. 16 chars read 32 bytes, decodes them as UTF-16 and
        /// cuts at the first '\0'; with no '\0', the whole decoded span is kept.
        /// </summary>
        public static string getUnicodeString(IntPtr ptrSource, int intOffset, int intCharsToGet)
        {
            int intBytesToGet = intCharsToGet * 2;
            byte[] arrChars = new byte[intBytesToGet];
            string strData = "";

            if (ptrSource != IntPtr.Zero)
            {
                Marshal.Copy((IntPtr)((int)ptrSource + intOffset), arrChars, 0, intBytesToGet);
                strData = System.Text.Encoding.Unicode.GetString(arrChars, 0, arrChars.Length);
            }
            if (strData.IndexOf('\0') >= 0)
                strData = strData.Substring(0, strData.IndexOf('\0'));

            return strData;
        }
        public static string getASCIIString(IntPtr ptrSource, int intOffset, int intCharsToGet)
        {
            int intBytesToGet = intCharsToGet;
            byte[] arrChars = new byte[intBytesToGet];
            string strData = "";

            if (ptrSource != IntPtr.Zero)
            {
                Marshal.Copy((IntPtr)((int)ptrSource + intOffset), arrChars, 0, intBytesToGet);
                strData = System.Text.Encoding.ASCII.GetString(arrChars, 0, arrChars.Length);
            }
            if (strData.IndexOf('\0') >= 0)
                strData = strData.Substring(0, strData.IndexOf('\0'));

            return strData;
        }
        /// <summary>
        /// Unlike the other readers, this uses Marshal.ReadIntPtr with the offset, so it reads a
        /// pointer-sized value, 4 or 8 bytes depending on the process.
        /// </summary>
        public static IntPtr getIntPtr(IntPtr ptrSource, int intOffset)
        {
            IntPtr ptrResult = IntPtr.Zero;

            if (ptrSource != IntPtr.Zero)
                ptrResult = Marshal.ReadIntPtr(ptrSource, intOffset);
            return ptrResult;
        }
    }
}
