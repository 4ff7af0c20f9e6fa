using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Velnoro.Devices
{
    /// <summary>
    /// COM tool class that holds no state, so one instance can serve any number of calls. Every ref
    /// parameter here is only read.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("5FCCCFAE-27BC-4A1D-BB6E-5558ECD42D30")]
    public class Zd2911Tools : System.EnterpriseServices.ServicedComponent, IZd2911Tools
    {
        public Zd2911Tools()
        { }


        /// <summary>
        /// Compares a byte type number (bit index) with a bit position (number).
        /// </summary>
        /// <param name="num">Byte type number.</param>
        /// <param name="index">Bit position, it should be 0~7.</param>
        /// <returns>This method returns <c>1</c> if the bit position (1) and the byte type number’s value (num) are equal, or <c>0</c> if not.</returns>
        /// <remarks>Bit position (1) from right to left, its value should be 0~7.</remarks>
        public int BitCheck(int num, int index)
        {
            return Zd2911Utils.BitCheck(num, index);
        }

        /// <summary>
        /// This method is useful when comparing one byte type number with a bit position, it can make the verification result ‘<c>true</c> ’.
        /// </summary>
        /// <param name="num">Byte type number.</param>
        /// <param name="index">Target bit position.</param>
        /// <returns>This method returns 1 if the bit position (1) and the byte type number’s value (num) are equal, or 0 if not.</returns>
        /// <remarks>Bit position (1) from right to left, its value should be 0~7.</remarks>
        public int SetBit(int num, int index)
        {
            return Zd2911Utils.SetBit(num, index);
        }

        /// <summary>
        /// Assembles the data-chunk header and data command packet.
        /// </summary>
        /// <param name="buffer">A byte format command, which is gained from the <c>GetGLogList(ref byte[])</c>
        /// or <c>GetSLogList(ref byte[])</c> method exported by the objects of <c>Zd2911Tools</c> class.</param>
        /// <param name="dataChunk">The number of chunks.</param>
        /// <returns>The new command, whose first four bytes are the number represented by the data-chunk, and last '<c>command.Length-4</c>' bytes comes from the original command.</returns>
        /// <remarks>
        /// If the command data is composed by two or more bytes (example: like time), it's very necessary to convert them to the byte type number by using the method called <c>CreateChunkHeader(ref byte[],int)</c>.
        /// After this converting work you can execute the <c>GetRecordList</c> method again and get the correct result.
        /// The ref parameter 'buffer' is for inputting command bytes.
        /// </remarks>
        public byte[] CreateChunkHeader(ref byte[] buffer, int dataChunk)
        {
            return Zd2911Utils.CreateChunkHeader(buffer, dataChunk);
        }

        /// <summary>
        /// Gets the glog list from a byte type command packet.
        /// </summary>
        /// <param name="buffer">A byte format command, which is gained from the <c>GetGLogList(int,int)</c> or <c>GetSLogList(int,int)</c> method
        /// exported by the objects of <c>ZD2911DevcieConnection</c> class.</param>
        /// <returns>This method returns all <see cref="RecordExt"/> instances by resolving input command <i>buffer</i>, and it would return <c>null | empty</c> if not glog command found.</returns>
        /// <remarks>If the command data is composed by two or more bytes (example: like time), it's very necessary to convert them to the byte type number by using the method called <c>CreateChunkHeader(ref byte[],int)</c>.
        /// After this converting work you can execute the <c>GetRecordList</c> method again and get the correct result.
        /// The ref parameter 'buffer' is for inputting command bytes.</remarks>
        public RecordExt[] GetGLogList(ref byte[] buffer)
        {
            // Converted to an array because COM clients cannot receive a generic List.
            return Zd2911Utils.GetGLogList(buffer).ToArray();
        }

        /// <summary>
        /// Gets the <see cref="UserExt"/> instance from the input command.
        /// </summary>
        /// <param name="buffer">A byte format user command, if it returns <c> null</c>, it means there is no user information found here.</param>
        /// <returns>This method returns a <see cref="UserExt"/> instance by resolving input command if user information found or <c>null</c> if not.</returns>
        /// <remarks>The user information gained from this method has no finger data and just one Enroll instance contained by <see cref="UserExt"/>'s Enrolls property.
        /// The ref parameter 'buffer' is for inputting command bytes.</remarks>
        public UserExt GetUserExtWithoutEnroll(ref byte[] buffer)
        {
            return Zd2911Utils.GetUserExtWithoutEnroll(buffer);
        }

        /// <summary>
        /// Gets the <see cref="UserExt"/> instance list from a byte type command packet.
        /// </summary>
        /// <param name="buffer">A byte format command contains a list of user information.</param>
        /// <returns>This method returns an user instance list by resolving input command.</returns>
        /// <remarks>
        /// The user information gained from this method has no finger data and just one Enroll instance contained by UserExt's Enrolls property.
        /// The ref parameter 'buffer' is for inputting command bytes.
        /// </remarks>
        public UserExt[] GetAllUserExtWithoutEnroll(ref byte[] buffer)
        {
            return Zd2911Utils.GetAllUserExtWithoutEnroll(buffer).ToArray();
        }

        /// <summary>
        /// Gets the sLog list from a byte type command packet.
        /// </summary>
        /// <param name="buffer">A byte format command, which is gained from the <c>GetGLogList(int,int)</c> or <c>GetSLogList(int,int)</c> method
        /// exported by the objects of <c>ZD2911DevcieConnection</c> class.</param>
        /// <returns>This method return all <see cref="RecordExt"/> instances by resolving input command <i>buffer</i>, and it would return <c>null | empty</c> if not slog command found.</returns>
        /// <remarks>If the command data is composed by two or more bytes (example: like time), it's very necessary to convert them to the byte type number by using the method called <c>CreateChunkHeader(ref byte[],int)</c>.
        /// After this converting work you can execute the <c>GetRecordList</c> method again and get the correct result.
        /// The ref parameter 'buffer' is for inputting command bytes.</remarks>
        public RecordExt[] GetSLogList(ref byte[] buffer)
        {
            return Zd2911Utils.GetSLogList(buffer).ToArray();
        }


        /// <summary>
        /// This method provides the automatic converting between byte[] type and string type.
        /// </summary>
        /// <param name="bs">Byte type array.</param>
        /// <returns>This method returns string type characters.</returns>
        /// <remarks>This method uses the Unicode encoding standard to convert the byte type array to string type array, they are one-to-one correspondence.</remarks>
        public string GetString(ref byte[] bs)
        {
            // Encoding.Unicode is UTF-16 little-endian with two bytes per char, so 41 00 42 00
            // gives "AB". An odd final byte decodes to the replacement character.
            return Encoding.Unicode.GetString(bs);
        }

        /// <summary>
        /// This method provides the automatic converting between string[] type and byte type.
        /// </summary>
        /// <param name="input">String type characters.</param>
        /// <returns>This method returns byte type array.</returns>
        /// <remarks>This method uses the Unicode encoding standard to convert the string type array to Unicode code point array, they are one-to-one correspondence.</remarks>
        public byte[] GetBytes(string input)
        {
            // Inverse of GetString: "AB" gives 41 00 42 00, twice the string length in bytes.
            return Encoding.Unicode.GetBytes(input);
        }


        /// <summary>
        /// Converts from byte type data (length=1~8) to string type characters(string.Format("{0}",number)), Note: the length must be the same with the type of the converted data (like: UInt16, Int16,...).
        /// </summary>
        /// <param name="bs">Source byte type array.</param>
        /// <param name="index">Start position.</param>
        /// <param name="type">The type of converted data.</param>
        /// <returns>This method returns string type characters.</returns>
        /// <remarks>Only support several types: UInt16/Int16/UInt32/Int32/UInt64/Int64.</remarks>
        public string GetStringByNum(ref byte[] bs, int index, NumberType type)
        {
            // An unsupported type returns an empty string, not null.
            string result = string.Empty;
            switch (type)
            {
                // BitConverter reads in host byte order, which is low byte first on little-endian
                // hosts, so bytes 34 12 read as UInt16 give "4660". index plus the type size must
                // fit in bs, or an exception is thrown.
                case NumberType.UInt16Bit:
                    result = BitConverter.ToUInt16(bs, index).ToString();
                    break;
                case NumberType.Int16Bit:
                    result = BitConverter.ToInt16(bs, index).ToString();
                    break;
                case NumberType.UInt32Bit:
                    result = BitConverter.ToUInt32(bs, index).ToString();
                    break;
                case NumberType.Int32Bit:
                    result = BitConverter.ToInt32(bs, index).ToString();
                    break;
                case NumberType.UInt64Bit:
                    result = BitConverter.ToUInt64(bs, index).ToString();
                    break;
                case NumberType.Int64Bit:
                    result = BitConverter.ToInt64(bs, index).ToString();
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Converts from string type characters to byte type data.
        /// </summary>
        /// <param name="input">String type characters.</param>
        /// <param name="type">Target byte type data.</param>
        /// <returns>This method returns byte type array.</returns>
        /// <remarks>Only supports several types:UInt16/Int16/UInt32/Int32/UInt64/Int64.</remarks>
        public byte[] GetBytesByNum(string input, NumberType type)
        {
            // An unsupported type returns null.
            byte[] result = null;
            switch (type)
            {
                case NumberType.UInt16Bit:
                    // Convert throws FormatException on non-numeric text and OverflowException
                    // when the value is out of range, for example "70000" for UInt16. A null
                    // string gives 0.
                    result = BitConverter.GetBytes(Convert.ToUInt16(input));
                    break;
                case NumberType.Int16Bit:
                    result = BitConverter.GetBytes(Convert.ToInt16(input));
                    break;
                case NumberType.UInt32Bit:
                    result = BitConverter.GetBytes(Convert.ToUInt32(input));
                    break;
                case NumberType.Int32Bit:
                    result = BitConverter.GetBytes(Convert.ToInt32(input));
                    break;
                case NumberType.UInt64Bit:
                    result = BitConverter.GetBytes(Convert.ToUInt64(input));
                    break;
                case NumberType.Int64Bit:
                    result = BitConverter.GetBytes(Convert.ToInt64(input));
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Converts from byte type data to ASCII encoding characters.
        /// </summary>
        /// <param name="bs">Source byte type array.</param>
        /// <param name="index">Start position.</param>
        /// <param name="length">Converted length.</param>
        /// <returns>This method returns ASCII encoding characters.</returns>
        public string GetASCII(ref byte[] bs, int index, int length)
        {
            // Bytes above 0x7F decode to '?'. index and length must lie inside bs.
            return Encoding.ASCII.GetString(bs, index, length);
        }


        /// <summary>
        /// Converts string type IP address to string type 32 bit number.
        /// </summary>
        /// <param name="strIPAddress">String type IP address.</param>
        /// <returns>This method returns string type 32 bit number.</returns>
        public int ConvertIPAddressToNumber(string strIPAddress)
        {
            // Expects four dotted parts. Fewer throw IndexOutOfRangeException and extra parts are
            // ignored. int.Parse does not check the 0-255 range.
            string[] array = strIPAddress.Split('.');
            int number1 = int.Parse(array[0]);
            int number2 = int.Parse(array[1]);
            int number3 = int.Parse(array[2]);
            int number4 = int.Parse(array[3]);
            return ((number1) << 24) + ((number2) << 16) + ((number3) << 8) + number4;
        }

        /// <summary>
        /// Converts string type 32 bit number to IP address.
        /// </summary>
        /// <param name="intIPAddress">32 bit number.</param>
        /// <returns>This method returns a string type IP address.</returns>
        public string ConvertNumberToIPAddress(int intIPAddress)
        {
            byte[] array = BitConverter.GetBytes(intIPAddress);
            return string.Format("{0}.{1}.{2}.{3}", array[3], array[2], array[1], array[0]);
        }


        /// <summary>
        /// Converts byte type finger data to string type characters.
        /// </summary>
        /// <param name="fingerprint">Byte type finger data.</param>
        /// <returns>This method returns string type characters</returns>
        /// <remarks>It returns zero length string if input byte type finger data.</remarks>
        public string ConvertFingerprintToString(ref byte[] fingerprint)
        {
            // The output is 125 space-separated 8-digit hex words covering 498 bytes. There are
            // 124 full words for bytes 0-495, plus a last word built from bytes 496-497.
            StringBuilder fpString = new StringBuilder();
            for (int i = 0; i < 124; i++)
            {
                // Each word is printed as a little-endian int, so its bytes appear reversed: 01 02
                // 03 04 prints "04030201". PadLeft keeps every word 8 characters wide, which the
                // parser's fixed 8-character slices rely on. Input shorter than 498 bytes throws.
                fpString.Append(BitConverter.ToInt32(fingerprint, i * 4).ToString("X").PadLeft(8, '0'));
                fpString.Append(" ");
            }
            byte[] b = new byte[4];
            // Only two bytes remain, so the upper half of the word stays zero: bytes AB CD print
            // "0000CDAB".
            Array.Copy(fingerprint, 496, b, 0, 2);
            fpString.Append(BitConverter.ToInt32(b, 0).ToString("X").PadLeft(8, '0'));
            return fpString.ToString();
        }

        /// <summary>
        /// Converts string type characters to byte type finger data.
        /// </summary>
        /// <param name="fingerprint">String type characters.</param>
        /// <returns>This method returns byte type finger data.</returns>
        public byte[] ConvertStringFingerprintToBytes(string fingerprint)
        {
            // The result is always 498 bytes, the size ConvertFingerprintToString reads.
            byte[] fds = new byte[498];
            // Once spaces are removed, 1000 hex characters are needed. A shorter string makes
            // Substring throw ArgumentOutOfRangeException; anything beyond 1000 is ignored.
            fingerprint = fingerprint.Replace(" ", "");
            List<byte> data = new List<byte>();
            for (int i = 0; i < 125; i++)
                data.AddRange(BitConverter.GetBytes(Convert.ToInt32(fingerprint.Substring(i * 8, 8), 16)));
            // 125 words make 500 bytes. The last two are the zero padding added on output and are
            // dropped here.
            Array.Copy(data.ToArray(), 0, fds, 0, 498);

            return fds;
        }


        /// <summary>
        /// Sets P2P server IP address.
        /// </summary>
        /// <param name="ip">String IP address or host name of the P2P server.</param>
        /// <returns>This method always returns 0.</returns>
        public int SetP2pServerIpAddress(string ip)
        {
            // The return value carries no status; it is always 0.
            P2pUtils.SetP2pServerIpAddress(ip);
            return 0;
        }
    }
}
