/*
 * Packs and unpacks the fixed binary layouts used to exchange user records, log records and device
 * parameters with a device, and builds the UDP command packets sent to it. User data is written by
 * ConvertUserToBytes and read back by ConvertBytesToUser. Both go through small bit-field encoders
 * and decoders that share one layout for dates, times and flags, with years stored as an offset
 * from BeginYear. Every outgoing packet is built in the same order: the payload is filled from
 * offset 8, EncodeData sums it and derives a SimGen check code, and then the check code,
 * RemoteHead, the command and the raw sum are written into the header and trailer. Firmware upload
 * keeps the loaded image in static fields, so a first call without a device reply must come before
 * the chunk requests that follow. WAV parsing, marshalling helpers and copies to and from the Ext
 * record types complete the class.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Velnoro.Devices
{
    /// <summary>
    /// Has only static members and a private constructor, so it serves as a container of helpers
    /// and is never instantiated from outside.
    /// </summary>
    public class Zd2911Utils
    {
        #region Constants

        #region Response

        /// <summary>
        /// GetResponseCode compares against this value; any other 16-bit status counts as failure.
        /// </summary>
        internal const ushort ResponseSuccess = 0x00;

        #endregion

        #region User

        internal const ushort MaxUserCount = 0xFFFF;

        #endregion

        #region Device

        /// <summary>
        /// A length in UTF-16 characters: GetSysLongParamSize doubles it, so a title parameter
        /// occupies 64 bytes.
        /// </summary>
        internal const int DeviceTitleLen = 32;
        /// <summary>
        /// GetSysLongParamSize also uses this length for the serial number parameter, so both
        /// fields are 16 ASCII bytes.
        /// </summary>
        public const int DeviceModelLen = 16;
        public const int DeviceCompanyNameLen = 28;
        public const int DeviceSerialNumberLen = 16;
        internal const int DeviceFirmwareVersionLen = 16;

        #endregion

        #region Upload

        internal const int MaxUploadLogCount = 100;

        #region SLog,GLog,BLog,ALarm

        internal const int MaxSLogCount = 1000;
        internal const int MaxGLogCount = 100000;
        /// <summary>
        /// One general log record is 16 bytes: an 8-byte DIN followed by an 8-byte packed value
        /// decoded by the GLog readers. IsRtGLogCorrect sums exactly these 16 bytes.
        /// </summary>
        internal const int MaxGLogLength = 16;
        #endregion

        #region AllEnroll template,fingerpirnt

        #region User info with FP

        /// <summary>
        /// Size of the summary record read by GetAllUserExtWithoutEnroll: DIN at 0, enroll type at
        /// 8, privilege at 10, with byte 11 not read.
        /// </summary>
        internal const int MaxSimapleUserInfoLength = 12;
        internal const int MaxUserIDLength = 8;
        /// <summary>
        /// Counted in UTF-16 characters, so the name field in a user record is 24 bytes.
        /// </summary>
        internal const int MaxUserNameLength = 12;
        /// <summary>
        /// Counted in UTF-16 characters, so the comment field is 36 bytes, which matches the
        /// literal 36 used in ConvertUserToBytes.
        /// </summary>
        internal const int MaxUserExtInfoLength = 18;
        internal const int MaxUserAccessLength = 4;

        #endregion

        #region unprocessed Header
        internal const uint AllEnrollDataHeader = 1989071004;
        internal const uint OneEnrollDataHeader = 20111002;
        internal const uint UserNameDataHeader = 4143376102;
        /// <summary>
        /// Real-time log packets must start with this value (checked by IsRtGLogCorrect), and the
        /// reply replaces it with GLogResponsePrefix.
        /// </summary>
        public const uint GLogPrefix = 2012071004;
        internal const uint GLogResponsePrefix = 2014071004;
        #endregion

        #region processed Header
        /// <summary>
        /// Ten little-endian ushort entries, one per finger slot. Twenty bytes is also the size of
        /// the DIN plus info buffer built by ConvertUserInfoToBytes (8 + 12).
        /// </summary>
        internal const int MaxAllEnrollDataHeaderLength = 20;
        internal const int MaxEnrollDataHeaderLength = 4;

        internal const int MaxUserNameDataHeaderLength = 8;
        #endregion

        #region Export user length
        /// <summary>
        /// Size of the user record without templates: 8 DIN + 20 slot table + 8 password + 4 card +
        /// 24 name + 36 comment + 12 info + 4 Res = 116. SendEnrollToDevice copies exactly this
        /// prefix into each packet.
        /// </summary>
        internal const int MaxExportUserLength = 116;
        internal const int TinyUserLength = 96;
        #endregion

        /// <summary>
        /// Full user record: the 116-byte prefix plus ten 502-byte templates (116 + 5020 = 5136).
        /// ConvertBytesToUser reads templates only when a buffer has exactly this length.
        /// </summary>
        internal const int MaxUserEnrollLength = 5136;
        /// <summary>
        /// Six ushort bit-field words: inner info, access time zone, start date, start time/flags,
        /// end date, end time/department.
        /// </summary>
        internal const int UserInfoLength = 12;

        #endregion

        #region SoundPack

        /// <summary>
        /// Equals the marshalled size of ChunkHeaderEty: four one-byte id characters and a 4-byte
        /// length.
        /// </summary>
        internal const int ChunkHeaderLength = 8;
        /// <summary>
        /// Equals MAX_SOUND_SIZE (75 * 1024 = 76800). CheckWaveFormat tests against the other
        /// constant and reports this one divided by 1024, that is 75, in its message.
        /// </summary>
        internal const int MaxSoundSize = 75 * 1024;
        /// <summary>
        /// One management log record as read by GetSLogList; the layout is given in that method's
        /// summary.
        /// </summary>
        internal const int MaxSLogLength = 28;
        /// <summary>
        /// Years are stored as an offset from this value, so a year byte or bit field holding n
        /// stands for 2000 + n.
        /// </summary>
        internal const int BeginYear = 2000;
        internal const int EndYear = 2099;

        internal const int MAX_SOUND_SIZE = 76800;
        #endregion

        #endregion

        #region Access

        public const int MaxAttendTimeZoneCount = 3;
        public const int MaxHolidayCount = 30;
        public const int MaxValidAttendTimeCount = 24;

        #region Photo

        public const int MaxPhotoLength = 30696;
        #endregion

        #region Enroll Data

        /// <summary>
        /// 500 template bytes followed by a 2-byte little-endian checksum that CheckTemplate
        /// verifies.
        /// </summary>
        public const int MaxFingerprintLength = 502;
        public const int MaxFaceLength = 4168;
        public const int ImageFpDataLength = 64372;
        /// <summary>
        /// Finger slots map to bits 0-9 of EnrollType. The encoders also use bit 10 for a password
        /// and bit 11 for a card.
        /// </summary>
        public const int MaxFingerprintCount = 10;

        #endregion

        #region Enroll Param

        public const int GroupTimeCount = 30;

        public const int TimeZoneCount = 30;
        public const int TimeZoneWeekCount = 7;

        #endregion

        #region AccessSettings

#region Param Index
        /// <summary>
        /// Parameter indexes used as switch cases by GetSysLongParamSize, GetSysLongParamValue and
        /// GetSysLongParamBytes; an index missing from a switch gets size 0, an empty string or
        /// null.
        /// </summary>
        public const int DeviceTile = 60; //主界面三行标题
        public const int DeviceStandbyTitle = 61; //待机界面两行标题
        public const int DeviceModel = 62; // 产品型号

        public const int DeviceFirmwareVersion = 63; // 固件版本

        public const int DeviceMessage = 64; // 存储短消息
        public const int DeviceAlarmClock = 65;  // 设置闹钟

        public const int DevicePowerTimer = 66;  // 设置开关机时间

        public const int DeviceSerialNo = 67;    // 出厂序列号

        public const int DevicePassSegment = 68; // 通行时间段

        public const int DevicePassGroup = 69;   // 通行时间组

        public const int DevicePassZone = 70;    // 用户通行区域

        public const int DeviceMultOpenGroup = 71;    // 首卡开门

        public const int DeviceAccessControlSettings = 72;    // 门禁基本参数设置(公历，全开，解锁密码等)

        public const int DeviceAdminPassword = 73;    // 管理密码

        /// <summary>
        /// These lock indexes are not cases in GetSysLongParamSize, so that method returns 0 for
        /// them.
        /// </summary>
        public const uint DeviceParamLock1Status = 0x28;
        public const uint DeviceParamLock1Event = 0x29;
        public const uint DeviceParamLock2Status = 0x2A;
        public const uint DeviceParamLock2Event = 0x2B;

		/// <summary>
		/// The extended alarm tables are cases in the size switch (100 entries of 8 bytes, that is
		/// 800 bytes). The data-only GetSysLongParamValue overload has no case for them and handles
		/// them in its default branch, which decodes the same way.
		/// </summary>
		public const int DeviceAlarmClockExt1 = 0x30;
		public const int DeviceAlarmClockExt2 = 0x31;
#endregion

        // Alarm array total size
        public const int PassItemCount = 32;
        /// <summary>
        /// Each first-card group entry is 4 bytes, giving a 40-byte parameter.
        /// </summary>
        public const int MultOpenGroupItemCount = 10;
        public const int AccessControlSettingsSize = 32;    // 门禁基本参数设置(公历，全开，解锁密码等)
        /// <summary>
        /// Fixes the admin password parameter size and the password field of a user record; longer
        /// passwords are truncated to 8 ASCII bytes.
        /// </summary>
        public const int PasswordLength = 8;    //存储设置密码，开锁密码，胁迫密码

        /// <summary>
        /// The standard alarm table is 24 x 8 = 192 bytes, and each extended table is 100 x 8 = 800
        /// bytes.
        /// </summary>
        public const int BellGroupCount = 24;
        public const int BellGroupCountExt = 100;
        public const int BellLength = 8;
        /// <summary>
        /// The power timer table is 12 x 4 = 48 bytes.
        /// </summary>
        public const int PowerTimeCount = 12;
        public const int PowerTimeLength = 4;
        /// <summary>
        /// The message table is 10 x 84 = 840 bytes. SendMessageToDevice places it at offset 8 of
        /// an 852-byte packet (8 + 840 + 4).
        /// </summary>
        public const int MaxDeviceMessageLength = 84;
        public const int MaxDeviceMessageCount = 10;

#endregion

        #region CardDefine

		public const uint LockCmdOpen = 0x01;// 开
		public const uint LockCmdAuto = 0x02;// 受PowerTime控制
		public const uint LockCmdKeepOpen = 0x03;// 一直开
		public const uint LockCmdKeepClose = 0x04;// 一直关
		public const uint LockCmdCancelAlarm = 0x05;// 取消报警状态
		#endregion

        #region VerifyMethod

        public const ushort Resource_IMG_BOOT = 0x0109;
        public const ushort Resource_IMG_MENU = 0x010A;
        public const ushort Resource_IMG_SUB_MENU = 0x010B;
        public const ushort Resource_IMG_BG2 = 0x010C;
        public const ushort Resource_IMG_QRCODE = 0x010D;
        public const ushort Resource_SOUND = 0x010E;
        public const ushort Resource_LANGS = 0x010F;
        public const ushort Resource_FONT = 0x0110;

        #endregion

        #region DeviceStatus

        // Device Error Code
        public const int DeviceBusy = 1;
        public const int DeviceIdle = 0;

        #endregion

        #region UDP

        /// <summary>
        /// Written at bytes 4-5 of every outgoing UDP packet; GetHeadCode reads the same position.
        /// </summary>
        public const ushort RemoteHead = 0x02C9;

        // Remote Command Code
        public const ushort RemoteEnrollRequest = 0x0100;
        /// <summary>
        /// Command codes go into bytes 6-7 of a packet, and GetDataLength maps each code to its
        /// total packet length.
        /// </summary>
        public const ushort RemoteEnroll = 0x0101;
        public const ushort RemoteFirmware = 0x0102;
        public const ushort RemoteMessage = 0x0103;
        public const ushort RemotePower = 0x0104;
        public const ushort RemoteDateTime = 0x0105;
        public const ushort RemoteFirmwareRequest = 0x0106;
        /// <summary>
        /// Listed out of numeric order; it shares the 22-byte packet length with RemoteCmd.
        /// </summary>
        public const ushort RemoteVersion = 0x0112;// 获取版本
        public const ushort RemoteSettingsGet = 0x0107;
        public const ushort RemoteSettingsSet = 0x0108;
        /// <summary>
        /// SendGetSettingsCmd sizes and checksums its request with this code while writing
        /// RemoteSettingsGet into the command field.
        /// </summary>
        public const ushort RemoteCmd = 0x0FFF;

		public const uint NotifyPrefix = 1985021618;
		public const uint NotifyEnorllPrefix = 2015080710; // 终端注册

        #endregion

        #region GenB

        /// <summary>
        /// SimGen reduces its mixed value modulo (MAX_IN - MIN_OUT) = 90,000,000 and then adds
        /// MIN_OUT, so every check code lies between 10,000,000 and 99,999,999 and always has eight
        /// decimal digits.
        /// </summary>
        private const uint SIM_GENB_MAX_IN = 100000000;
        private const uint SIM_GENB_MIN_OUT = 10000000;

        #endregion

        #region Flash mark

        /// <summary>
        /// SendSettingsSetCmd refuses a ProductInfo unless its Mark and CheckSum fields equal these
        /// two values.
        /// </summary>
        private const uint PRODUCT_INFO_MARK = 1989071000;
        private const uint FLASH_CHECKSUM_SIGN = 538051329; 
        #endregion

        #endregion

        #region Firmware

        /// <summary>
        /// These fields are filled by the first ProcessFirmware call, the one with a null buffer.
        /// Later chunk calls read them again, so all callers share the image loaded most recently.
        /// </summary>
        private static byte[] resideBytes;
        private static byte[] swapBytes;
        /// <summary>
        /// The single-file counterpart of the fields above, used by the other ProcessFirmware
        /// overload in the same way.
        /// </summary>
        private static byte[] fw2906Bytes;
        #endregion
        public static readonly DateTime MinDateValue = new DateTime(2010, 1, 1, 0, 0, 0);
        /// <summary>
        /// The year matches EndYear, the last year that the stored offsets are meant to cover.
        /// </summary>
        public static readonly DateTime MaxDateValue = new DateTime(2099, 12, 31, 23, 59, 59);

        private Zd2911Utils()
        { }

        #region Character convert
        /// <summary>
        /// Reads a 16-bit value at startIndex in host byte order, which is little-endian on common
        /// platforms. Returns true only when it equals ResponseSuccess. BitConverter throws if
        /// fewer than two bytes remain.
        /// </summary>
        internal static bool GetResponseCode(byte[] data, int startIndex)
        {
            ushort code = BitConverter.ToUInt16(data, startIndex);
            if (ResponseSuccess != code)
            {
                return false;
            }

            return true;
        }

        /*byte<<8|byte*/

        internal static ushort GetUint16(int a, int b)
        {
            // The first argument is the low byte and the second the high byte, each cut to 8 bits.
            // For example, (0x0C, 0xF2) gives 0xF20C.
            return (ushort)((byte)a | (byte)b << 8);
        }
        
		/// <summary>
		/// Sums the first 500 bytes into a ushort, so the sum wraps modulo 65536, and compares it
		/// with the little-endian checksum in bytes 500-501. For example, 500 bytes of 0xFF sum to
		/// 127500, which wraps to 61964 (0xF20C), so bytes 0x0C, 0xF2 pass. An all-zero slot passes
		/// too, because a sum of 0 matches a stored 0. The array must hold at least 502 bytes.
		/// </summary>
		internal static bool CheckTemplate(byte[] data)
		{
            int i;
            ushort sum = 0;
            ushort check = 0;

            // The loop stops at i = 500, and that index is then reused as the position of the
            // checksum bytes.
            for (i = 0; i < MaxFingerprintLength - 2; i++)
            {
                // 取模板的指纹数据,不包含最后2个字节的校验和
                sum = (ushort)(sum + data[i]);
            }

			// 模板的最后2个字节为校验和;
			check = GetUint16(data[i], data[i + 1]);

            // A mismatch is printed to the console in addition to returning false.
            if (sum != check)
            {
                Console.WriteLine("指纹模板和校验错误：" + sum + "不等于" + check);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the byte size of a long parameter, or 0 for any index without a case. Examples:
        /// a title is 32 x 2 = 64, the message table 840, pass segments 32 x 4 = 128, pass groups
        /// 320, pass zones 224.
        /// </summary>
        internal static int GetSysLongParamSize(int paramIndex)
        {
            int size = 0;

            switch (paramIndex)
            {
                case DeviceTile:
                case DeviceStandbyTitle:
                    size = DeviceTitleLen * 2;
                    break;

                case DeviceModel:
                case DeviceSerialNo:
                    size = DeviceModelLen;
                    break;

                case DeviceFirmwareVersion:
                    size = DeviceFirmwareVersionLen;
                    break;

                case DeviceAdminPassword:
                    size = PasswordLength;
                    break;

                case DeviceMessage:
                    size = MaxDeviceMessageCount * MaxDeviceMessageLength;
                    break;

                case DevicePassSegment:
                    size = PassItemCount * 4;
                    break;

                case DevicePassGroup:
                    size = PassItemCount * 10;
                    break;

                case DevicePassZone:
                    size = PassItemCount * 7;
                    break;

                case DeviceMultOpenGroup:
                    size = MultOpenGroupItemCount * 4;
                    break;

                case DeviceAccessControlSettings:
                    size = AccessControlSettingsSize;
                    break;

                case DeviceAlarmClock:
                    size = BellGroupCount * BellLength;
                    break;

				case DeviceAlarmClockExt1:
				case DeviceAlarmClockExt2:
					size = BellGroupCountExt * BellLength;
					break;

                case DevicePowerTimer:
                    size = PowerTimeCount * PowerTimeLength;
                    break;
            }

            return size;
        }

        /// <summary>
        /// Decodes a device reply in which the parameter data starts at fixed offset 12 and spans
        /// size bytes. Titles are read as UTF-16, so size should be even. Text parameters lose
        /// trailing NULs and whitespace. Table parameters come back as untrimmed UTF-16 text, NULs
        /// included. An unknown index gives an empty string.
        /// </summary>
        internal static string GetSysLongParamValue(int paramIndex, byte[] data, int size)
        {
            string value = string.Empty;

            switch (paramIndex)
            {
                // 强制转换 需要清空返回的字符串内容
                case DeviceTile:
                case DeviceStandbyTitle:
                    // TrimEnd('\0') runs first because String.Trim does not remove NUL characters;
                    // without it, a padded title would keep its trailing NULs.
                    value = Encoding.Unicode.GetString(data, 12, size).TrimEnd('\0').Trim();
                    break;

                // 强制转换 需要清空返回的字符串内容
                case DeviceModel:
                case DeviceFirmwareVersion:
                case DeviceSerialNo:
                case DeviceAdminPassword:
                    value = Encoding.ASCII.GetString(data, 12, size).TrimEnd('\0').Trim();
                    break;

                case DeviceMessage:
                case DeviceAlarmClock:
                case DevicePowerTimer:
                case DevicePassSegment:
                case DevicePassGroup:
                case DevicePassZone:
                case DeviceMultOpenGroup:
                case DeviceAccessControlSettings:
				case DeviceAlarmClockExt1:
				case DeviceAlarmClockExt2:
					value = Encoding.Unicode.GetString(data, 12, size);
                    break;
            }

            return value;
        }

        /// <summary>
        /// Decodes a bare parameter payload from offset 0 across the whole array. Unlike the
        /// overload above, text values are only whitespace-trimmed, so trailing NUL padding stays
        /// in the string. Any index without a case falls to the default branch and is decoded as
        /// UTF-16.
        /// </summary>
        internal static string GetSysLongParamValue(int paramIndex, byte[] data)
        {
            string value = string.Empty;

            switch (paramIndex)
            {
                // 强制转换 需要清空返回的字符串内容
                case DeviceTile:
                case DeviceStandbyTitle:
                    value = Encoding.Unicode.GetString(data, 0, data.Length).Trim();
                    break;

                // 强制转换 需要清空返回的字符串内容
                case DeviceModel:
                case DeviceFirmwareVersion:
                case DeviceSerialNo:
                case DeviceAdminPassword:
                    value = Encoding.ASCII.GetString(data, 0, data.Length).Trim();
                    break;

                case DeviceMessage:
                case DeviceAlarmClock:
                case DevicePowerTimer:
                case DevicePassSegment:
                case DevicePassGroup:
                case DevicePassZone:
                case DeviceMultOpenGroup:
                case DeviceAccessControlSettings:
					value = Encoding.Unicode.GetString(data, 0, data.Length);
                    break;

                default:
                    value = Encoding.Unicode.GetString(data);
                    break;
            }

            return value;
        }

        /// <summary>
        /// Inverse encoding for GetSysLongParamValue: UTF-16 for titles and tables, ASCII for
        /// model, firmware, serial and password. The result has the encoded length of the string
        /// and is not padded to GetSysLongParamSize. An unknown index returns null.
        /// </summary>
        internal static byte[] GetSysLongParamBytes(int paramIndex, string title)
        {
            byte[] dataBuffer = null;

            switch (paramIndex)
            {
                case DeviceTile:
                case DeviceStandbyTitle:
                    dataBuffer = Encoding.Unicode.GetBytes(title);
                    break;

                case DeviceModel:
                case DeviceFirmwareVersion:
                case DeviceSerialNo:
                case DeviceAdminPassword:
                    dataBuffer = Encoding.ASCII.GetBytes(title);
                    break;

                case DeviceMessage:
                case DeviceAlarmClock:
                case DevicePowerTimer:
                case DevicePassSegment:
                case DevicePassGroup:
                case DevicePassZone:
                case DeviceMultOpenGroup:
                case DeviceAccessControlSettings:
					case DeviceAlarmClockExt1:
					case DeviceAlarmClockExt2:
					dataBuffer = Encoding.Unicode.GetBytes(title);
                    break;
            }

            return dataBuffer;
        }
        #endregion

        #region DateTime convert

        /*1.DateTime→Byte[6]
         *2.Byte[6]→DateTime
         * Y: 2000-2099 (byte)
         * M: 1-12 (byte)
         * D: 1-31 (byte)
         * H: 0-23 (byte)
         * M: 0-59 (byte)
         * S: 0-59 (byte)
        */

        internal static bool GetDateTime(byte[] data, int startIndex, ref DateTime dt)
        {
            bool rtn = false;
            try
            {
                // Reads six consecutive bytes as year offset, month, day, hour, minute and second;
                // a year byte of n becomes 2000 + n. An impossible value such as month 0 makes the
                // constructor throw. The catch turns that into false and leaves dt unchanged.
                dt = new DateTime(data[startIndex] + BeginYear,
                                        data[startIndex + 1],
                                        data[startIndex + 2],
                                        data[startIndex + 3],
                                        data[startIndex + 4],
                                        data[startIndex + 5]);
                rtn = true;
            }
            catch
            {
                rtn = false;
            }

            return rtn;
        }

        /// <summary>
        /// Inverse of GetDateTime. Years outside 2000-2255 do not fit in the year byte and wrap in
        /// the cast.
        /// </summary>
        internal static byte[] SetDateTime(DateTime dt)
        {
            byte[] dt6Bytes = new byte[6];
            dt6Bytes[0] = (byte)(dt.Year - BeginYear);
            dt6Bytes[1] = (byte)(dt.Month);
            dt6Bytes[2] = (byte)(dt.Day);
            dt6Bytes[3] = (byte)(dt.Hour);
            dt6Bytes[4] = (byte)(dt.Minute);
            dt6Bytes[5] = (byte)(dt.Second);

            return dt6Bytes;
        }

        #endregion

        #region Array

        /// <summary>
        /// Splits data into Length / dataLen slices of dataLen bytes each. Any trailing partial
        /// slice is dropped: 40 bytes with dataLen 16 give two slices and lose the last 8 bytes. A
        /// dataLen of 0 throws DivideByZeroException.
        /// </summary>
        internal static List<byte[]> GetArrayList(byte[] data, int dataLen)
        {
            List<byte[]> list = new List<byte[]>();

            int count = data.Length / dataLen;

            for (int i = 0; i < count; i++)
            {
                byte[] bLen = new byte[dataLen];
                Array.Copy(data, i * dataLen, bLen, 0, bLen.Length);
                list.Add(bLen);
            }

            return list;
        }
        #endregion

        #region bit operation

        /// <summary>
        /// Returns the masked bit value, not 0 or 1. For example, BitCheck(8, 3) is 8, so callers
        /// compare the result with 0.
        /// </summary>
        public static int BitCheck(int num, int index)
        {
            return num & (1 << index);
        }

        public static int SetBit(int num, int index)
        {
            return num | (1 << index);
        }
        #endregion

        #region Export user

        /// <summary>
        /// Copies the ChunkHeaderLength bytes that start at offset dataChunk; it throws if fewer
        /// than 8 bytes remain.
        /// </summary>
        public static byte[] CreateChunkHeader(byte[] buffer, int dataChunk)
        {
            byte[] header = new byte[ChunkHeaderLength];
            Array.Copy(buffer, dataChunk, header, 0, header.Length);

            return header;
        }

        /// <summary>
        /// Packs bit 0 = enable, bits 1-5 = role (0-31) and bits 6-15 = group (0-1023), written
        /// little-endian. For example, enable 1, role 2, group 3 give 1 | 4 | 192 = 0x00C5. Enable
        /// is not masked, so it must be 0 or 1.
        /// </summary>
        internal static byte[] SetUserInnerInfo(int enable, int role, int userGroup)
        {
            ushort rtn = (ushort)(enable
                    | ((role << 1) & 0x003E)
                    | ((userGroup << 6) & 0xFFC0));

            return BitConverter.GetBytes(rtn);
        }

        /// <summary>
        /// The low byte holds the access time zone and the high byte the attendance type. The time
        /// zone is not masked, so a value above 255 would spill into the type byte.
        /// </summary>
        internal static byte[] SetAccessTimeZone(int acTimeZone, int attType)
        {
            ushort rtn = (ushort)(acTimeZone
                    | ((attType << 8) & 0xFF00));

            return BitConverter.GetBytes(rtn);
        }

        /// <summary>
        /// Bits 0-6 hold the year offset (0-127), bits 7-10 the month and bits 11-15 the day. Only
        /// the year is unmasked. For example, year offset 20, month 5, day 9 give 20 | 640 | 18432
        /// = 19092 (0x4A94).
        /// </summary>
        internal static byte[] SetStartDate(int startYear, int startMonth, int startDay)
        {
            ushort rtn = (ushort)((startYear - BeginYear)
                    | ((startMonth << 7) & 0x0780)
                    | ((startDay << 11) & 0xF800));

            return BitConverter.GetBytes(rtn);
        }

        /// <summary>
        /// Bits 0-4 hold the hour, bits 5-10 the minute, bits 11-12 the access control (0-3), and
        /// bits 13, 14 and 15 hold the three flags. The hour is not masked and must stay below 32
        /// to keep clear of the minute bits.
        /// </summary>
        internal static byte[] SetAccessControl(int startHour,
                                        int startMinute,
                                        int accessControl,
                                        int validPeriod,
                                        int useUserGroupACTZ,
                                        int useUserGroupVM)
        {
            ushort rtn = (ushort)((startHour
                    | ((startMinute << 5) & 0x07E0)
                    | ((accessControl << 11) & 0x1800)
                    | ((validPeriod << 13) & 0x2000)
                    | ((useUserGroupACTZ << 14) & 0x4000)
                    | ((useUserGroupVM << 15) & 0x8000)));
            return BitConverter.GetBytes(rtn);
        }

        /// <summary>
        /// Uses the same bit layout as SetStartDate; GetEndYear, GetEndMonth and GetEndDay reverse
        /// it.
        /// </summary>
        internal static byte[] SetEndDate(int endYear, int endMonth, int endDay)
        {
            ushort rtn = (ushort)((endYear - BeginYear)
                    | ((endMonth << 7) & 0x0780)
                    | ((endDay << 11) & 0xF800));

            return BitConverter.GetBytes(rtn);
        }

        /// <summary>
        /// Bits 0-4 hold the hour, bits 5-10 the minute and bits 11-15 the department, so
        /// departments above 31 lose their higher bits.
        /// </summary>
        internal static byte[] SetEndTime(int endHour, int endMinute, int department)
        {
            ushort rtn = (ushort)(endHour
                    | ((endMinute << 5) & 0x07E0)
                    | ((department << 11) & 0xF800));

            return BitConverter.GetBytes(rtn);
        }
        #endregion

        #region get information from binary

        /// <summary>
        /// Only bit 0 is read, which mirrors the unmasked enable value written by SetUserInnerInfo.
        /// </summary>
        internal static bool GetEnable(ushort data)
        {
            ushort dataINT = (ushort)(data & 0x0001);
            return dataINT == 1;
        }

        internal static int GetRoleType(ushort data)
        {
            return (data & 0x003E) >> 1;
        }

        internal static int GetUserGroup(ushort data)
        {
            return (data & 0xFFC0) >> 6;
        }

        internal static int GetAccessTimeZone(ushort data)
        {
            return data & 0x00FF;
        }

        internal static int GetAttType(ushort data)
        {
            return (data & 0xFF00) >> 8;
        }

        /// <summary>
        /// Seven bits give an offset of 0-127, so decoded years range from 2000 to 2127.
        /// </summary>
        internal static int GetStartYear(ushort data)
        {
            return (data & 0x007F) + BeginYear;
        }

        internal static int GetStartMonth(ushort data)
        {
            return (data & 0x0780) >> 7;
        }

        internal static int GetStartDay(ushort data)
        {
            return (data & 0xF800) >> 11;
        }

        internal static int GetStartHour(ushort data)
        {
            return data & 0x001F;
        }

        internal static int GetStartMinute(ushort data)
        {
            return (data & 0x07E0) >> 5;
        }

        /// <summary>
        /// Two bits, so the access control value read back is 0-3.
        /// </summary>
        internal static int GetAccessControl(ushort data)
        {
            return (data & 0x1800) >> 11;
        }

        internal static int GetValidityPeriod(ushort data)
        {
            return (data & 0x2000) >> 13;
        }

        internal static int GetUseUserGroupACTZ(ushort data)
        {
            return (data & 0x4000) >> 14;
        }

        internal static int GetUseUserGroupVM(ushort data)
        {
            return (data & 0x8000) >> 15;
        }

        internal static int GetEndYear(ushort data)
        {
            return (data & 0x007F) + BeginYear;
        }

        internal static int GetEndMonth(ushort data)
        {
            return (data & 0x0780) >> 7;
        }

        internal static int GetEndDay(ushort data)
        {
            return (data & 0xF800) >> 11;
        }

        internal static int GetEndHour(ushort data)
        {
            return data & 0x001F;
        }

        internal static int GetEndMinute(ushort data)
        {
            return (data & 0x07E0) >> 5;
        }

        /// <summary>
        /// Uses the same mask as GetEndDay but is applied to the end time word, where bits 11-15
        /// hold the department rather than a day.
        /// </summary>
        internal static int GetDepartment(ushort data)
        {
            return (data & 0xF800) >> 11;
        }
        #endregion

        #region GLog

        /// <summary>
        /// The 64-bit log value packs bits 0-6 year offset, 7-10 month, 11-15 day, 16-19 action,
        /// 20-24 status, 25-31 job code, bit 32 antipassback, 33-46 device number, 47-51 hour,
        /// 52-57 minute and 58-63 second. SetGLogDate, SetGLogStatus and SetGLogTime build the same
        /// value as 2 + 2 + 4 little-endian bytes.
        /// </summary>
        internal static int GetGLogYear(ulong data)
        {
            return (int)(data & 0x007F) + BeginYear;
        }

        internal static int GetGLogMonth(ulong data)
        {
            return (int)((data >> 7) & 0x000F);
        }

        internal static int GetGLogDay(ulong data)
        {
            return (int)((data >> 11) & 0x001F);
        }

        internal static int GetGLogAction(ulong data)
        {
            return (int)((data >> 16) & 0x000F);
        }

        internal static int GetGLogStatus(ulong data)
        {
            return (int)((data >> 20) & 0x001F);
        }

        internal static int GetGLogJobCode(ulong data)
        {
            return (int)((data >> 25) & 0x007F);
        }

        internal static int GetGLogAntipassback(ulong data)
        {
            return (int)((data >> 32) & 0x0001);
        }

        /// <summary>
        /// Fourteen bits, so device numbers range from 0 to 16383.
        /// </summary>
        internal static int GetGLogDeviceID(ulong data)
        {
            return (int)((data >> 33) & 0x3FFF);
        }

        internal static int GetGLogHour(ulong data)
        {
            return (int)((data >> 47) & 0x001F);
        }

        internal static int GetGLogMinute(ulong data)
        {
            return (int)((data >> 52) & 0x003F);
        }

        internal static int GetGLogSencond(ulong data)
        {
            return (int)((data >> 58) & 0x003F);
        }
        #endregion

        #region Encode data

        /// <summary>
        /// Forms bits 0-15 of the log value, with the same layout as SetStartDate.
        /// </summary>
        internal static byte[] SetGLogDate(int year,
                                            int month,
                                            int day)
        {
            ushort glogDate = (ushort)((year - BeginYear)
                | ((month << 7) & 0x0780)
                | ((day << 11) & 0xF800));

            return BitConverter.GetBytes(glogDate);
        }

        /// <summary>
        /// Forms bits 16-31 of the log value. Action is not masked and must stay below 16; status
        /// takes 5 bits and the job code 7.
        /// </summary>
        internal static byte[] SetGLogStatus(int action,
                                            int status,
                                            int jobCode)
        {
            ushort glogStatus = (ushort)(action
                | ((status << 4) & 0x01F0)
                | ((jobCode << 9) & 0xFE00));

            return BitConverter.GetBytes(glogStatus);
        }

        /// <summary>
        /// Forms bits 32-63 of the log value. The device number is shifted by one and masked to 14
        /// bits, so it lands on bits 33-46 of the combined value, matching GetGLogDeviceID.
        /// </summary>
        internal static byte[] SetGLogTime(int antipassback,
                                            int dn,
                                            int hour,
                                            int minute,
                                            int second)
        {
            // second is cast to uint before the shift because 63 << 26 does not fit in a positive
            // int; the unsigned shift keeps the top six bits intact under the uint mask.
            uint glogTime = (uint)(antipassback
                | ((dn << 1) & 0x7FFE)  // dn
                | ((hour << 15) & 0xF8000)     // hour
                | ((minute << 20) & 0x3F00000)  // minute
                | (((uint)second << 26) & 0xFC000000));    // second

            return BitConverter.GetBytes(glogTime);
        }

        /// <summary>
        /// Builds the 5136-byte user record from the first enroll only. Offsets: 0 DIN, 8 slot
        /// table, 28 password, 36 card, 40 name, 64 comment, 100 info block, 112 Res, 116
        /// templates. ConvertBytesToUser reads the same offsets, so any change must be made in both
        /// methods.
        /// </summary>
        internal static byte[] ConvertUserToBytes(User user)
        {
            int srcIndex = 0;
            int enrollIndex = 0;

            // Ten 502-byte template slots. Slot i sits at i x 502 whether or not earlier slots are
            // enrolled, and unenrolled slots stay zero.
            byte[] writeBuff = new byte[Velnoro.Devices.Zd2911Utils.MaxFingerprintCount * Velnoro.Devices.Zd2911Utils.MaxFingerprintLength];

            byte[] allEnrollBuff = new byte[MaxUserEnrollLength];

            // set DIN
            byte[] din = BitConverter.GetBytes(user.DIN);
            Array.Copy(din, 0, allEnrollBuff, srcIndex, din.Length);
            srcIndex = srcIndex + din.Length;

            Enroll enroll = user.Enrolls[0];

            // set EnrollType, total Length + 2 
            byte[] enrollTotalBuff = new byte[MaxAllEnrollDataHeaderLength];
            // The slot table does not hold byte lengths. Each enrolled slot gets the 1-based
            // position of that finger among the enrolled ones. With bits 0 and 3 set, slot 0 holds
            // 1, slot 3 holds 2 and all other slots hold 0. The decoder only tests these entries
            // for non-zero.
            for (int i = 0; i < MaxFingerprintCount; i++)
            {

                if (0 != BitCheck((int)enroll.EnrollType, i))
                {
                    byte[] enrollLength = BitConverter.GetBytes((ushort)(enrollIndex + 1));
                    Array.Copy(enrollLength, 0, enrollTotalBuff, i * 2, enrollLength.Length);

                    // enroll.Fingerprint must hold at least (i + 1) x 502 bytes for each set
                    // finger bit i, because the template is read from the same slot position it is
                    // written to.
                    Array.Copy(enroll.Fingerprint, i * Zd2911Utils.MaxFingerprintLength, writeBuff, i * Zd2911Utils.MaxFingerprintLength, Zd2911Utils.MaxFingerprintLength);

                    enrollIndex++;
                }
            }

            Array.Copy(enrollTotalBuff, 0, allEnrollBuff, srcIndex, enrollTotalBuff.Length);
            srcIndex = srcIndex + enrollTotalBuff.Length;

            // set password
            byte[] pwdBuff = new byte[PasswordLength];
            // Bit 10 of EnrollType marks a password. It is ASCII-encoded and cut to 8 bytes;
            // shorter passwords are zero-padded.
            if (0 != BitCheck((int)enroll.EnrollType, 10))
            {
                byte[] password = Encoding.ASCII.GetBytes(enroll.Password);
                Array.Copy(password, 0, pwdBuff, 0, Math.Min(password.Length, pwdBuff.Length));
            }

            Array.Copy(pwdBuff, 0, allEnrollBuff, srcIndex, pwdBuff.Length);
            srcIndex = srcIndex + pwdBuff.Length;

            byte[] cdBuff = new byte[4];

            // if card in reserved
            if (0 != BitCheck((int)enroll.EnrollType, 11) && !string.IsNullOrEmpty(enroll.CardID))
            {
                // Bit 11 marks a card. CardID must be a decimal number that fits in a uint, or
                // Convert.ToUInt32 throws. Without the bit or an ID, the 4 bytes stay zero.
                cdBuff = BitConverter.GetBytes(Convert.ToUInt32(enroll.CardID));
            }

            Array.Copy(cdBuff, 0, allEnrollBuff, srcIndex, cdBuff.Length);
            srcIndex = srcIndex + cdBuff.Length;

            // set username
            byte[] nmBuff = new byte[MaxUserNameLength * 2];
            // The name is stored as UTF-16 in 24 bytes. Anything past 12 code units is cut off,
            // and shorter names are zero-padded.
            if (!string.IsNullOrEmpty(user.UserName))
            {
                byte[] userName = Encoding.Unicode.GetBytes(user.UserName);
                Array.Copy(userName, 0, nmBuff, 0, Math.Min(userName.Length, nmBuff.Length));
            }

            Array.Copy(nmBuff, 0, allEnrollBuff, srcIndex, nmBuff.Length);
            srcIndex = srcIndex + nmBuff.Length;

            // set comment
            byte[] cmtBuff = new byte[36];
            // The comment is stored as UTF-16 in 36 bytes, which is 18 code units, and
            // zero-padded.
            if (!string.IsNullOrEmpty(user.Comment))
            {
                byte[] comment = Encoding.Unicode.GetBytes(user.Comment);
                Array.Copy(comment, 0, cmtBuff, 0, Math.Min(comment.Length, cmtBuff.Length));
            }

            Array.Copy(cmtBuff, 0, allEnrollBuff, srcIndex, cmtBuff.Length);
            srcIndex = srcIndex + cmtBuff.Length;

            // Info block layout: 0 inner info, 2 time zone/attendance type, 4 start date, 6 start
            // time with flags, 8 end date, 10 end time with department.
            byte[] userInfoBuff = new byte[UserInfoLength];
            byte[] innerInfo = SetUserInnerInfo(
                    (user.Enable ? 1 : 0),
                    user.Privilege,
                    user.UserGroup);

            Array.Copy(innerInfo, 0, userInfoBuff, 0, innerInfo.Length);

            byte[] aczTimeZone = SetAccessTimeZone(
                    user.AccessTimeZone,
                    user.AttType);
            Array.Copy(aczTimeZone, 0, userInfoBuff, 2, aczTimeZone.Length);

            // set validdate
            byte[] startDate = SetStartDate(user.ValidDate.Year,
                                            user.ValidDate.Month,
                                            user.ValidDate.Day);
            Array.Copy(startDate, 0, userInfoBuff, 4, startDate.Length);

            // Only the hour and minute of ValidDate are stored, so its seconds are lost; the
            // decoder rebuilds the date with second 0.
            byte[] accessControl = SetAccessControl(user.ValidDate.Hour,
                                                    user.ValidDate.Minute,
                                                    user.AccessControl,
                                                    user.ValidityPeriod ? 1 : 0,
                                                    user.UseUserGroupACTZ ? 1 : 0,
                                                    user.UseUserGroupVM ? 1 : 0);
            Array.Copy(accessControl, 0, userInfoBuff, 6, accessControl.Length);

            // set invaliddate
            byte[] endDate = SetEndDate(user.InvalidDate.Year,
                                        user.InvalidDate.Month,
                                        user.InvalidDate.Day);
            Array.Copy(endDate, 0, userInfoBuff, 8, endDate.Length);

            byte[] endAndDept = SetEndTime(user.InvalidDate.Hour,
                                            user.InvalidDate.Minute,
                                            user.Department);
            Array.Copy(endAndDept, 0, userInfoBuff, 10, endAndDept.Length);

            Array.Copy(userInfoBuff, 0, allEnrollBuff, srcIndex, userInfoBuff.Length);
            srcIndex = srcIndex + userInfoBuff.Length;

            // srcIndex moves forward a fixed 4 bytes, the width that ConvertBytesToUser reads back
            // with ToUInt32.
            byte[] resBuff = BitConverter.GetBytes(user.Res);
            Array.Copy(resBuff, 0, allEnrollBuff, srcIndex, resBuff.Length);
            srcIndex = srcIndex + 4;

            // 设置指纹 5020
            Array.Copy(writeBuff, 0, allEnrollBuff, srcIndex, writeBuff.Length);

            // Template slots follow the Res field at offset 116, completing the 5136 bytes.
            return allEnrollBuff;
        }

        /// <summary>
        /// Builds a 20-byte buffer: the DIN at 0 and the 12-byte info block at 8, encoded exactly
        /// as in ConvertUserToBytes. It has no name, enroll or template data.
        /// </summary>
        internal static byte[] ConvertUserInfoToBytes(User user)
        {
            int srcIndex = 0;

            // set DIN
            byte[] din = BitConverter.GetBytes(user.DIN);

            byte[] tinyUserBuff = new byte[MaxAllEnrollDataHeaderLength];
            Array.Copy(din, 0, tinyUserBuff, srcIndex, din.Length);
            srcIndex = srcIndex + din.Length;

            byte[] userInfoBuff = new byte[UserInfoLength];
            byte[] innerInfo = SetUserInnerInfo(
                    user.Enable ? 1 : 0,
                    user.Privilege,
                    user.UserGroup);

            Array.Copy(innerInfo, 0, userInfoBuff, 0, innerInfo.Length);

            byte[] aczTimeZone = SetAccessTimeZone(
                    user.AccessTimeZone,
                    user.AttType);
            Array.Copy(aczTimeZone, 0, userInfoBuff, 2, aczTimeZone.Length);

            // set validdate
            byte[] startDate = SetStartDate(user.ValidDate.Year,
                                            user.ValidDate.Month,
                                            user.ValidDate.Day);
            Array.Copy(startDate, 0, userInfoBuff, 4, startDate.Length);

            byte[] accessControl = SetAccessControl(user.ValidDate.Hour,
                                                    user.ValidDate.Minute,
                                                    user.AccessControl,
                                                    user.ValidityPeriod ? 1 : 0,
                                                    user.UseUserGroupACTZ ? 1 : 0,
                                                    user.UseUserGroupVM ? 1 : 0);
            Array.Copy(accessControl, 0, userInfoBuff, 6, accessControl.Length);

            // set invaliddate
            byte[] endDate = SetEndDate(user.InvalidDate.Year,
                                        user.InvalidDate.Month,
                                        user.InvalidDate.Day);
            Array.Copy(endDate, 0, userInfoBuff, 8, endDate.Length);

            byte[] endAndDept = SetEndTime(user.InvalidDate.Hour,
                                           user.InvalidDate.Minute,
                                           user.Department);
            Array.Copy(endAndDept, 0, userInfoBuff, 10, endAndDept.Length);

            Array.Copy(userInfoBuff, 0, tinyUserBuff, srcIndex, userInfoBuff.Length);
            return tinyUserBuff;
        }
        #endregion

        /// <summary>
        /// Returns null when ConvertBytesToUser reports a template checksum failure. An exception
        /// from an invalid packed date is not caught and passes to the caller.
        /// </summary>
        public static User GetUserFromBuffer(byte[] buffer)
        {
            User user = new User();
            if (!ConvertBytesToUser(buffer, ref user))
                user = null;

            return user;
        }

        /// <summary>
        /// Decodes the 5136-byte layout written by ConvertUserToBytes, or its 116-byte prefix
        /// without templates. The buffer must hold at least 116 bytes. Fields are written into user
        /// as they are read, so on a false return it is left partly filled.
        /// </summary>
        internal static bool ConvertBytesToUser(byte[] userBytes, ref User user)
        {
            int sum = 0;
            for (int i = 0; i < 8; i++)
            {
                sum += userBytes[i];
            }
            // Bytes 8-39 (slot table, password and card) are left out of the sum. A record whose
            // other bytes are all zero is therefore treated as a card-only entry.
            for (int i = 40; i < userBytes.Length; i++)
            {
                sum += userBytes[i];
            }
            if (sum == 0)
            {
                // The card-only path replaces the caller's object with a fresh User that holds
                // just one Enroll whose CardID comes from offset 36; DIN and EnrollType keep their
                // defaults.
                user = new User();
                Enroll enroll = new Enroll();
                enroll.CardID = BitConverter.ToUInt32(userBytes, 36).ToString();
                user.Enrolls = new List<Enroll>();
                user.Enrolls.Add(enroll);
                return true;
            }

            {
                #region Unprocessed data

                int dataChunk = 0;
                int enrollType = 0;

                user.DIN = BitConverter.ToUInt64(userBytes, 0);
                dataChunk = dataChunk + 8;

                byte[] eBuffer = new byte[MaxAllEnrollDataHeaderLength];
                Array.Copy(userBytes, dataChunk, eBuffer, 0, eBuffer.Length);
                ushort[] enrollLens = new ushort[MaxFingerprintCount];
                // EnrollType is rebuilt from the slot table: any non-zero entry sets finger bit i,
                // whatever its value.
                for (int i = 0; i < MaxFingerprintCount; i++)
                {
                    ushort enrollLen = BitConverter.ToUInt16(eBuffer, i * 2);
                    enrollLens[i] = enrollLen;
                    if (0 != enrollLen)
                    {
                        enrollType = SetBit(enrollType, i);
                    }
                }
                dataChunk += eBuffer.Length;

                Enroll enroll = new Enroll();
                enroll.DIN = user.DIN;
                // A password counts as present when its first byte is non-zero. NUL padding is
                // removed and bit 10 is set.
                if (0 != userBytes[dataChunk])
                {
                    enroll.Password = Encoding.ASCII.GetString(userBytes,
                                                                dataChunk,
                                                                PasswordLength).Replace("\0", "");
                    enrollType = SetBit(enrollType, 10);
                }
                dataChunk += PasswordLength;

                // Card
                uint cardId = BitConverter.ToUInt32(userBytes, dataChunk);
                // A card value of 0 means no card, so bit 11 stays clear and CardID is not
                // assigned.
                if (0 != cardId)
                {
                    enroll.CardID = cardId.ToString();
                    enrollType = SetBit(enrollType, 11);
                }

                enroll.EnrollType = (EnrollType)enrollType;
                dataChunk += sizeof(uint);

                // Username
                if (0 != BitConverter.ToUInt16(userBytes, dataChunk))
                {
                    // The name is read only when its first UTF-16 unit is non-zero, and NUL
                    // padding is stripped. Otherwise UserName keeps whatever value it had.
                    user.UserName = Encoding.Unicode.GetString(userBytes,
                                                                dataChunk,
                                                                MaxUserNameLength * 2).Replace("\0", "");
                }
                dataChunk += MaxUserNameLength * 2;

                // Comment
                if (0 != BitConverter.ToUInt16(userBytes, dataChunk))
                {
                    user.Comment = Encoding.Unicode.GetString(userBytes,
                                                                dataChunk,
                                                                MaxUserExtInfoLength * 2).Replace("\0", "");
                }
                dataChunk += MaxUserExtInfoLength * 2;

                // The 12-byte block is decoded with the Get* bit readers, each the inverse of one
                // Set* encoder above.
                byte[] uInfo = new byte[UserInfoLength];
                Array.Copy(userBytes, dataChunk, uInfo, 0, uInfo.Length);

                ushort uInnerInfo = BitConverter.ToUInt16(uInfo, 0);
                user.Enable = GetEnable(uInnerInfo);
                user.Privilege = GetRoleType(uInnerInfo);
                user.UserGroup = GetUserGroup(uInnerInfo);

                ushort uACTZ = BitConverter.ToUInt16(uInfo, 2);
                user.AccessTimeZone = GetAccessTimeZone(uACTZ);
                user.AttType = GetAttType(uACTZ);

                ushort startDate = BitConverter.ToUInt16(uInfo, 4);
                int startYear = GetStartYear(startDate);
                int startMonth = GetStartMonth(startDate);
                int startDay = GetStartDay(startDate);

                ushort startTime = BitConverter.ToUInt16(uInfo, 6);
                int startHour = GetStartHour(startTime);
                int startMinute = GetStartMinute(startTime);

                // An all-zero or corrupt date word yields month 0 or day 0, which the DateTime
                // constructor rejects with an exception that is not caught here.
                user.ValidDate = new DateTime(startYear,
                                            startMonth,
                                            startDay,
                                            startHour,
                                            startMinute,
                                            0);

                user.AccessControl = GetAccessControl(startTime);
                user.ValidityPeriod = 1 == GetValidityPeriod(startTime);
                user.UseUserGroupACTZ = 1 == GetUseUserGroupACTZ(startTime);
                user.UseUserGroupVM = 1 == GetUseUserGroupVM(startTime);

                ushort endDate = BitConverter.ToUInt16(uInfo, 8);
                int endYear = GetEndYear(endDate);
                int endMonth = GetEndMonth(endDate);
                int endDay = GetEndDay(endDate);

                ushort endTime = BitConverter.ToUInt16(uInfo, 10);
                int endHour = GetEndHour(endTime);
                int endMinute = GetEndMinute(endTime);

                user.InvalidDate = new DateTime(endYear,
                                            endMonth,
                                            endDay,
                                            endHour,
                                            endMinute,
                                            0);

                user.Department = GetDepartment(endTime);

                dataChunk += uInfo.Length;

                byte[] rbuffer = new byte[sizeof(uint)];
                Array.Copy(userBytes, dataChunk, rbuffer, 0, rbuffer.Length);
                user.Res = BitConverter.ToUInt32(rbuffer, 0);
                dataChunk += rbuffer.Length;

                #region Fingerprint

                // Templates are read only from a full 5136-byte buffer, so a 116-byte record gives
                // a user without Fingerprint data.
                if (userBytes.Length == MaxUserEnrollLength)
                {
                    byte[] templatesBuffer = new byte[MaxFingerprintCount * MaxFingerprintLength];

                    Array.Copy(userBytes, dataChunk, templatesBuffer, 0, templatesBuffer.Length);

                    List<byte[]> fLists = GetArrayList(templatesBuffer, MaxFingerprintLength);
                    foreach (byte[] tem in fLists)
                    {
                        // Every slot must pass CheckTemplate, including empty all-zero ones, which
                        // pass because their sum is 0. One bad slot makes the whole conversion
                        // return false.
                        if (!CheckTemplate(tem))
                        {
                            return false;
                        }
                    }


                    enroll.Fingerprint = templatesBuffer;
                }
                #endregion

                #endregion

                // Enrolls is replaced by a list holding only the enroll decoded here.
                user.Enrolls = new List<Enroll>();
                user.Enrolls.Add(enroll);
            }

            return true;
        }

        /// <summary>
        /// Accepts only a 12-byte info block and returns false for any other length. It decodes the
        /// same fields as ConvertBytesToUser and, like it, lets an invalid packed date throw.
        /// </summary>
        internal static bool ConvertBytesToUserInfo(byte[] userBytes, ref User user)
        {
            if (userBytes.Length != UserInfoLength) return false;

            byte[] uInfo = userBytes;
            ushort uInnerInfo = BitConverter.ToUInt16(uInfo, 0);
            user.Enable = GetEnable(uInnerInfo);
            user.Privilege = GetRoleType(uInnerInfo);
            user.UserGroup = GetUserGroup(uInnerInfo);

            ushort uACTZ = BitConverter.ToUInt16(uInfo, 2);
            user.AccessTimeZone = GetAccessTimeZone(uACTZ);
            user.AttType = GetAttType(uACTZ);

            ushort startDate = BitConverter.ToUInt16(uInfo, 4);
            int startYear = GetStartYear(startDate);
            int startMonth = GetStartMonth(startDate);
            int startDay = GetStartDay(startDate);

            ushort startTime = BitConverter.ToUInt16(uInfo, 6);
            int startHour = GetStartHour(startTime);
            int startMinute = GetStartMinute(startTime);

            user.ValidDate = new DateTime(startYear,
                                            startMonth,
                                            startDay,
                                            startHour,
                                            startMinute,
                                            0);

            user.AccessControl = GetAccessControl(startTime);
            user.ValidityPeriod = 1 == GetValidityPeriod(startTime);
            user.UseUserGroupACTZ = 1 == GetUseUserGroupACTZ(startTime);
            user.UseUserGroupVM = 1 == GetUseUserGroupVM(startTime);

            ushort endDate = BitConverter.ToUInt16(uInfo, 8);
            int endYear = GetEndYear(endDate);
            int endMonth = GetEndMonth(endDate);
            int endDay = GetEndDay(endDate);

            ushort endTime = BitConverter.ToUInt16(uInfo, 10);
            int endHour = GetEndHour(endTime);
            int endMinute = GetEndMinute(endTime);

            user.InvalidDate = new DateTime(endYear,
                                        endMonth,
                                        endDay,
                                        endHour,
                                        endMinute,
                                        0);

            user.Department = GetDepartment(endTime);

            return true;
        }
        #region UDPProtocol

        /// <summary>
        /// Checks a received packet: the check code in bytes 0-3 must equal SimGen of the byte sum
        /// of the payload, keyed by key. The payload runs from offset 8 for GetDataLength(cmd) - 12
        /// bytes. For RemoteVersion (22 bytes) that is bytes 8-17. An unknown command gives length
        /// 0, which sums nothing.
        /// </summary>
        public static bool CheckData(byte[] data, ushort cmd, uint key)
        {
            uint checkcode = BitConverter.ToUInt32(data, 0);
            int headerLength = GetDataLength(cmd);
            uint sum = 0;

            for (int i = 0; i < headerLength - 12; ++i)
            {
                sum += data[8 + i];
            }

            uint rtn = SimGen(sum, key);
            return rtn == checkcode;
        }

        /// <summary>
        /// Sums the payload the same way as CheckData and returns SimGen of that sum, with the raw
        /// sum passed out. Callers must fill the payload first. The header bytes 0-7 and the last
        /// four bytes are outside the summed range, so writing them afterwards keeps the codes
        /// valid.
        /// </summary>
        internal static uint EncodeData(byte[] data, ushort cmd, uint key, out uint sum)
        {
            int headerLength = GetDataLength(cmd);
            sum = 0;

            for (int i = 0; i < headerLength - 12; ++i)
            {
                sum = sum + data[8 + i];
            }

            return SimGen(sum, key);
        }

        /// <summary>
        /// Sends one message as an 852-byte RemoteMessage packet. Only the first 84-byte entry of
        /// the 840-byte table is filled: enable byte, five zero bytes, start and end as year
        /// offset/month/day/hour/minute at 6 and 11, 8 reserved zero bytes at 16, and text from 24.
        /// The other nine entries stay zero.
        /// </summary>
        public static void SendMessageToDevice(string message,
                                                DateTime start,
                                                DateTime end,
                                                UdpClient udp,
                                                IPEndPoint remoteIpe,
                                                uint key)
        {
            int headerLength = GetDataLength(Zd2911Utils.RemoteMessage);
            byte[] buffer = new byte[headerLength];
            byte[] data = new byte[MaxDeviceMessageCount * MaxDeviceMessageLength];

            int index = 0;
            int deviceMsgLength = MaxDeviceMessageLength;

            // Convert.ToByte(true) is 1, which marks the entry as enabled.
            data[index * deviceMsgLength] = Convert.ToByte(true);
            data[index * deviceMsgLength + 1] = 0;
            data[index * deviceMsgLength + 2] = 0;
            data[index * deviceMsgLength + 3] = 0;
            data[index * deviceMsgLength + 4] = 0;
            data[index * deviceMsgLength + 5] = 0;

            // BeginDateTime
            data[index * deviceMsgLength + 6] = (byte)(start.Year - Zd2911Utils.BeginYear);
            data[index * deviceMsgLength + 7] = (byte)start.Month;
            data[index * deviceMsgLength + 8] = (byte)start.Day;
            data[index * deviceMsgLength + 9] = (byte)start.Hour;
            data[index * deviceMsgLength + 10] = (byte)start.Minute;

            // EndDateTime
            data[index * deviceMsgLength + 11] = (byte)(end.Year - Zd2911Utils.BeginYear);
            data[index * deviceMsgLength + 12] = (byte)end.Month;
            data[index * deviceMsgLength + 13] = (byte)end.Day;
            data[index * deviceMsgLength + 14] = (byte)end.Hour;
            data[index * deviceMsgLength + 15] = (byte)end.Minute;

            byte[] reserve = BitConverter.GetBytes((ulong)0);
            Array.Copy(reserve, 0, data, index * deviceMsgLength + 16, reserve.Length);

            string messageSend = message;

            // Thirty characters encode to 60 UTF-16 bytes, which exactly fill the entry from
            // offset 24 to 84. Trim runs after the cut, so the stored text may be shorter.
            if (messageSend.Length > 30)
                messageSend = messageSend.Substring(0, 30);

            byte[] bytes = Encoding.Unicode.GetBytes(messageSend.Trim());
            Array.Copy(bytes, 0, data, index * deviceMsgLength + reserve.Length + 16, bytes.Length);

            // Places the 840-byte table at offset 8, leaving the last 4 bytes of the 852-byte
            // packet for the sum.
            Array.Copy(data, 0, buffer, 8, 840);

            uint sum = 0;
            // The check code and raw sum are computed before the header and trailer are written,
            // because EncodeData sums only the payload bytes.
            uint cmdCode = EncodeData(buffer, RemoteMessage, key, out sum);
            Array.Copy(BitConverter.GetBytes(cmdCode), 0, buffer, 0, 4);

            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteHead), 0, buffer, 4, 2);
            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteMessage), 0, buffer, 6, 2);
            Array.Copy(BitConverter.GetBytes(sum), 0, buffer, headerLength - 4, 4);

            udp.Send(buffer, buffer.Length, remoteIpe);
        }

        /// <summary>
        /// Sends one 628-byte RemoteEnroll packet per enrolled finger. Each packet carries the
        /// 116-byte user prefix at 8 and that finger's template at 124, followed by the total
        /// finger count at 622 and a zero-based index at 623. A user with no finger bits set sends
        /// nothing.
        /// </summary>
        public static void SendEnrollToDevice(User user, UdpClient udp, IPEndPoint remoteIpe, uint key)
        {
            byte[] eBuffer = ConvertUserToBytes(user);
            int headerLength = GetDataLength(RemoteEnroll);
            byte[] buffer = new byte[headerLength];

            Enroll enroll = user.Enrolls[0];
            byte totalCount = 0;
            byte index = 0;

            for (int i = 0; i < MaxFingerprintCount; i++)
            {
                // The count is taken first so that every packet states the same total; the device
                // can tell from index and total when the last finger has arrived.
                if (0 != BitCheck((int)enroll.EnrollType, i)) totalCount++;
            }

            // 628
            Array.Copy(eBuffer, 0, buffer, 8, MaxExportUserLength); // Base header

            for (int i = 0; i < MaxFingerprintCount; i++)
            {
                if (0 != BitCheck((int)enroll.EnrollType, i))
                {
                    // The same buffer is reused for every finger, so each copy overwrites the
                    // previous template at the same offset.
                    Array.Copy(eBuffer, MaxExportUserLength + i * MaxFingerprintLength, buffer, 8 + MaxExportUserLength, MaxFingerprintLength); // One Fingerpirnt

                    buffer[headerLength - 6] = totalCount;
                    buffer[headerLength - 5] = index;
                    index++;

                    uint sum = 0;
                    uint cmdCode = EncodeData(buffer, RemoteEnroll, key, out sum);
                    Array.Copy(BitConverter.GetBytes(cmdCode), 0, buffer, 0, 4);

                    Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteHead), 0, buffer, 4, 2);
                    Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteEnroll), 0, buffer, 6, 2);
                    Array.Copy(BitConverter.GetBytes(sum), 0, buffer, headerLength - 4, 4);

                    udp.Send(buffer, buffer.Length, remoteIpe);
                    // The 420 ms pause blocks the caller between packets; three fingers take about
                    // 1.26 seconds.
                    System.Threading.Thread.Sleep(420);
                }
            }
        }

        /// <summary>
        /// Builds a 22-byte version request. When a buffer of at least 18 bytes is given, its first
        /// 10 bytes fill the 10-byte payload at 8-17; otherwise the payload stays zero.
        /// </summary>
        public static void SendGetVersionCmd(byte[] buffer, UdpClient udp, IPEndPoint remoteIpe, uint key)
        {
            int headerLength = GetDataLength(Zd2911Utils.RemoteVersion);
            byte[] data = new byte[headerLength];

            if (buffer != null && buffer.Length >= 18)
                Array.Copy(buffer, 0, data, 8, 10);

            uint sum = 0;
            uint cmdCode = EncodeData(data, RemoteVersion, key, out sum);
            Array.Copy(BitConverter.GetBytes(cmdCode), 0, data, 0, 4);

            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteHead), 0, data, 4, 2);
            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteVersion), 0, data, 6, 2);
            Array.Copy(BitConverter.GetBytes(sum), 0, data, headerLength - 4, 4);

            udp.Send(data, data.Length, remoteIpe);
        }

        /// <summary>
        /// The request is sized and checksummed as a 22-byte RemoteCmd packet but carries
        /// RemoteSettingsGet in its command field. GetDeviceSettings checks the reply against the
        /// 180-byte RemoteSettingsGet length.
        /// </summary>
        public static void SendGetSettingsCmd(byte[] buffer, UdpClient udp, IPEndPoint remoteIpe, uint key)
        {
            int headerLength = GetDataLength(Zd2911Utils.RemoteCmd);
            byte[] data = new byte[headerLength];

            if (buffer != null && buffer.Length >= 18)
                Array.Copy(buffer, 0, data, 8, 10);

            uint sum = 0;
            uint cmdCode = EncodeData(data, RemoteCmd, key, out sum);
            Array.Copy(BitConverter.GetBytes(cmdCode), 0, data, 0, 4);

            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteHead), 0, data, 4, 2);
            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteSettingsGet), 0, data, 6, 2);
            Array.Copy(BitConverter.GetBytes(sum), 0, data, headerLength - 4, 4);

            udp.Send(data, data.Length, remoteIpe);
        }

        /// <summary>
        /// Builds a 17-byte packet: the command byte at 8 and the four bytes of key at 9-12, which
        /// make up the whole 5-byte summed payload, then the sum at 13.
        /// </summary>
        public static void SendPowerCmd(byte cmd, UdpClient udp, IPEndPoint remoteIpe, uint key)
        {
            int headerLength = GetDataLength(Zd2911Utils.RemotePower);
            byte[] buffer = new byte[headerLength];
            buffer[8] = cmd;

            byte[] reserved = BitConverter.GetBytes(key);
            Array.Copy(reserved, 0, buffer, 9, reserved.Length);

            uint sum = 0;
            uint cmdCode = EncodeData(buffer, RemotePower, key, out sum);
            Array.Copy(BitConverter.GetBytes(cmdCode), 0, buffer, 0, 4);

            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteHead), 0, buffer, 4, 2);
            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemotePower), 0, buffer, 6, 2);
            Array.Copy(BitConverter.GetBytes(sum), 0, buffer, headerLength - 4, 4);

            udp.Send(buffer, buffer.Length, remoteIpe);
        }

        public static void SendSettingsSetCmd(ProductInfo product, UdpClient udp, IPEndPoint remoteIpe, uint key)
        {
            // Rejects a ProductInfo whose marker fields do not match, before anything is sent.
            if (product.CheckSum != Zd2911Utils.FLASH_CHECKSUM_SIGN || product.Mark != Zd2911Utils.PRODUCT_INFO_MARK)
                throw new Exception("Product Data invalid.");

            int headerLength = GetDataLength(Zd2911Utils.RemoteSettingsSet);
            byte[] buffer = new byte[headerLength];
            // The marshalled struct is placed at offset 8. The checksum covers 168 bytes (180 -
            // 12), the span GetDeviceSettings reads back.
            byte[] sBuffer = StructToBytes(product);
            Array.Copy(sBuffer, 0, buffer, 8, sBuffer.Length);

            uint sum = 0;
            uint cmdCode = EncodeData(buffer, RemoteSettingsSet, key, out sum);
            Array.Copy(BitConverter.GetBytes(cmdCode), 0, buffer, 0, 4);

            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteHead), 0, buffer, 4, 2);
            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteSettingsSet), 0, buffer, 6, 2);
            Array.Copy(BitConverter.GetBytes(sum), 0, buffer, headerLength - 4, 4);

            udp.Send(buffer, buffer.Length, remoteIpe);
        }

        /*DateTime setting*/

        public static void SendDateTimeCmd(DateTime dateTime, UdpClient udp, IPEndPoint remoteIpe, uint key)
        {
            // Builds an 18-byte packet whose six date bytes at 8-13 use the same encoding as
            // SetDateTime, with the sum at 14.
            int headerLength = GetDataLength(Zd2911Utils.RemoteDateTime);
            byte[] buffer = new byte[headerLength];

            byte[] dBuffer = new byte[6];
            dBuffer[0] = (byte)(dateTime.Year - Zd2911Utils.BeginYear);
            dBuffer[1] = (byte)(dateTime.Month);
            dBuffer[2] = (byte)(dateTime.Day);
            dBuffer[3] = (byte)(dateTime.Hour);
            dBuffer[4] = (byte)(dateTime.Minute);
            dBuffer[5] = (byte)(dateTime.Second);

            Array.Copy(dBuffer, 0, buffer, 8, 6);

            uint sum = 0;
            uint cmdCode = EncodeData(buffer, RemoteDateTime, key, out sum);
            Array.Copy(BitConverter.GetBytes(cmdCode), 0, buffer, 0, 4);

            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteHead), 0, buffer, 4, 2);
            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteDateTime), 0, buffer, 6, 2);
            Array.Copy(BitConverter.GetBytes(sum), 0, buffer, headerLength - 4, 4);

            udp.Send(buffer, buffer.Length, remoteIpe);
        }

        public static string GetFirmwareVersionString(byte[] buffer, uint key)
        {
            string version = string.Empty;

            // A failed check makes the method return an empty string.
            if (!CheckData(buffer, Zd2911Utils.RemoteVersion, key))
            {
                Console.WriteLine(buffer);
            }
            else
            {
                // The version is the first 9 ASCII characters of the 10-byte payload.
                version = Encoding.ASCII.GetString(buffer, 8, 9);
            }
            return version;
        }

        /// <summary>
        /// Checks the reply with the 180-byte RemoteSettingsGet length and throws on a mismatch.
        /// Otherwise the 168 bytes at offset 8 are marshalled into ProductInfo, whose marshalled
        /// size must not exceed 168.
        /// </summary>
        public static ProductInfo GetDeviceSettings(byte[] buffer, uint key)
        {
            ProductInfo product = new ProductInfo();
            if (!CheckData(buffer, Zd2911Utils.RemoteSettingsGet, key))
            {
                Console.WriteLine(buffer);
                throw new Exception("Data validation fails.");
            }
            else
            {
                byte[] dBuffer = new byte[168];
                Array.Copy(buffer, 8, dBuffer, 0, 168);
                product = (ProductInfo)BytesToStruct(dBuffer, product.GetType());
            }
            return product;
        }

        /// <summary>
        /// Sends one firmware chunk of up to 960 bytes, with reside followed by swap as the image.
        /// Call it first with a null buffer to load both files and send position 0. Then pass each
        /// RemoteFirmwareRequest reply to get the next chunk. Returns -1 on a failed check, 1 when
        /// the chunk reaches the end of the image, and 0 otherwise.
        /// </summary>
        public static int ProcessFirmware(byte[] buffer, string reside, string swap, UdpClient udp, IPEndPoint remoteIpe, uint key)
        {
            uint position = 0;
            uint length = 960;
            int flag = 0;

            if (buffer != null)
            {
                if (!CheckData(buffer, Zd2911Utils.RemoteFirmwareRequest, key))
                {
                    Console.WriteLine(buffer);
                    return -1;
                }
                else
                {
                    // Bytes 14-17 of the request hold the position of the last chunk received, so
                    // the next chunk starts 960 bytes later. uint.MaxValue asks for a restart from
                    // 0.
                    position = BitConverter.ToUInt32(buffer, 14);
                    if (position != uint.MaxValue)
                        position = BitConverter.ToUInt32(buffer, 14) + 960;
                    else
                        position = 0;
                }
            }

            int headerLength = GetDataLength(RemoteFirmware);
            byte[] fBuffer = new byte[headerLength];

            // The files are read only on the first call. Later calls reuse the static arrays and
            // rebuild the concatenated image each time.
            if (buffer == null)
            {
                Zd2911Utils.resideBytes = File.ReadAllBytes(reside);
                Zd2911Utils.swapBytes = File.ReadAllBytes(swap);
            }


            byte[] firmware = new byte[Zd2911Utils.resideBytes.Length + Zd2911Utils.swapBytes.Length];
            Array.Copy(Zd2911Utils.resideBytes, 0, firmware, 0, Zd2911Utils.resideBytes.Length);
            Array.Copy(Zd2911Utils.swapBytes, 0, firmware, Zd2911Utils.resideBytes.Length, Zd2911Utils.swapBytes.Length);

            // Last chunk: with a 3000-byte image and position 2880, 2880 + 960 > 3000, so length
            // becomes 120 and flag is 1.
            if ((position + 960) > firmware.Length)
            {
                length = (uint)(firmware.Length - position);
                flag = 1;
            }

            // total file length
            Array.Copy(BitConverter.GetBytes((uint)Zd2911Utils.resideBytes.Length), 0, fBuffer, 8, 4);
            Array.Copy(BitConverter.GetBytes((uint)Zd2911Utils.swapBytes.Length), 0, fBuffer, 12, 4);
            Array.Copy(BitConverter.GetBytes(position), 0, fBuffer, 16, 4);
            Array.Copy(BitConverter.GetBytes(length), 0, fBuffer, 20, 4);
            Array.Copy(firmware, (int)position, fBuffer, 24, (int)length);

            // head header length cmd cmdHead
            uint sum = 0;
            uint cmdCode = EncodeData(fBuffer, RemoteFirmware, key, out sum);
            Array.Copy(BitConverter.GetBytes(cmdCode), 0, fBuffer, 0, 4);

            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteHead), 0, fBuffer, 4, 2);
            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteFirmware), 0, fBuffer, 6, 2);

            // sum
            Array.Copy(BitConverter.GetBytes(sum), 0, fBuffer, headerLength - 4, 4);

            // With no client or endpoint the packet is built but not sent, and the flag is still
            // returned.
            if (udp != null && remoteIpe != null)
                udp.Send(fBuffer, fBuffer.Length, remoteIpe);

            return flag;
        }

        /// <summary>
        /// Same chunk protocol as the two-file overload, using a single image; bytes 12-15 stay
        /// zero because there is no second file.
        /// </summary>
        public static int ProcessFirmware(byte[] buffer, string fw2906, UdpClient udp, IPEndPoint remoteIpe, uint key)
        {
            uint position = 0;
            uint length = 960;
            int flag = 0;

            // Read the reuqest firmware position
            if (buffer != null)
            {
                if (!CheckData(buffer, Zd2911Utils.RemoteFirmwareRequest, key))
                {
                    Console.WriteLine(buffer);
                    return -1;
                }
                else
                {
                    position = BitConverter.ToUInt32(buffer, 14);
                    if (position != uint.MaxValue)
                        position = BitConverter.ToUInt32(buffer, 14) + 960;
                    else
                        position = 0;
                }
            }

            int headerLength = GetDataLength(RemoteFirmware);
            byte[] fBuffer = new byte[headerLength];

            if (buffer == null)
            {
                Zd2911Utils.fw2906Bytes = File.ReadAllBytes(fw2906);
            }

            byte[] firmware = Zd2911Utils.fw2906Bytes;

            if ((position + 960) > firmware.Length)
            {
                length = (uint)(firmware.Length - position);
                flag = 1;
            }

            // total file length
            Array.Copy(BitConverter.GetBytes((uint)Zd2911Utils.fw2906Bytes.Length), 0, fBuffer, 8, 4);
            Array.Copy(BitConverter.GetBytes(position), 0, fBuffer, 16, 4);
            Array.Copy(BitConverter.GetBytes(length), 0, fBuffer, 20, 4);
            Array.Copy(firmware, (int)position,fBuffer, 24, (int)length);

            // head header length cmd cmdHead
            uint sum = 0;
            uint cmdCode = EncodeData(fBuffer, RemoteFirmware, key, out sum);
            Array.Copy(BitConverter.GetBytes(cmdCode), 0, fBuffer, 0, 4);

            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteHead), 0, fBuffer, 4, 2);
            Array.Copy(BitConverter.GetBytes(Zd2911Utils.RemoteFirmware), 0, fBuffer, 6, 2);

            // sum
            Array.Copy(BitConverter.GetBytes(sum), 0, fBuffer, headerLength - 4, 4);

            if (udp != null && remoteIpe != null)
                udp.Send(fBuffer, fBuffer.Length, remoteIpe);

            return flag;
        }

        /// <summary>
        /// Handles one real-time log packet. The DIN is at 8 and the packed log value at 16.
        /// Returns 1 when the fields decode into a valid DateTime and 0 otherwise. A packet
        /// rejected by IsRtGLogCorrect gets no reply.
        /// </summary>
        public static int ProcessRealTimeLog(byte[] buffer, out Record record, UdpClient udp, IPEndPoint remoteIpe)
        {
            int flag = 0;
            record = new Record();
            if (IsRtGLogCorrect(buffer))
            {
                try
                {
                    record.DIN = BitConverter.ToUInt64(buffer, 8);
                    ulong data = BitConverter.ToUInt64(buffer, 16);

                    int year = GetGLogYear(data);
                    int month = GetGLogMonth(data);
                    int day = GetGLogDay(data);
                    record.Verify = GetGLogStatus(data);
                    record.Action = GetGLogAction(data);
                    record.JobCode = GetGLogJobCode(data);
                    record.Antipassback = GetGLogAntipassback(data);
                    record.DN = GetGLogDeviceID(data);
                    int hour = GetGLogHour(data);
                    int minute = GetGLogMinute(data);
                    int second = GetGLogSencond(data);

                    // An invalid packed date throws here. The empty catch leaves flag at 0, and
                    // record keeps the fields set above with Clock at its default value.
                    record.Clock = new DateTime(year, month, day, hour, minute, second);

                    flag = 1;
                }
                catch
                {
                }

                // Bytes 24-29 become the Remark as hyphenated hex, so a packet longer than 24
                // bytes must carry all six.
                if (buffer.Length > 24)
                {
                    byte[] remark = new byte[6];
                    Array.Copy(buffer, 24, remark, 0, 6);
                    // New position record
                    record.Remark = ConvertByteToHex(remark);
                }

                // Reply response
                byte[] glogResponse = new byte[buffer.Length];
                // The reply echoes the whole received packet with only its first four bytes
                // replaced by GLogResponsePrefix.
                buffer.CopyTo(glogResponse, 0);
                UdpClient sender = udp;
                Array.Copy(BitConverter.GetBytes(Zd2911Utils.GLogResponsePrefix), 0, glogResponse, 0, 4);

                Zd2911UdpResponse obj = new Zd2911UdpResponse(glogResponse, ref sender, remoteIpe);
                // The reply is handed to Zd2911UdpResponse and its Process method runs on a new
                // thread, so this method returns without waiting for it.
                System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(obj.Process));
                thread.Start(); 
            }

            return flag;
        }

        public static ushort GetHeadCode(byte[] buffer)
        {
            // Bytes 4-5 are where outgoing packets carry RemoteHead.
            return BitConverter.ToUInt16(buffer, 4);
        }

        public static ushort GetCmdCode(byte[] buffer)
        {
            return BitConverter.ToUInt16(buffer, 6);
        }

        public static uint GetPrefix(byte[] buffer)
        {
            // Reads bytes 0-3, the same position that holds the check code in command packets.
            return BitConverter.ToUInt32(buffer, 0);
        }

        public static string GetEnrollRequestPIN(byte[] buffer)
        {
            // The MAC takes bytes 8-13, so the PIN starts at 14 and spans 36 bytes (18 UTF-16
            // units), with NULs removed.
            return Encoding.Unicode.GetString(buffer, 8 + 6, 36).Replace("\0", "");
        }

        public static string GetEnrollRequestMAC(byte[] buffer)
        {
            byte[] temp = new byte[6];
            Array.Copy(buffer, 8, temp, 0, 6);
            // Returns the six bytes at 8-13 as uppercase hyphenated hex, for example
            // 00-1A-2B-3C-4D-5E.
            return ConvertByteToHex(temp);
        }

        public static string GetNotifyDeviceMAC(byte[] buffer)
        {
            byte[] temp = new byte[6];
            Array.Copy(buffer, 8, temp, 0, 6);
            return ConvertByteToHex(temp);
        }

        public static ushort GetNotifyDeviceDN(byte[] buffer)
        {
            // The device number is the ushort right after the 6-byte MAC.
            return BitConverter.ToUInt16(buffer, 8 + 6);
        }

        /// <summary>
        /// Total packet length per command: an 8-byte header, the payload and a 4-byte sum, so the
        /// summed payload is length - 12. For example, RemotePower is 17, which leaves 5 payload
        /// bytes. An unknown command returns 0.
        /// </summary>
        private static int GetDataLength(ushort cmd)
        {
            int length = 0;

            switch (cmd)
            {
                case RemoteEnrollRequest:
                    length = 54;
                    break;
                case RemoteEnroll:
                    length = 628;
                    break;
                case RemoteMessage:
                    length = 852;
                    break;
                case RemotePower:
                    length = 17;
                    break;
                case RemoteDateTime:
                    length = 18;
                    break;
                case RemoteFirmware:
                    length = 988;
                    break;
                case RemoteFirmwareRequest:
                    length = 22;
                    break;
                case RemoteVersion:
                case RemoteCmd:
                    length = 22;
                    break;
                case RemoteSettingsGet:
                case RemoteSettingsSet:
                    length = 180;
                    break;
                default: break;
            }

            return length;
        }

        /// <summary>
        /// Real-time logs use a plain byte sum rather than SimGen. Bytes 0-3 must equal GLogPrefix
        /// and bytes 4-7 must equal the sum of the 16 bytes at 8-23 (DIN and packed value). The
        /// packet needs at least 24 bytes.
        /// </summary>
        internal static bool IsRtGLogCorrect(byte[] data)
        {
            uint prefix = BitConverter.ToUInt32(data, 0);
            uint sum = BitConverter.ToUInt32(data, 4);
            int rsum = 0;

            if (Zd2911Utils.GLogPrefix != prefix)
            {
                return false;
            }
            else
            {
                for (int i = 0; i < MaxGLogLength; i++)
                {
                    rsum += data[i + 8];
                }
                if (rsum != sum)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Produces uppercase, hyphen-separated pairs, so {0x0A, 0xFF} gives "0A-FF". The leading
        /// hyphen is removed at the end, which throws for an empty array.
        /// </summary>
        public static string ConvertByteToHex(byte[] bytes)
        {
            string rtn = string.Empty;
            for (int i = 0; i < bytes.Length; i++)
            {
                rtn = rtn + "-" + Convert.ToString(bytes[i], 16).PadLeft(2, '0');
            }

            return rtn.Remove(0, 1).ToUpper();
        }

        /// <summary>
        /// Reverses ConvertByteToHex: each hyphen-separated part is parsed as base 16. A part that
        /// is not hex, or is above FF, makes Convert.ToByte throw.
        /// </summary>
        public static byte[] ConvertHexToByte(string mac)
        {
            string[] rtn = mac.Split('-');
            byte[] macBytes = new byte[rtn.Length];

            int index = 0;
            foreach (string s in rtn)
            {
                macBytes[index] = Convert.ToByte(s, 16);
                index++;
            }

            return macBytes;
        }

        public static bool IsMacAddress(string content)
        {
            // Only checks the character set: hex digits, '-' and '/'. Length and grouping are not
            // checked, so "ABC" also returns true.
            if (Regex.IsMatch(content, @"^[A-Fa-f0-9//-]+$"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// XORs x with the key and splits the result into a high half b and a low half e. It puts
        /// e^3 + b^2 in the high half and e^2 + b^3 in the low half; the products wrap modulo 2^32
        /// in the default unchecked context. The value is then mapped into 10,000,000-99,999,999.
        /// Example: x = 1, key = 3 gives g = 2, e = 2, b = 0, g = 4, result 10,000,004.
        /// </summary>
        internal static uint SimGen(uint x,uint initKey)
        {
            uint b;
            uint e;
            uint g;

            g = x ^ initKey;
            e = g & 0x0000FFFF;
            b = g >> 16;

            g = ((e * e * e + b * b) & 0xFFFF0000);
            g |= ((e * e + b * b * b) & 0x0000FFFF);

            g %= (SIM_GENB_MAX_IN - SIM_GENB_MIN_OUT);
            g += SIM_GENB_MIN_OUT;

            return g;
        }

        internal static uint SimGen(uint x, int initKey)
        {
            // The int key is reinterpreted bit for bit, so -1 becomes 0xFFFFFFFF.
            return SimGen(x, (uint)initKey);
        }
        #endregion

        #region Local Ip Address

        /// <summary>
        /// Returns the first host address that is not IPv6 link-local, multicast or site-local and
        /// whose text does not contain "169.254". DNS failures are swallowed, and IPAddress.Any is
        /// the fallback when nothing qualifies.
        /// </summary>
        public static IPAddress GetLocalIpAddress()
        {
            IPAddress localIp = null;
            try
            {
                IPAddress[] ips = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                foreach (IPAddress ip in ips)
                {
                    if (!ip.IsIPv6LinkLocal && !ip.IsIPv6Multicast && !ip.IsIPv6SiteLocal && !ip.ToString().Contains("169.254"))
                    {
                        localIp = ip;
                        break;
                    }
                }
            }
            catch
            {
                // nothing to do
            }

            if (localIp == null)
            {
                localIp = IPAddress.Any;
            }

            return localIp;
        }
        #endregion

        #region Sound File Help Method
        /// <summary>
        /// Accepts only RIFF/WAVE files with a "fmt " chunk at 12 that describe PCM, mono, 22050
        /// Hz, 16-bit audio. An optional "fact" chunk may follow, then a "data" chunk of at most
        /// 76800 bytes. On success dataOffset points at the data chunk header. A missing data chunk
        /// returns false with an empty errorMessage.
        /// </summary>
        public static bool CheckWaveFormat(byte[] p_pDataBuf, out uint dataOffset, out string errorMessage)
        {
            dataOffset = 0;
            errorMessage = string.Empty;
            // Check RIFF 4
            string riff = Encoding.ASCII.GetString(p_pDataBuf, 0, 4);
            // Check WAVE 8
            string wave = Encoding.ASCII.GetString(p_pDataBuf, 8, 4);
            // Check fmt 12
            string fmt = Encoding.ASCII.GetString(p_pDataBuf, 12, 4);

            if (!riff.Equals("RIFF") || !wave.Equals("WAVE") || !fmt.Equals("fmt "))
            {
                errorMessage = "Format error";
                return false;
            }

            // Despite its name, this is the fmt chunk size. The next chunk starts at 20 plus this
            // size, which is 36 for the common 16-byte format block.
            uint fileSize = BitConverter.ToUInt32(p_pDataBuf, 16);

            WaveFormatExEty waveFormatEty = new WaveFormatExEty();

            // Copy fmt struct WAVEFORMATEX from file.
            byte[] waveFormatExBuf = new byte[Marshal.SizeOf(waveFormatEty)];
            // Reads the 18-byte marshalled WaveFormatExEty from offset 20, directly after the fmt
            // chunk header.
            Array.Copy(p_pDataBuf, 20, waveFormatExBuf, 0, waveFormatExBuf.Length);

            waveFormatEty = (WaveFormatExEty)BytesToStruct(waveFormatExBuf, waveFormatEty.GetType());
            // Check wFormatTag.
            if (1 != waveFormatEty.FormatTag)
            {
                errorMessage = "Format error, need Audio Format = PCM";
                return false;
            }

            if (1 != waveFormatEty.Channels)
            {
                errorMessage = "Format error, need Channels = 1(mono)";
                return false;
            }
            if (22050 != waveFormatEty.SamplesPerSec)
            {
                errorMessage = "Format error, need rate = 22.05kHz";
                return false;
            }

            if (16 != waveFormatEty.BitsPerSample)
            {
                errorMessage = "Format error, need size=16bit";
                return false;
            }

            // Check and skip some chunk of file until find "data" field.
            uint p_iChkOffset = 20 + fileSize;
            int chunkHeaderLen = 0;
            // Only one "fact" chunk directly after fmt is skipped, by its header plus length. Any
            // other chunk there makes the next "data" test fail.
            ChunkHeaderEty chunkHeaderEty = CreateChunkHeaderEty(p_pDataBuf, p_iChkOffset, out chunkHeaderLen);

            string m1 = new String(chunkHeaderEty.Id);
            if (m1.Equals("fact"))
            {
                p_iChkOffset += (uint)chunkHeaderLen + chunkHeaderEty.Len;
            }

            // Jump out some memebers like LIST.
            dataOffset = p_iChkOffset;
            // dataOffset is set before this test, so it holds the chunk position even when false
            // is returned.
            chunkHeaderEty = CreateChunkHeaderEty(p_pDataBuf, p_iChkOffset, out chunkHeaderLen);

            String s = new String(chunkHeaderEty.Id);
            if (!s.Equals("data"))
            {
                return false;
            }

            // Check file data length.
            if (MAX_SOUND_SIZE < chunkHeaderEty.Len)
            {
                // The limit tested is MAX_SOUND_SIZE, while the message shows MaxSoundSize / 1024,
                // which is 75.
                errorMessage = string.Format("File too big. Size < {0}k bytes", MaxSoundSize / 1024);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a 4-byte little-endian sample length followed by the raw sample bytes, so 1000
        /// bytes of audio give a 1004-byte array. It returns null when CheckWaveFormat rejects the
        /// file.
        /// </summary>
        public static byte[] GetSoundData(byte[] soundBuffer)
        {
            int chunkHeaderLen = 0;
            uint dataChunk;
            string errorMessage;
            if (!Zd2911Utils.CheckWaveFormat(soundBuffer, out dataChunk, out errorMessage))
                return null;
            ChunkHeaderEty chunkHeaderEty = Zd2911Utils.CreateChunkHeaderEty(soundBuffer, dataChunk, out chunkHeaderLen);

            int soundDataLen = (int)chunkHeaderEty.Len + sizeof(uint);
            byte[] soundData = new byte[soundDataLen];
            // data file length
            byte[] temp = BitConverter.GetBytes(chunkHeaderEty.Len);
            Array.Copy(temp, 0, soundData, 0, temp.Length);
            // wav file data
            Array.Copy(soundBuffer, (int)dataChunk + chunkHeaderLen, soundData, sizeof(uint), (int)chunkHeaderEty.Len);
            return soundData;
        }

        /// <summary>
        /// Marshals the chunk header found at offset dataChunk and passes its marshalled size, 8
        /// bytes, out to the caller. It throws if fewer than that many bytes remain.
        /// </summary>
        internal static ChunkHeaderEty CreateChunkHeaderEty(byte[] soundBuffer, uint dataChunk, out int chunkHeaderLen)
        {
            ChunkHeaderEty chunkHeaderEty = new ChunkHeaderEty();
            chunkHeaderLen = Marshal.SizeOf(chunkHeaderEty);
            byte[] chunkHeaderBuf = new byte[chunkHeaderLen];
            Array.Copy(soundBuffer, dataChunk, chunkHeaderBuf, 0, chunkHeaderBuf.Length);

            chunkHeaderEty = (ChunkHeaderEty)BytesToStruct(chunkHeaderBuf, chunkHeaderEty.GetType());
            return chunkHeaderEty;
        }


        /// <summary>
        /// Marshals through a temporary unmanaged block of Marshal.SizeOf bytes. fDeleteOld is
        /// false because the block is freshly allocated.
        /// </summary>
        internal static byte[] StructToBytes(object structure)
        {
            int size = Marshal.SizeOf(structure);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            byte[] bytes = new byte[size];
            Marshal.StructureToPtr(structure, buffer, false);
            Marshal.Copy(buffer, bytes, 0, size);
            Marshal.FreeHGlobal(buffer);
            return bytes;
        }

        /// <summary>
        /// bytes must hold at least Marshal.SizeOf(strcutType) bytes; any extra bytes are ignored.
        /// </summary>
        internal static object BytesToStruct(byte[] bytes, Type strcutType)
        {
            int size = Marshal.SizeOf(strcutType);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.Copy(bytes, 0, buffer, size);
            object structure = Marshal.PtrToStructure(buffer, strcutType);
            Marshal.FreeHGlobal(buffer);
            return structure;
        }

        /// <summary>
        /// With Pack = 2 and the default ANSI marshalling of char, this is a 4-byte id plus a
        /// 4-byte length, matching ChunkHeaderLength.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        internal struct ChunkHeaderEty
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public char[] Id;
            public uint Len;
        }

        /// <summary>
        /// Mirrors the WAVEFORMATEX block. With Pack = 2 it marshals to 2 + 2 + 4 + 4 + 2 + 2 + 2 =
        /// 18 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        internal struct WaveFormatExEty
        {
            public ushort FormatTag;
            public ushort Channels;
            public uint SamplesPerSec;
            public uint AvgBytesPerSec;
            public ushort BlockAlign;
            public ushort BitsPerSample;
            public ushort CbSize;
        }
        #region AXD2911Library (COM)

        public static void ConvertUserExtToUser(User target, UserExt source)
        {
            target.Privilege = source.Privilege;
            // String DINs are parsed with Convert.ToUInt64, which throws for text that is not a
            // non-negative decimal number.
            target.DIN = Convert.ToUInt64(source.DIN);
            target.UserName = source.UserName;
            target.IDNumber = source.IDNumber;
            target.Sex = source.Sex;
            target.Enable = source.Enable;
            target.Comment = source.Comment;
            target.DeptId = source.DeptId;
            target.AttType = source.AttType;
            target.Birthday = source.Birthday;
            target.AccessControl = source.AccessControl;
            target.ValidityPeriod = source.ValidityPeriod;
            target.UseUserGroupACTZ = source.UseUserGroupACTZ;
            target.UseUserGroupVM = source.UseUserGroupVM;
            target.Department = source.Department;
            target.AccessTimeZone = source.AccessTimeZone;
            target.ValidDate = source.ValidDate;
            target.InvalidDate = source.InvalidDate;
            target.UserGroup = source.UserGroup;
            target.LockControl = source.LockControl;

            // The target's enroll list is replaced outright with one new Enroll per source entry,
            // in source order.
            target.Enrolls = new List<Enroll>();
            foreach (EnrollExt sourceEnroll in source.Enrolls)
            {
                Enroll enroll = new Enroll();
                enroll.DIN = Convert.ToUInt64(sourceEnroll.DIN);
                enroll.EnrollType = sourceEnroll.EnrollType;
                enroll.IsDuress = sourceEnroll.IsDuress;
                enroll.Fingerprint = sourceEnroll.Fingerprint;
                enroll.Password = sourceEnroll.Password;
                enroll.CardID = sourceEnroll.CardID;
                target.Enrolls.Add(enroll);
            }
        }

        public static void ConvertUserToUserExt(UserExt target, User source)
        {
            target.Privilege = source.Privilege;
            // DINs become decimal strings here and are parsed back by ConvertUserExtToUser.
            target.DIN = source.DIN.ToString();
            target.UserName = source.UserName;
            target.IDNumber = source.IDNumber;
            target.Sex = source.Sex;
            target.Enable = source.Enable;
            target.Comment = source.Comment;
            target.DeptId = source.DeptId;
            target.AttType = source.AttType;
            target.Birthday = source.Birthday;
            target.AccessControl = source.AccessControl;
            target.ValidityPeriod = source.ValidityPeriod;
            target.UseUserGroupACTZ = source.UseUserGroupACTZ;
            target.UseUserGroupVM = source.UseUserGroupVM;
            target.Department = source.Department;
            target.AccessTimeZone = source.AccessTimeZone;
            target.ValidDate = source.ValidDate;
            target.InvalidDate = source.InvalidDate;
            target.UserGroup = source.UserGroup;
            target.LockControl = source.LockControl;

            // The array has exactly as many entries as source.Enrolls, in the same order.
            EnrollExt[] enrolls = new EnrollExt[source.Enrolls.Count];
            for (int i = 0; i < enrolls.Length; i++)
            {
                Enroll enroll = source.Enrolls[i];
                enrolls[i] = new EnrollExt();
                enrolls[i].DIN = enroll.DIN.ToString();
                enrolls[i].EnrollType = enroll.EnrollType;
                enrolls[i].IsDuress = enroll.IsDuress;
                enrolls[i].Fingerprint = enroll.Fingerprint;
                enrolls[i].Password = enroll.Password;
                enrolls[i].CardID = enroll.CardID;
            }
            target.Enrolls = enrolls;
        }

        public static void ConvertRecordToRecordExt(RecordExt target, Record source)
        {
            target.DN = source.DN;
            // Both DINs are turned into decimal strings; all other fields are assigned directly.
            target.DIN = source.DIN.ToString();
            target.Clock = source.Clock;
            target.Verify = source.Verify;
            target.Action = source.Action;
            target.Remark = source.Remark;
            target.MDIN = source.MDIN.ToString();
            target.DoorStatus = source.DoorStatus;
            target.JobCode = source.JobCode;
            target.Antipassback = source.Antipassback;
        }

        /// <summary>
        /// 管理记录(28字节): DIN u64, 管理员DIN u64, DN u16, Verify, Action, 年-2000,月,日,时,分,秒, 2字节保留
        /// </summary>
        public static List<RecordExt> GetSLogList(byte[] buffer)
        {
            // Each 28-byte slice becomes one record, and a trailing partial slice is dropped. If
            // the date at 20-25 is invalid, GetDateTime returns false and Clock stays
            // DateTime.MinValue. Bytes 26-27 are not read.
            List<RecordExt> list = new List<RecordExt>();
            foreach (byte[] logRec in GetArrayList(buffer, MaxSLogLength))
            {
                RecordExt record = new RecordExt();
                record.DIN = BitConverter.ToUInt64(logRec, 0).ToString();
                record.MDIN = BitConverter.ToUInt64(logRec, 8).ToString();
                record.DN = BitConverter.ToUInt16(logRec, 16);
                record.Verify = logRec[18];
                record.Action = logRec[19];
                DateTime clock = DateTime.MinValue;
                GetDateTime(logRec, 20, ref clock);
                record.Clock = clock;
                list.Add(record);
            }
            return list;
        }

        /// <summary>
        /// 考勤/异常记录(16字节): DIN u64, 压缩的u64(日期、状态、DN、时间，见GLog region)
        /// </summary>
        public static List<RecordExt> GetGLogList(byte[] buffer)
        {
            // Each 16-byte slice becomes one record. An invalid packed date gives
            // DateTime.MinValue here, whereas ProcessRealTimeLog leaves Clock at its default and
            // returns 0.
            List<RecordExt> list = new List<RecordExt>();
            foreach (byte[] logRec in GetArrayList(buffer, MaxGLogLength))
            {
                RecordExt record = new RecordExt();
                record.DIN = BitConverter.ToUInt64(logRec, 0).ToString();
                ulong glValue = BitConverter.ToUInt64(logRec, 8);
                record.Verify = GetGLogStatus(glValue);
                record.Action = GetGLogAction(glValue);
                record.JobCode = GetGLogJobCode(glValue);
                record.Antipassback = GetGLogAntipassback(glValue);
                record.DN = GetGLogDeviceID(glValue);
                try
                {
                    record.Clock = new DateTime(GetGLogYear(glValue), GetGLogMonth(glValue), GetGLogDay(glValue),
                                                GetGLogHour(glValue), GetGLogMinute(glValue), GetGLogSencond(glValue));
                }
                catch
                {
                    record.Clock = DateTime.MinValue;
                }
                list.Add(record);
            }
            return list;
        }

        public static UserExt GetUserExtWithoutEnroll(byte[] buffer)
        {
            List<UserExt> users = GetAllUserExtWithoutEnroll(buffer);
            // Returns null when the buffer holds no complete 12-byte record.
            return 0 == users.Count ? null : users[0];
        }

        /// <summary>
        /// 用户简要信息(12字节): DIN u64, EnrollType u16, 权限 u8, 保留
        /// </summary>
        public static List<UserExt> GetAllUserExtWithoutEnroll(byte[] buffer)
        {
            // Indexes Enrolls[0] directly, so a new UserExt must already hold one enroll entry.
            // The privilege is the single byte at 10 and the enroll type the ushort at 8.
            List<UserExt> users = new List<UserExt>();
            foreach (byte[] userRec in GetArrayList(buffer, MaxSimapleUserInfoLength))
            {
                UserExt user = new UserExt();
                user.DIN = BitConverter.ToUInt64(userRec, 0).ToString();
                user.Privilege = userRec[10];
                user.Enrolls[0].DIN = user.DIN;
                user.Enrolls[0].EnrollType = (EnrollType)BitConverter.ToUInt16(userRec, 8);
                users.Add(user);
            }
            return users;
        }
        #endregion

        #endregion
    }
}
