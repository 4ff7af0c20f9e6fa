/*
 * Static helpers that convert device passwords and copy marshaled structs to and from byte arrays.
 * StringToInt and IntToString share one packed format: each digit takes four bits, and '0' is
 * written as 0xA so that a zero nibble means no digit. StructToBytes and BytesToStruct go through
 * a temporary unmanaged buffer that is freed in finally, and they rewrap any failure as a plain
 * Exception that carries only the inner message.
 */
using System;
using System.Runtime.InteropServices;

namespace Velnoro.Devices
{
    class Utils
    {
        internal static ulong GetUPassword(string _password)
        {
            // Parses as a signed decimal, so non-digits throw FormatException and "-1" wraps to
            // 18446744073709551615 in the ulong cast; null or empty text gives 0.
            return (ulong)(string.IsNullOrEmpty(_password) ? 0 : Convert.ToInt64(_password));
        }

        /// <summary>
        /// size must be at least the marshaled size of structObj, since StructureToPtr writes the
        /// whole struct into the buffer.
        /// </summary>
        internal static byte[] StructToBytes(object structObj, int size)
        {
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(structObj, buffer, false);
                byte[] bytes = new byte[size];
                Marshal.Copy(buffer, bytes, 0, size);
                return bytes;
            }

            catch (Exception ex)
            {
                throw new Exception("Error in StructToBytes ! " + Environment.NewLine + ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        internal static T BytesToStruct<T>(byte[] bytes, int startIndex, int length)
        {
            // Null or empty input returns default(T) before any copy; a startIndex plus length
            // that runs past the array end throws and is rewrapped.
            if (bytes == null) return default(T);
            if (bytes.Length <= 0) return default(T);

            IntPtr buffer = Marshal.AllocHGlobal(length);
            try
            {
                Marshal.Copy(bytes, startIndex, buffer, length);
                return (T)Marshal.PtrToStructure(buffer, typeof(T));
            }
            catch (Exception ex)
            {
                throw new Exception("Error in BytesToStruct ! " + Environment.NewLine + ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        internal static int StringToInt(string strPassword)
        {
            int nLen = strPassword.Length;
            int dwPassword = 0;

            // check input password length
            if (nLen > 8)
                return 0;

            // Example: "102" packs as 0x1, 0xA, 0x2 into 0x1A2 = 418; an empty string skips the
            // loop and gives 0.
            for (int i = 0; i < nLen; i++)
            {
                byte bInputNum;
                dwPassword <<= 4;
                if (strPassword[i] >= '1' && strPassword[i] <= '9')
                    bInputNum = (byte)(strPassword[i] - '0');
                else if (strPassword[i] == '0')
                    bInputNum = 0xa;
                else	// 숫자 이외의 문자의 경우 0을 리턴한다.(20010126)
                    return 0;
                dwPassword += bInputNum;
            }

            return dwPassword;
        }

        internal static string IntToString(int dwPassword)
        {
            byte[] bString = new byte[8];

            int i = 7;
            // Skips leading zero nibbles to find the highest digit, and positions above it stay 0
            // bytes. Tracing 0x1A2: i stops at 2, bytes 0 to 2 become '1', '0', '2', and
            // BitConverter.ToString renders all eight bytes as "31-30-32-00-00-00-00-00".
            while (i >= 0 && (dwPassword & (0xf << i * 4)) == 0)
            {
                i--;
            }

            for (; i >= 0; i--)
            {
                byte bNum = (byte)(dwPassword & 0xf);
                if ((bNum >= 1) && (bNum <= 9))
                    bString[i] = (byte)('0' + bNum);
                else if (bNum == 0xa)
                    bString[i] = (byte)('0');
                dwPassword >>= 4;
            }

            return BitConverter.ToString(bString, 0);
        }
    }
}
