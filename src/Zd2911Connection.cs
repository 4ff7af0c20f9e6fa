/*
 * Drives a ZD2911-family terminal over a DeviceComm link by turning generic user and device
 * property reads and writes into the terminal's binary command exchanges. The four public
 * GetProperty/SetProperty overloads switch on the property enum, unpack the loosely typed
 * extraProperty and extraData objects, and call private helpers. Most helpers follow one shape:
 * SendCommand with a code and payload length, then SendData or SendBigData with the request bytes,
 * then RecData or RecBigData into the same ref buffer, then Zd2911Utils.GetResponseCode on the
 * reply at offset 8, with payload read from offset 10 or 12. Log and user-list downloads stage raw
 * bytes in the instance fields gSLog, gGLog and gSimpleUserInfo, which the matching parse method
 * reads and then nulls, so those calls must not interleave on one connection. Multi-entry tables
 * such as holidays and time zones move one fixed-size entry per command and succeed only when
 * every entry is acknowledged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net.Sockets;
namespace Velnoro.Devices
{
    internal class Zd2911Connection : DeviceConnection
    {
        /// <summary>
        /// Staging buffer for downloaded management-log records of 28 bytes each; UpNewLogData or
        /// UpHistoryLogData fills it, GetSuperLogData decodes it and then sets it back to null, on
        /// success and on failure.
        /// </summary>
        private byte[] gSLog;
        /// <summary>
        /// Staging buffer for attendance and exception log records of 16 bytes each; both record
        /// types share it, so only one of GetGeneralLogData and GetExceptionLogData may be running
        /// on this connection at a time.
        /// </summary>
        private byte[] gGLog;
        /// <summary>
        /// Holds the 12-byte per-user summaries returned by UpAllUserEnrollInfo until
        /// GetUserEnrollInfo decodes them and clears the field.
        /// </summary>
        private byte[] gSimpleUserInfo;
        public Zd2911Connection()
        {
            // Only the protocol object is created here; its Device is assigned later in Open, and
            // its transport can be replaced through SetCommOption.
            DeviceComm = new Zd2911DeviceComm();
        }

        public override int Open()
        {
            // DeviceComm needs the target device before StartComm runs, so this assignment must
            // come first; calling Open before Device is set hands a null device to the protocol
            // object.
            DeviceComm.Device = Device;
            int result = DeviceComm.StartComm();
            // The ZD2911 flag becomes true only for a StartComm result of exactly 10513; any other
            // positive result still opens the connection but leaves the flag false.
            ZD2911 = (10513 == result);
            // Callers see 2911 for any positive StartComm result and 0 for zero or negative
            // results, so the exact StartComm value is not passed on.
            return result > 0 ? 2911 : 0;
        }

        public override void Close()
        {
            // DeviceComm is an inherited member that could be null; in that case Close does
            // nothing instead of throwing.
            if (null != DeviceComm)
                DeviceComm.ExitComm();
        }

        public override void SetCommOption(object opt)
        {
            // A new TCP wrapper is built on each call and installed only once a socket is found,
            // so a failed call leaves the earlier transport in place.
            Zd2911CommTcp tcp = new Zd2911CommTcp();
            try
            {
                // When opt is not a UdpClient the as-cast yields null, the next line throws
                // NullReferenceException, and the empty catch swallows it, leaving DeviceComm.Comm
                // unchanged.
                UdpClient client = opt as UdpClient;
                if (null != client.Client)
                {
                    // The UdpClient's underlying Socket object is handed to the wrapper, so both
                    // the UdpClient and the new transport refer to the same socket.
                    tcp.SetSocket(client.Client);
                    DeviceComm.Comm = tcp;
                }
            }
            catch
            {

            }
        }

        public override object GetCommOption(object opt)
        {
            // Only TCP links try to hand back the raw socket; every other link type goes straight
            // to the base implementation.
            if (Device.CommunicationType == CommunicationType.Tcp || Device.CommunicationType == CommunicationType.Tcp)
            {
                try
                {
                    // The cast throws InvalidCastException when Comm is not a Zd2911CommTcp, and
                    // the catch then falls back to the base class result.
                    return ((Zd2911CommTcp)DeviceComm.Comm).GetSocket();
                }
                catch (Exception)
                {
                    return base.GetCommOption(opt);
                }
            }
            else
                return base.GetCommOption(opt);
        }

        /// <summary>
        /// Routes a user-level write to the matching helper and returns its bool; kinds with no
        /// branch, and Messages, return false with no device traffic.
        /// </summary>
        public override bool SetProperty(UserProperty property, object extraProperty, User user, object extraData)
        {

            bool result = false;
            switch (property)
            {
                case UserProperty.UserName:
                    result = SetUserName(user);
                    break;
                case UserProperty.UserExtInfo:
                    result = SetUserExtInfo(user);
                    break;
                case UserProperty.Privilege:
                    result = SetUserRole(user);
                    break;
                case UserProperty.Messages:
                    break;
                case UserProperty.AccessControlSettings:
                    result = SetUserAccess(user);
                    break;
                case UserProperty.Enroll:
                    // extraData must be a boxed bool: true deletes the items selected by the first
                    // enroll's type positions, false uploads the whole enroll record; a null or
                    // non-bool extraData throws on unboxing.
                    result = (bool)extraData ? ClearEnrollData(user) : SetEnrollData(user);
                    break;
                case UserProperty.IcCard:
                    // Same bool convention as Enroll: true clears the user's card record on the
                    // device, false writes the card image built from the user.
                    result = (bool)extraData ? ClearIcCardData(user) : WriteIcCardData(user);
                    break;
                case UserProperty.ImageFpEnroll:
                    result = ImageFpUserEnroll(user);
                    break;
                case UserProperty.OnlineEnroll:
                    // extraProperty must be a boxed byte exactly; a boxed int would fail this
                    // unboxing cast. It is the enroll type the device should capture live.
                    result = OnlineUserEnroll(user, (byte)extraProperty);
                    break;
                case UserProperty.Attendance:
                    // extraData must box an int; only its low byte reaches the device in
                    // SetUserAtType.
                    int atType = (int)extraData;
                    result = SetUserAtType(user, atType);
                    break;
                case UserProperty.UserEnroll:
                    // Each sub-command works on user.Enrolls[0] only, so the list must contain at
                    // least one enroll; write sub-commands also pass user.Privilege as the role
                    // byte.
                    switch ((UserEnrollCommand)extraProperty)
                    {
                        case UserEnrollCommand.ClearCard:
                            result = ClearCard(user.Enrolls[0]);
                            break;
                        case UserEnrollCommand.ClearFingerprint:
                            // The enroll type cast to int is used directly as the fingerprint
                            // number sent in the clear request.
                            result = ClearFingerprintData(user.Enrolls[0], (int)user.Enrolls[0].EnrollType);
                            break;
                        case UserEnrollCommand.ClearPassword:
                            result = ClearPassword(user.Enrolls[0]);
                            break;
                        case UserEnrollCommand.ClearFace:
                            result = ClearFaceData(user.Enrolls[0]);
                            break;
                        case UserEnrollCommand.ClearPhoto:
                            result = ClearPhotoData(user.Enrolls[0]);
                            break;
                        case UserEnrollCommand.WriteCard:
                            result = WriteCard(user.Enrolls[0], user.Privilege);
                            break;
                        case UserEnrollCommand.WriteFingerprint:
                            result = WriteFingerprintData(user.Enrolls[0], (int)user.Enrolls[0].EnrollType, user.Privilege);
                            break;
                        case UserEnrollCommand.WritePassword:
                            result = WritePassword(user.Enrolls[0], user.Privilege);
                            break;
                        case UserEnrollCommand.WriteFace:
                            result = WriteFaceData(user.Enrolls[0], user.Privilege);
                            break;
                        case UserEnrollCommand.WritePhoto:
                            result = WritePhotoData(user.Enrolls[0], user.Privilege);
                            break;
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Uploads a fingerprint image for live enrollment in chunks whose size depends on the
        /// link: 5800 bytes by default, 31744 over USB, 1024 over serial. Every chunk carries a
        /// 14-byte header of DIN (0–7), enroll type (8), privilege (9), chunk offset (10–11) and
        /// chunk length (12–13), and the method returns false at the first chunk whose send,
        /// receive or response code fails.
        /// </summary>
        private bool ImageFpUserEnroll(User user)
        {
            bool res = false;
            // 分包，并按照0x2911上传图片指纹通讯协议封包后发送
            int headLen = 64382;
            // 数据缓冲区
            byte[] data = new byte[headLen];
            // The buffer created just above is replaced inside the loop and again before the tail
            // chunk, so only the per-chunk buffers ever reach the device.
            byte[] DIN = BitConverter.GetBytes(user.DIN);
            Array.Copy(DIN, 0, data, 0, DIN.Length);
            data[8] = (byte)user.Enrolls[0].EnrollType;
            data[9] = (byte)user.Privilege;

            // 指纹数据包长度
            int fpPackLen = 5800;
            // Any link type other than USB or serial, TCP included, keeps the 5800-byte chunk
            // size.
            if (DeviceComm.Device.CommunicationType.Equals(CommunicationType.Usb))
                fpPackLen = 31744;
            else if (DeviceComm.Device.CommunicationType.Equals(CommunicationType.Serial))
                fpPackLen = 1024;

            // 包指纹数据总长度
            int total = Zd2911Utils.ImageFpDataLength;

            //指纹数据包个数
            int fpPackNum = total / fpPackLen;

            // fpData must hold at least fpPackNum * fpPackLen bytes or the Array.Copy in the loop
            // throws; the full-chunk count comes from ImageFpDataLength while the tail size comes
            // from fpData.Length itself.
            byte[] fpData = user.Enrolls[0].Fingerprint;
            int length;
            byte[] offSet, len;
            // 分包发送指纹数据，先发送整包
            length = 14 + fpPackLen;
            // Example: if ImageFpDataLength and fpData.Length were both 12000 over TCP, the loop
            // sends two 5800-byte chunks at offsets 0 and 5800, and the tail step sends the
            // remaining 400 bytes at offset 11600.
            for (int i = 0; i < fpPackNum; i++)
            {
                data = new byte[length];
                Array.Copy(DIN, 0, data, 0, DIN.Length);
                data[8] = (byte)user.Enrolls[0].EnrollType;
                data[9] = (byte)user.Privilege;

                // Offset and length are narrowed to ushort so that each fills exactly the two
                // header bytes it is copied into.
                offSet = BitConverter.GetBytes((ushort)(i * fpPackLen));
                len = BitConverter.GetBytes((ushort)fpPackLen);
                Array.Copy(offSet, 0, data, 10, 2);
                Array.Copy(len, 0, data, 12, 2);

                Array.Copy(fpData, i * fpPackLen, data, 14, fpPackLen);

                // 封包
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_IMAGE_FP_ENROLL, 0, (ulong)length))
                {
                    // When SendCommand does not return 1 the chunk is neither sent nor checked and
                    // the loop moves on; only send, receive or response-code failures end the
                    // method early.
                    if (1 != DeviceComm.SendBigData(ref data, length))
                        return false;

                    if (1 != DeviceComm.RecBigData(ref data, length))
                        return false;

                    // 分析返回结果
                    res = Zd2911Utils.GetResponseCode(data, 8);
                    if (!res)
                        return false;
                }

            }
            // The tail holds fpData.Length % fpPackLen bytes at offset fpPackNum * fpPackLen and
            // is sent even when that remainder is zero, in which case it carries only the 14-byte
            // header.
            length = 14 + fpData.Length % fpPackLen;
            // 初始化数据
            data = new byte[length];
            Array.Copy(DIN, 0, data, 0, DIN.Length);
            data[8] = (byte)user.Enrolls[0].EnrollType;
            data[9] = (byte)user.Privilege;

            offSet = BitConverter.GetBytes((ushort)(fpPackNum * fpPackLen));
            len = BitConverter.GetBytes((ushort)(fpData.Length % fpPackLen));
            Array.Copy(offSet, 0, data, 10, 2);
            Array.Copy(len, 0, data, 12, 2);

            Array.Copy(fpData, fpPackNum * fpPackLen, data, 14, fpData.Length % fpPackLen);

            // 封包
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_IMAGE_FP_ENROLL, 0, (ulong)length))
            {
                if (1 != DeviceComm.SendBigData(ref data, length))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, length))
                    return false;

                // 分析返回结果
                res = Zd2911Utils.GetResponseCode(data, 8);
            }
            // The result is the tail chunk's response code; it stays at the last full chunk's
            // value, or false, when SendCommand for the tail is not accepted.
            return res;
        }

        /// <summary>
        /// Asks the device to capture an enroll of the given type for this user, using a 33-byte
        /// request: DIN in bytes 0–7, the UTF-16 name zero-padded in bytes 8–31, and the enroll
        /// type in the final byte 32.
        /// </summary>
        private bool OnlineUserEnroll(User user, byte enrollType)
        {
            bool res = false;
            byte[] DIN = BitConverter.GetBytes(user.DIN);
            // Encoding.Unicode is UTF-16LE, so the 24-byte limit allows at most 12 UTF-16 code
            // units; a longer name fails before any traffic, and a null UserName makes GetBytes
            // throw.
            byte[] name = Encoding.Unicode.GetBytes(user.UserName);
            if (name.Length > 24) return false;

            int length = 33;
            // 初始化数据
            byte[] data = new byte[length];
            // 用户号 uint64 
            Array.Copy(DIN, 0, data, 0, DIN.Length);
            // 用户名 uint8[24]
            Array.Copy(name, 0, data, 8, name.Length);
            // 录入类型 uint8
            data[length - 1] = enrollType;

            // The request goes as big data with its full 33-byte length declared to SendCommand;
            // the reply is read back into the same buffer and its response code decides the
            // result.
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_ONLINE_ENROLL, 0, (ulong)length))
            {
                if (1 != DeviceComm.SendBigData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;

                // 分析返回结果
                res = Zd2911Utils.GetResponseCode(data, 8);
            }
            return res;
        }

        /// <summary>
        /// Routes a user-level read; results land in the ref user, or in extraData for Attendance.
        /// Privilege and Messages return false without any exchange.
        /// </summary>
        public override bool GetProperty(UserProperty property, object extraProperty, ref User user, ref object extraData)
        {
            bool result = false;
            switch (property)
            {
                case UserProperty.UserName:
                    result = GetUserName(ref user);
                    break;
                case UserProperty.UserExtInfo:
                    result = GetUserExtInfo(ref user);
                    break;
                case UserProperty.Privilege:
                    break;
                case UserProperty.Messages:
                    break;
                case UserProperty.AccessControlSettings:
                    result = GetUserAccess(ref user);
                    break;
                case UserProperty.Enroll:
                    result = GetEnrollData(ref user);
                    break;
                case UserProperty.IcCard:
                    result = ReadIcCardData(ref user);
                    break;
                case UserProperty.Attendance:
                    // Starting at -1 means a failed read leaves -1 in extraData rather than an
                    // undefined value, since GetUserAtType only assigns type after a good
                    // response.
                    int atType = -1;
                    result = GetUserAtType(user, ref atType);
                    extraData = atType;
                    break;
                case UserProperty.UserEnroll:
                    switch ((UserEnrollCommand)extraProperty)
                    {
                        case UserEnrollCommand.ReadCard:
                            // The first enroll is read into a local, passed by ref and stored
                            // back, so whatever the read method assigns reaches user.Enrolls[0];
                            // the list must contain at least one enroll.
                            Enroll enr = user.Enrolls[0];
                            result = ReadCard(ref enr);
                            user.Enrolls[0] = enr;
                            break;
                        case UserEnrollCommand.ReadFingerprint:
                            Enroll en = user.Enrolls[0];
                            // The enroll type cast to int serves as the fingerprint number,
                            // choosing both the slot requested from the device and where
                            // ReadFingerprintData places the template.
                            result = ReadFingerprintData(ref en, (int)en.EnrollType);
                            user.Enrolls[0] = en;
                            break;
                        case UserEnrollCommand.ReadPassword:
                            Enroll e = user.Enrolls[0];
                            result = ReadPassword(ref e);
                            user.Enrolls[0] = e;
                            break;
                        case UserEnrollCommand.ReadFace:
                            Enroll f = user.Enrolls[0];
                            result = ReadFaceData(ref f);
                            user.Enrolls[0] = f;
                            break;
                        case UserEnrollCommand.ReadPhoto:
                            Enroll p = user.Enrolls[0];
                            result = ReadPhotoData(ref p);
                            user.Enrolls[0] = p;
                            break;
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Routes a device-level write; extraData carries the payload in a shape fixed per property
        /// (byte array, string, ulong, DateTime or list), and kinds without a helper, such as
        /// FirmwareVersion, return false.
        /// </summary>
        public override bool SetProperty(DeviceProperty property, object extraProperty, Device device, object extraData)
        {
            bool result = false;
            switch (property)
            {
                case DeviceProperty.FirmwareVersion:
                    break;
                case DeviceProperty.FirmwareUpgrade:
                    break;
                case DeviceProperty.DoorControl:
                    byte[] doorParam = (byte[])extraData;
                    // DoorControl and PowerOff share SetDeviceParam, and the caller's byte array
                    // is sent exactly as given; no layout is built here.
                    result = SetDeviceParam(ref doorParam);
                    break;
                case DeviceProperty.SysParam:
                    byte[] sysParam = (byte[])extraData;
                    result = SetSysParam(ref sysParam);
                    break;
                case DeviceProperty.InitSettings:
                    result = InitDevice();
                    break;
                case DeviceProperty.PowerOff:
                    byte[] powerParam = (byte[])extraData;
                    result = SetDeviceParam(ref powerParam);
                    break;
                case DeviceProperty.Enable:
                    // Any extraData whose ToString parses as a long is accepted, such as a boxed
                    // int or the string "1"; EnableDevice then keeps only the low 16 bits.
                    long enable = Convert.ToInt64(extraData.ToString());
                    result = EnableDevice(enable);
                    break;
                case DeviceProperty.DeviceTime:
                    DateTime time;
                    try
                    {
                        // A null or non-DateTime extraData makes the cast throw, and the catch
                        // substitutes DateTime.Now, so the device clock is set to the host's
                        // current local time.
                        time = (DateTime)extraData;
                    }
                    catch
                    {
                        time = DateTime.Now;
                    }
                    result = SetDeviceTime(time);
                    break;
                case DeviceProperty.ScreenBrightness:
                    break;
                case DeviceProperty.Bell:
                case DeviceProperty.AccessControlSettings:
                case DeviceProperty.WelcomeTitle:
                case DeviceProperty.StandbyTitle:
                case DeviceProperty.Message:
                case DeviceProperty.PowerOnOffTime:
                case DeviceProperty.Model:
                case DeviceProperty.SerialNo:
                case DeviceProperty.PassSegment:
                case DeviceProperty.PassGroup:
                case DeviceProperty.PassZone:
                case DeviceProperty.MultOpenGroup:
                case DeviceProperty.AdminPassword:
                    // For this whole group extraProperty is the parameter index and extraData the
                    // string value; the index alone selects the device parameter, whichever enum
                    // member was passed.
                    int paramIndex = (int)extraProperty;
                    string title = (string)extraData;
                    result = SetSysLongParam(paramIndex, title);
                    break;
                case DeviceProperty.ManagementRecords:
                    // Management and attendance records are erased with separate commands;
                    // extraData is ignored for both.
                    result = EmptySuperLogData();
                    break;
                case DeviceProperty.AttRecords:
                    result = EmptyGeneralLogData();
                    break;
                case DeviceProperty.Enrolls:
                    // extraData must box a ulong exactly, since a boxed int fails this unboxing
                    // cast; 0 clears every user and any other value clears that single user.
                    ulong userID = (ulong)extraData;
                    result = EmptyUserEnrollInfo(userID);
                    break;
                case DeviceProperty.MacAddress:
                    byte[] macAddress = (byte[])extraData;
                    result = SetMacAddress(macAddress);
                    break;
                case DeviceProperty.DataFile:
                    break;
                case DeviceProperty.UserNameData:
                    break;
                case DeviceProperty.Attendance:
                    switch ((AttendanceCommand)extraProperty)
                    {
                        case AttendanceCommand.TimeSegment:
                            break;
                        case AttendanceCommand.TimeZone:
                            // For TimeZone, Holiday and LogTime, extraData must be the complete
                            // table in the exact sizes the setters check, 42, 300 and 144 bytes;
                            // any other length returns false before any traffic.
                            byte[] zones = (byte[])extraData;
                            result = SetAttendTimeZone(ref zones);
                            break;
                        case AttendanceCommand.Holiday:
                            byte[] holidays = (byte[])extraData;
                            result = SetHoliday(ref holidays);
                            break;
                        case AttendanceCommand.LogTime:
                            byte[] logTimes = (byte[])extraData;
                            result = SetValidAtTime(ref logTimes);
                            break;
                    }
                    break;
                case DeviceProperty.UploadSound:
                    // extraProperty holds [sound type, offset] and must have at least two entries.
                    List<int> soundParams = (List<int>)extraProperty;
                    byte[] sound = (byte[])extraData;
                    result = UploadSound(soundParams[0], soundParams[1], sound);
                    break;
                case DeviceProperty.Resource:
                    // extraProperty holds [type, index, offset]; type and index are narrowed to
                    // ushort for the 2-byte header fields built in SetResource.
                    List<uint> resourceParams = (List<uint>)extraProperty;
                    byte[] resource = (byte[])extraData;
                    result = SetResource(resource, (ushort)resourceParams[0], (ushort)resourceParams[1], resourceParams[2]);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Routes a device-level read; the result replaces extraData, whose incoming value is,
        /// depending on the property, an input such as a parameter index, date range or log
        /// selector, or ignored.
        /// </summary>
        public override bool GetProperty(DeviceProperty property, object extraProperty, ref Device device, ref object extraData)
        {
            bool result = false;
            switch (property)
            {
                case DeviceProperty.SysParam:
                    // The caller's array is sent as the request, and GetSysParam replaces it with
                    // the 4-byte value from the reply, which is what ends up in extraData.
                    byte[] sysParam = (byte[])extraData;
                    result = GetSysParam(ref sysParam);
                    extraData = sysParam;
                    break;
                case DeviceProperty.DeviceTime:
                    // If the exchange fails before GetDateTime runs, extraData still receives this
                    // host time, so callers must check the returned bool before trusting it.
                    DateTime time = DateTime.Now;
                    result = GetDeviceTime(ref time);
                    extraData = time;
                    break;
                case DeviceProperty.ScreenBrightness:
                    break;
                case DeviceProperty.FirmwareVersion:
                case DeviceProperty.Bell:
                case DeviceProperty.AccessControlSettings:
                case DeviceProperty.WelcomeTitle:
                case DeviceProperty.StandbyTitle:
                case DeviceProperty.Message:
                case DeviceProperty.PowerOnOffTime:
                case DeviceProperty.Model:
                case DeviceProperty.SerialNo:
                case DeviceProperty.PassSegment:
                case DeviceProperty.PassGroup:
                case DeviceProperty.PassZone:
                case DeviceProperty.MultOpenGroup:
                case DeviceProperty.AdminPassword:
                    // Unlike the setter, the parameter index comes from extraData rather than
                    // extraProperty, and extraData is then overwritten with the string read back.
                    int paramIndex = (int)extraData;
                    string title = string.Empty;
                    result = GetSysLongParam(paramIndex, ref title);
                    extraData = title;
                    break;
                case DeviceProperty.ManagementRecords:
                    // superFlags[0] chooses new records versus a date range, superFlags[1] is the
                    // clear flag used for range reads, and superDates supplies the two range
                    // dates.
                    List<bool> superFlags = (List<bool>)extraProperty;
                    List<DateTime> superDates = (List<DateTime>)extraData;
                    List<Record> superRecords = new List<Record>();
                    result = GetSuperLogData(superFlags, superDates, ref superRecords);
                    extraData = superRecords;
                    break;
                case DeviceProperty.ManagementRecordsCount:
                    // The count variants take a single bool instead of the two-flag list used by
                    // the record downloads, because they never clear anything.
                    bool superNew = (bool)extraProperty;
                    List<DateTime> superCountDates = (List<DateTime>)extraData;
                    int superCount = 0;
                    result = GetSuperLogCount(superNew, superCountDates, ref superCount);
                    extraData = superCount;
                    break;
                case DeviceProperty.AttRecords:
                    List<bool> generalFlags = (List<bool>)extraProperty;
                    List<DateTime> generalDates = (List<DateTime>)extraData;
                    List<Record> generalRecords = new List<Record>();
                    result = GetGeneralLogData(generalFlags, generalDates, ref generalRecords);
                    extraData = generalRecords;
                    break;
                case DeviceProperty.AttExRecords:
                    List<bool> exceptionFlags = (List<bool>)extraProperty;
                    List<DateTime> exceptionDates = (List<DateTime>)extraData;
                    List<Record> exceptionRecords = new List<Record>();
                    result = GetExceptionLogData(exceptionFlags, exceptionDates, ref exceptionRecords);
                    extraData = exceptionRecords;
                    break;
                case DeviceProperty.BinFileRecord:
                    string filename = (string)extraProperty;
                    List<Record> binRecords = new List<Record>();
                    // The device argument is passed along but the decoder takes each record's
                    // device number from the file itself.
                    result = GetRecordFromBinFile(filename, device, ref binRecords);
                    extraData = binRecords;
                    break;
                case DeviceProperty.AttRecordsCount:
                    bool generalNew = (bool)extraProperty;
                    List<DateTime> generalCountDates = (List<DateTime>)extraData;
                    int generalCount = 0;
                    result = GetGeneralLogCount(generalNew, generalCountDates, ref generalCount);
                    extraData = generalCount;
                    break;
                case DeviceProperty.AttExRecordsCount:
                    bool exceptionNew = (bool)extraProperty;
                    List<DateTime> exceptionCountDates = (List<DateTime>)extraData;
                    int exceptionCount = 0;
                    result = GetExceptionLogCount(exceptionNew, exceptionCountDates, ref exceptionCount);
                    extraData = exceptionCount;
                    break;
                case DeviceProperty.Enrolls:
                    ulong userID = (ulong)extraProperty;
                    // A userID of 0 downloads summaries for up to Zd2911Utils.MaxUserCount users
                    // into a List<User>; any other value fetches that one user, so the type left
                    // in extraData depends on the ID.
                    if (0 == userID)
                    {
                        List<User> users = new List<User>();
                        result = GetUserEnrollInfo(Zd2911Utils.MaxUserCount, ref users);
                        extraData = users;
                    }
                    else
                    {
                        User user = new User();
                        result = GetUserEnrollInfoByUserID(userID, ref user);
                        extraData = user;
                    }
                    break;
                case DeviceProperty.MacAddress:
                    // Sized to 6 bytes because GetMacAddress copies exactly as many reply bytes as
                    // this array holds.
                    byte[] macAddress = new byte[6];
                    result = GetMacAddress(ref macAddress);
                    extraData = macAddress;
                    break;
                case DeviceProperty.Status:
                    // Ten slots, matching the ten counters GetDeviceStatus fills.
                    uint[] status = new uint[10];
                    result = GetDeviceStatus(ref status);
                    extraData = status;
                    break;
                case DeviceProperty.DataFile:
                    break;
                case DeviceProperty.UserNameData:
                    break;
                case DeviceProperty.Attendance:
                    switch ((AttendanceCommand)extraProperty)
                    {
                        case AttendanceCommand.TimeSegment:
                            break;
                        case AttendanceCommand.TimeZone:
                            // 42 bytes hold three 14-byte attendance time-zone entries, the same
                            // table size SetAttendTimeZone accepts.
                            byte[] zones = new byte[42];
                            result = GetAttendTimeZone(ref zones);
                            extraData = zones;
                            break;
                        case AttendanceCommand.Holiday:
                            byte[] holidays = new byte[300];
                            result = GetHoliday(ref holidays);
                            extraData = holidays;
                            break;
                        case AttendanceCommand.LogTime:
                            // For LogTime, extraData comes in as a boxed int type selector and
                            // goes out as the 144-byte table.
                            int type = (int)extraData;
                            byte[] logTimes = new byte[144];
                            result = GetValidAtTime(type, ref logTimes);
                            extraData = logTimes;
                            break;
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Parses an exported attendance-log file of 16-byte records: an 8-byte DIN followed by a
        /// 64-bit packed field that Zd2911Utils decodes into date, time, verify mode, action, job
        /// code, anti-passback and device number. A missing file, or one whose length is not a
        /// multiple of 16, gives false; for example 48 bytes yield three records while 50 bytes are
        /// rejected outright.
        /// </summary>
        private bool GetRecordFromBinFile(string filename, Device device, ref List<Record> binRecords)
        {
            if (File.Exists(filename))
            {
                byte[] fileData = File.ReadAllBytes(filename);
                if (0 == fileData.Length % 16)
                {
                    // 记录条数
                    int recCount = fileData.Length / 16;
                    for (int i = 0; i < recCount; i++)
                    {
                        try
                        {
                            // A fresh 16-byte array per record keeps the BitConverter offsets at 0
                            // and 8 regardless of the record's position in the file.
                            byte[] logRec = new byte[16];
                            Array.Copy(fileData, i * 16, logRec, 0, logRec.Length);
                            Record record = new Record();
                            record.DIN = BitConverter.ToUInt64(logRec, 0);
                            ulong glValue = BitConverter.ToUInt64(logRec, 8);
                            // YYYY(12)、MM(4)、DD(5)、Verify(2)、Action(5)、JobCode(4)、AntiPassback(4)，Dn(16)
                            int logYear = Zd2911Utils.GetGLogYear(glValue);
                            int logMonth = Zd2911Utils.GetGLogMonth(glValue);
                            int logDay = Zd2911Utils.GetGLogDay(glValue);
                            record.Verify = Zd2911Utils.GetGLogStatus(glValue);
                            record.Action = Zd2911Utils.GetGLogAction(glValue);
                            record.JobCode = Zd2911Utils.GetGLogJobCode(glValue);
                            record.Antipassback = Zd2911Utils.GetGLogAntipassback(glValue);
                            // Here the device number comes from each record's packed field,
                            // whereas GetGeneralLogData stamps the connected device's DN instead.
                            record.DN = Zd2911Utils.GetGLogDeviceID(glValue);
                            int logHour = Zd2911Utils.GetGLogHour(glValue);
                            int logMinute = Zd2911Utils.GetGLogMinute(glValue);
                            int logSecond = Zd2911Utils.GetGLogSencond(glValue);
                            try
                            {
                                // An impossible decoded date or time, such as month 13, makes the
                                // DateTime constructor throw, and the record is kept with
                                // DateTime.MinValue instead of being dropped.
                                record.Clock = new DateTime(logYear, logMonth, logDay, logHour, logMinute, logSecond);
                            }
                            catch
                            {
                                record.Clock = DateTime.MinValue;
                            }

                            binRecords.Add(record);

                        }
                        catch { }
                    }
                    // The outer catch skips a record that throws, so success means every record
                    // was added; the check also assumes binRecords arrived empty, as GetProperty
                    // supplies it.
                    return recCount == binRecords.Count;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends bEnable narrowed to 16 bits as two bytes and returns the device's response code;
        /// for example 1 becomes the bytes 01 00 on a little-endian host.
        /// </summary>
        protected override bool EnableDevice(long bEnable)
        {
            byte[] enb_bytes = BitConverter.GetBytes((ushort)bEnable);

            bool res = 1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_ENABLE_DEVICE_CODE, 1, 1);
            if (res)
            {
                if (1 != DeviceComm.SendData(ref enb_bytes, enb_bytes.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref enb_bytes, enb_bytes.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(enb_bytes, 8);
            }
            return res;
        }

        /// <summary>
        /// Reads the device clock by sending a zeroed 6-byte request; dt is only touched after the
        /// response code passes, when GetDateTime parses the reply from offset 10.
        /// </summary>
        private bool GetDeviceTime(ref DateTime dt)
        {
            bool res = false;
            byte[] datetime = new byte[6];
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_SYS_TIME_CODE, 1, 0))
            {
                if (1 != DeviceComm.SendData(ref datetime, datetime.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref datetime, datetime.Length))
                    return false;
                // 返回结果分析
                if (!Zd2911Utils.GetResponseCode(datetime, 8))
                    return false;
                res = Zd2911Utils.GetDateTime(datetime, 10, ref dt);
            }
            return res;
        }

        private bool SetDeviceTime(DateTime dt)
        {
            bool res = false;
            byte[] datetime = new byte[6];
            // Each field is one byte and the year is stored as its offset from 2000, so only years
            // 2000 to 2255 fit in the request.
            datetime[0] = (byte)(dt.Year - 2000);
            datetime[1] = (byte)dt.Month;
            datetime[2] = (byte)dt.Day;
            datetime[3] = (byte)dt.Hour;
            datetime[4] = (byte)dt.Minute;
            datetime[5] = (byte)dt.Second;
            // The same 6-byte buffer is sent and then reused to receive the reply, whose response
            // code is the result.
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_SYS_TIME_CODE, 1, (ulong)datetime.Length))
            {
                // 发送命令后日期时间
                if (1 != DeviceComm.SendData(ref datetime, datetime.Length))
                    return false;

                // 返回结果
                if (1 != DeviceComm.RecData(ref datetime, datetime.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(datetime, 8);
            }
            return res;
        }

        /// <summary>
        /// Writes a 300-byte time-group table as thirty 10-byte entries with one command each; any
        /// other total length returns false before any traffic.
        /// </summary>
        private bool SetGroupTime(ref byte[] groups)
        {
            bool res = false;
            if (groups.Length != 300) return false;
            int okCount = 0;
            // GetArrayList splits the table into consecutive 10-byte pieces that are sent as they
            // stand, in the layout GetGroupTime builds with the group number in byte 0.
            List<byte[]> list = Zd2911Utils.GetArrayList(groups, 10);
            foreach (byte[] bs in list)
            {
                // 偏移10个字节，逐个发送处理
                byte[] buffer = bs;

                // A piece whose SendCommand is not accepted is skipped without returning, but
                // okCount then falls short of list.Count and the method returns false at the end.
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_TIME_GROUP_CODE, 1, 10))
                {
                    if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                        return false;

                    if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                        return false;

                    if (!Zd2911Utils.GetResponseCode(buffer, 8))
                        return false;
                    okCount++;
                }
            }
            if (okCount == list.Count)
                res = true;
            return res;
        }

        /// <summary>
        /// Reads GroupTimeCount entries one at a time, requesting group i+1, and packs each into a
        /// 10-byte slot: group number in byte 0, byte 1 zero, reply bytes 10–17 in bytes 2–9.
        /// groups must hold at least GroupTimeCount * 10 bytes.
        /// </summary>
        private bool GetGroupTime(ref byte[] groups)
        {
            bool res = false;
            int okCount = 0;
            for (int i = 0; i < Zd2911Utils.GroupTimeCount; i++)
            {
                byte[] isGet = new byte[10];
                isGet[0] = (byte)(i + 1);
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_TIME_GROUP_CODE, 1, 10))
                {
                    if (1 != DeviceComm.SendData(ref isGet, isGet.Length))
                        return false;

                    if (1 != DeviceComm.RecData(ref isGet, isGet.Length))
                        return false;

                    if (!Zd2911Utils.GetResponseCode(isGet, 8))
                        return false;

                    byte[] dt = new byte[10];
                    dt[0] = (byte)(i + 1);
                    Array.Copy(isGet, 10, dt, 2, 8);
                    // The slot position is fixed by i, so group 3 (i = 2) lands in bytes 20–29 of
                    // groups.
                    Array.Copy(dt, 0, groups, i * 10, dt.Length);
                    okCount++;
                }
            }
            if (okCount == Zd2911Utils.GroupTimeCount)
                res = true;
            return res;
        }

        /// <summary>
        /// Writes a 1260-byte time-zone table as 210 six-byte entries, one command each, succeeding
        /// only when every entry is acknowledged.
        /// </summary>
        private bool SetTimeZone(ref byte[] zones)
        {
            bool res = false;
            if (zones.Length != 1260) return false;
            // 返回命令成功计数

            int okCount = 0;
            List<byte[]> list = Zd2911Utils.GetArrayList(zones, 6);
            foreach (byte[] bs in list)
            {
                // 偏移6个字节，逐个发送处理
                byte[] buffer = bs;

                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_TIME_ZONE_CODE, 1, 6))
                {
                    if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                        return false;

                    if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                        return false;

                    if (!Zd2911Utils.GetResponseCode(buffer, 8))
                        return false;

                    okCount++;
                }
            }
            if (okCount == list.Count)
                res = true;
            return res;
        }

        /// <summary>
        /// Requests every zone numbered from 1 for every weekday index j from 0, storing 6-byte
        /// entries of zone number, weekday and reply bytes 10–13. zones must hold TimeZoneCount *
        /// TimeZoneWeekCount * 6 bytes.
        /// </summary>
        private bool GetTimeZone(ref byte[] zones)
        {
            bool res = false;
            int okCount = 0;
            for (int i = 0; i < Zd2911Utils.TimeZoneCount; i++)
            {
                for (int j = 0; j < Zd2911Utils.TimeZoneWeekCount; j++)
                {
                    byte[] isGet = new byte[6];
                    isGet[0] = (byte)(i + 1);
                    isGet[1] = (byte)j;
                    if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_TIME_ZONE_CODE, 1, 6))
                    {
                        if (1 != DeviceComm.SendData(ref isGet, isGet.Length))
                            return false;

                        if (1 != DeviceComm.RecData(ref isGet, isGet.Length))
                            return false;

                        if (!Zd2911Utils.GetResponseCode(isGet, 8))
                            return false;

                        byte[] zn = new byte[6];
                        zn[0] = (byte)(i + 1);
                        zn[1] = (byte)j;
                        Array.Copy(isGet, 10, zn, 2, 4);
                        // Entries are placed by okCount rather than by i and j, so they fill
                        // consecutively in request order; a skipped request shifts later entries,
                        // and the final count check then returns false.
                        Array.Copy(zn, 0, zones, okCount * 6, zn.Length);
                        okCount++;
                    }
                }
            }
            if (okCount == Zd2911Utils.TimeZoneCount * Zd2911Utils.TimeZoneWeekCount)
                res = true;
            return res;
        }

        /// <summary>
        /// Sends the caller's parameter bytes unchanged with the device-parameter code; their
        /// content and length are entirely up to the caller.
        /// </summary>
        private bool SetSysParam(ref byte[] param)
        {
            bool res = false;
            // 发送结束常信息
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_DEVICE_PARAM_CODE, 1, 8))
            {
                if (1 != DeviceComm.SendData(ref param, param.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref param, param.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(param, 8);
            }
            return res;
        }

        /// <summary>
        /// Same exchange as SetSysParam but with the device-status code; door control and power-off
        /// both arrive here.
        /// </summary>
        private bool SetDeviceParam(ref byte[] param)
        {
            bool res = false;
            // 发送结束常信息
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_DEVICE_STATUS_CODE, 1, 8))
            {
                if (1 != DeviceComm.SendData(ref param, param.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref param, param.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(param, 8);
            }
            return res;
        }

        /// <summary>
        /// Sends the caller's request bytes, and only after a good response code replaces param
        /// with a new 4-byte array taken from reply bytes 10–13.
        /// </summary>
        private bool GetSysParam(ref byte[] param)
        {
            bool res = false;
            byte[] param4 = new byte[4];
            // 发送结束常信息
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_DEVICE_PARAM_CODE, 1, 4))
            {
                if (1 != DeviceComm.SendData(ref param, param.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref param, param.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(param, 8))
                    return false;
                Array.Copy(param, 10, param4, 0, param4.Length);
                param = param4;
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Sends a single zero byte with the initialize command and returns the response code.
        /// </summary>
        private bool InitDevice()
        {
            bool res = false;
            byte[] param = new byte[1];
            // 发送结束常信息
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_INIT_DEVICE_CODE, 1, 0))
            {
                if (1 != DeviceComm.SendData(ref param, param.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref param, param.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(param, 8);
            }
            return res;
        }

        /// <summary>
        /// Builds a request of the 4-byte parameter index written twice, then the value bytes from
        /// GetSysLongParamBytes, in a buffer of 8 plus GetSysLongParamSize bytes. Example: a
        /// parameter whose size is 64 gives a 72-byte request with the value starting at byte 8.
        /// </summary>
        private bool SetSysLongParam(int paramIndex, string title)
        {
            bool res = false;

            byte[] titleType = BitConverter.GetBytes(paramIndex);
            // The converted value must not be longer than the size GetSysLongParamSize reports, or
            // the Array.Copy below throws; a shorter value leaves the remaining bytes zero.
            byte[] titleValue = Zd2911Utils.GetSysLongParamBytes(paramIndex, title);
            // 发送要修改的项目的长度
            int titleLen = Zd2911Utils.GetSysLongParamSize(paramIndex);
            // 数据缓冲区
            byte[] data = new byte[2 * titleType.Length + titleLen];
            // 参数序号字典
            Array.Copy(titleType, 0, data, 0, titleType.Length);
            // 参数序号字典
            Array.Copy(titleType, 0, data, titleType.Length, titleType.Length);
            // 型号值
            Array.Copy(titleValue, 0, data, 2 * titleType.Length, titleValue.Length);
            // 发送结束常信息
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_DEVICE_LONG_PARAM_CODE, 0, (ulong)data.Length))
            {
                if (1 != DeviceComm.SendBigData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);
            }
            return res;
        }

        /// <summary>
        /// Two-stage read: the 4-byte index is sent and acknowledged through RecData, then
        /// RecBigData brings the value, which GetSysLongParamValue decodes using the expected size
        /// for this index.
        /// </summary>
        private bool GetSysLongParam(int paramIndex, ref string title)
        {
            bool res = false;
            // 发送要获取的项目的长度
            int titleLen = Zd2911Utils.GetSysLongParamSize(paramIndex);
            // 发送结束常信息
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_DEVICE_LONG_PARAM_CODE, 0, 4))
            {
                byte[] data = BitConverter.GetBytes(paramIndex);
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                // The acknowledgment and the value arrive as separate receives, so skipping this
                // second receive would leave the value unread on the link.
                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;

                // 解析结果数据到title
                title = Zd2911Utils.GetSysLongParamValue(paramIndex, data, titleLen);
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Asks where the not-yet-downloaded records of one log type lie; the reply holds start and
        /// end positions as 32-bit ints at offsets 10 and 14, and the callers treat -1 in either as
        /// having no records.
        /// </summary>
        private bool GetNewLogPosition(RecordType logType, ref int startPos, ref int endPos)
        {
            bool res = false;
            byte[] data = new byte[1];
            data[0] = (byte)logType;

            //获取未下载日志起始和结束位置
            // 发送结束常信息
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_NEW_LOG_POS_CODE, 1, 2))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                startPos = BitConverter.ToInt32(data, 10);
                endPos = BitConverter.ToInt32(data, 14);
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Same as GetNewLogPosition but for a date range: a type byte, then start and end dates
        /// each as year minus 2000, month and day. date must hold at least two entries, and only
        /// their date parts are sent.
        /// </summary>
        private bool GetHistoryLogPosition(RecordType logType, List<DateTime> date, ref int startPos, ref int endPos)
        {
            bool res = false;
            // 数据缓冲区
            byte[] data = new byte[7];
            data[0] = (byte)logType;
            data[1] = (byte)(date[0].Year - 2000);
            data[2] = (byte)date[0].Month;
            data[3] = (byte)date[0].Day;
            data[4] = (byte)(date[1].Year - 2000);
            data[5] = (byte)date[1].Month;
            data[6] = (byte)date[1].Day;

            //获取指定日期段内历史日志起始和结束位置
            // 发送结束常信息
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_HIS_LOG_POS_CODE, 1, 7))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                startPos = BitConverter.ToInt32(data, 10);
                endPos = BitConverter.ToInt32(data, 14);
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Downloads records startPos through endPos inclusive for one log type. The 10-byte
        /// request holds start (0–3), end (4–7), type (8) and clear flag (9); after the
        /// acknowledgment, RecBigData returns the records from offset 10, and buffer is replaced
        /// with an array sized exactly for the range.
        /// </summary>
        private bool UpLogData(RecordType logType, byte clearNewLog, uint startPos, uint endPos, ref byte[] buffer)
        {
            bool res = false;
            // 数据缓冲区
            byte[] data = new byte[10];
            byte[] uiStart = BitConverter.GetBytes(startPos);
            byte[] uiEnd = BitConverter.GetBytes(endPos);
            // 起始行
            Array.Copy(uiStart, 0, data, 0, (uint)uiStart.Length);
            // 终止行
            Array.Copy(uiEnd, 0, data, 4, (uint)uiEnd.Length);
            //日志类型
            data[8] = (byte)logType;
            data[9] = clearNewLog;

            //上传日志数据
            // 发送结束常信息
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_UP_LOG_DATA_CODE, 1, 10))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;

                if (RecordType.ManagementLog == logType)
                {
                    // Management records are 28 bytes and all others 16; for example positions 200
                    // to 299 give 100 records, 2800 bytes here or 1600 bytes for the other types,
                    // and the reply must contain that many bytes after offset 10.
                    buffer = new byte[(endPos - startPos + 1) * 28];
                    Array.Copy(data, 10, buffer, 0, buffer.Length);
                }
                else
                {
                    buffer = new byte[(endPos - startPos + 1) * 16];
                    Array.Copy(data, 10, buffer, 0, buffer.Length);
                }
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Downloads all new records of a type into gSLog or gGLog in requests of 100 records, with
        /// the clear flag only on the final request. Example: start 0 and end 249 give 250 records,
        /// so 0–99 and 100–199 go with flag 0 and 200–249 with flag 1; with exactly 300 records the
        /// third full request carries the flag.
        /// </summary>
        private bool UpNewLogData(RecordType logType, ref int logCount)
        {
            bool res = false;
            int startPos = 0, endPos = 0, num;
            byte clearNewLog = 0;

            res = GetNewLogPosition(logType, ref startPos, ref endPos);
            // A failed position query, or -1 for either position, reports false with logCount set
            // to 0.
            if (!res || -1 == startPos || -1 == endPos)
            {
                logCount = 0;
                return false;
            }
            int k = 0;
            // Positions are inclusive, so the count is end minus start plus one.
            logCount = endPos - startPos + 1;
            if (0 == logCount) return false;

            #region 分包逻辑处理

            int iPacketCount = logCount / 100;

            if (RecordType.ManagementLog == logType)
            {
                // Holds 1000 management records of 28 bytes, the most one download can stage.
                gSLog = new byte[28000];
                for (num = 0; num < iPacketCount; num++)
                {
                    // When the count is an exact multiple of 100 there is no tail request, so the
                    // last full request must carry the clear flag itself.
                    if ((iPacketCount - 1) == num && 0 == logCount % 100)
                    {
                        clearNewLog = 1;
                    }

                    // UpLogData replaces bytes with an array sized from the requested range, so
                    // the size computed here does not decide how much is copied into gSLog.
                    int data_size = ((startPos + ((num + 1) * 100) - 1) - startPos + (num * 100) + 1) * 28;
                    byte[] bytes = new byte[data_size];
                    res = UpLogData(logType, clearNewLog, (uint)(startPos + (num * 100)), (uint)(startPos + ((num + 1) * 100) - 1), ref bytes);
                    if (!res) return false;
                    // k counts records already stored, so each batch lands directly after the
                    // previous one in the staging buffer.
                    Array.Copy(bytes, 0, gSLog, k * 28, bytes.Length);
                    k += 100;
                }
                // 最后有99条、或者小于99条记录
                if ((logCount % 100) > 0)
                {
                    int data_size = ((startPos + (num * 100) + logCount % 100) - startPos + (num * 100) + 1) * 28;

                    byte[] bytes = new byte[data_size];
                    // The tail request passes 1 directly, so a partial final batch carries the
                    // clear flag.
                    res = UpLogData(logType, 1, (uint)(startPos + (num * 100)), (uint)(startPos + (num * 100) + logCount % 100 - 1), ref bytes);
                    if (!res) return false;
                    Array.Copy(bytes, 0, gSLog, k * 28, bytes.Length);
                }
            }
            else
            {
                // Holds 100000 records of 16 bytes, shared by attendance and exception logs.
                gGLog = new byte[1600000];
                for (num = 0; num < iPacketCount; num++)
                {
                    if ((iPacketCount - 1) == num && 0 == logCount % 100)
                    {
                        clearNewLog = 1;
                    }
                    int data_size = ((startPos + ((num + 1) * 100) - 1) - startPos + (num * 100)) * 16;
                    byte[] bytes = new byte[data_size];
                    res = UpLogData(logType, clearNewLog, (uint)(startPos + (num * 100)), (uint)(startPos + ((num + 1) * 100) - 1), ref bytes);
                    if (!res) return false;
                    Array.Copy(bytes, 0, gGLog, k * 16, bytes.Length);
                    k += 100;
                }
                // 最后有99条、或者小于99条记录
                if ((logCount % 100) > 0)
                {
                    int data_size = ((startPos + (num * 100) + logCount % 100) - startPos + (num * 100) - 1) * 16;

                    byte[] bytes = new byte[data_size];
                    res = UpLogData(logType, 1, (uint)(startPos + (num * 100)), (uint)(startPos + (num * 100) + logCount % 100 - 1), ref bytes);
                    if (!res) return false;
                    Array.Copy(bytes, 0, gGLog, k * 16, bytes.Length);
                }
            }

            #endregion
            // Recomputed from the same positions, so the caller gets the same count set earlier.
            logCount = endPos - startPos + 1;
            return res;
        }

        /// <summary>
        /// Like UpNewLogData but for a date range, and the caller's clearNewLog goes unchanged with
        /// every request. For attendance and exception logs a failed full batch is retried up to
        /// ten more times and a failed tail once more; management batches are not retried.
        /// </summary>
        private bool UpHistoryLogData(RecordType logType, byte clearNewLog, List<DateTime> date, ref int logCount)
        {
            bool res = false;
            int startPos = 0, endPos = 0;
            res = GetHistoryLogPosition(logType, date, ref startPos, ref endPos);
            if (!res || -1 == startPos || -1 == endPos)
            {
                logCount = 0;
                return false;
            }
            int num;
            int k = 0;
            logCount = endPos - startPos + 1;
            if (0 == logCount) return false;

            #region 分包逻辑处理

            // Integer division: 250 records give two full batches, with the 50 left over sent by
            // the tail step below.
            int iPacketCount = logCount / 100;
            if (RecordType.ManagementLog == logType)
            {
                gSLog = new byte[28000];
                for (num = 0; num < iPacketCount; num++)
                {
                    int data_size = ((startPos + ((num + 1) * 100) - 1) - startPos + (num * 100) + 1) * 28;
                    byte[] bytes = new byte[data_size];
                    res = UpLogData(logType, clearNewLog, (uint)(startPos + (num * 100)), (uint)(startPos + ((num + 1) * 100) - 1), ref bytes);
                    if (!res) return false;
                    Array.Copy(bytes, 0, gSLog, k * 28, bytes.Length);
                    k += 100;
                }
                // 最后有99条、或者小于99条记录
                if ((logCount % 100) > 0)
                {
                    int data_size = ((startPos + (num * 100) + logCount % 100) - startPos + (num * 100) + 1) * 28;

                    byte[] bytes = new byte[data_size];
                    res = UpLogData(logType, clearNewLog, (uint)(startPos + (num * 100)), (uint)(startPos + (num * 100) + logCount % 100 - 1), ref bytes);
                    if (!res) return false;
                    Array.Copy(bytes, 0, gSLog, k * 28, bytes.Length);
                }
            }
            else
            {
                gGLog = new byte[1600000];
                for (num = 0; num < iPacketCount; num++)
                {
                    int data_size = ((startPos + ((num + 1) * 100) - 1) - startPos + (num * 100)) * 16;
                    byte[] bytes = new byte[data_size];
                    res = UpLogData(logType, clearNewLog, (uint)(startPos + (num * 100)), (uint)(startPos + ((num + 1) * 100) - 1), ref bytes);
                    if (!res)
                    {

                        for (int iCount = 0; iCount < 10; iCount++)
                        {
                            res = UpLogData(logType, clearNewLog, (uint)(startPos + (num * 100)), (uint)(startPos + ((num + 1) * 100) - 1), ref bytes);
                            if (res) break;
                        }
                        // After eleven failed attempts for one batch the download ends with false,
                        // leaving gGLog partly filled until the caller nulls it.
                        if (!res) return false;
                    }
                    Array.Copy(bytes, 0, gGLog, k * 16, bytes.Length);
                    k += 100;
                }
                // 最后有99条、或者小于99条记录
                if ((logCount % 100) > 0)
                {
                    int data_size = ((startPos + (num * 100) + logCount % 100) - startPos + (num * 100) - 1) * 16;

                    byte[] bytes = new byte[data_size];
                    res = UpLogData(logType, clearNewLog, (uint)(startPos + (num * 100)), (uint)(startPos + (num * 100) + logCount % 100 - 1), ref bytes);
                    if (!res)
                    {

                        res = UpLogData(logType, clearNewLog, (uint)(startPos + (num * 100)), (uint)(startPos + (num * 100) + logCount % 100 - 1), ref bytes);
                        if (!res) return false;
                    }
                    Array.Copy(bytes, 0, gGLog, k * 16, bytes.Length);
                }
            }

            #endregion

            logCount = endPos - startPos + 1;
            return res;
        }

        /// <summary>
        /// Fetches management records, new ones when newRecord[0] is true and otherwise the range
        /// in date with newRecord[1] as the clear flag, then decodes each 28-byte record from
        /// gSLog: DIN 0–7, MDIN 8–15, DN 16–17, verify 18, action 19, and year minus 2000, month,
        /// day, hour, minute, second in 20–25.
        /// </summary>
        private bool GetSuperLogData(List<bool> newRecord, List<DateTime> date, ref List<Record> recordList)
        {
            bool res = false;
            int recCount = 0;
            if (newRecord[0])
            {
                res = UpNewLogData(RecordType.ManagementLog, ref recCount);
            }
            else
            {
                // Convert.ToByte maps true to 1 and false to 0, the values UpLogData places in the
                // request's clear byte.
                byte state = Convert.ToByte(newRecord[1]);
                res = UpHistoryLogData(RecordType.ManagementLog, state, date, ref recCount);
            }
            if (!res)
            {
                // The staging buffer is released on failure as well as after parsing, so no stale
                // records carry over to the next call.
                gSLog = null;
                return false;
            }
            for (int i = 0; i < recCount; i++)
            {
                byte[] logRec = new byte[28];
                Array.Copy(gSLog, i * 28, logRec, 0, logRec.Length);
                Record record = new Record();
                record.DIN = BitConverter.ToUInt64(logRec, 0);
                record.MDIN = BitConverter.ToUInt64(logRec, 8);
                record.DN = BitConverter.ToUInt16(logRec, 16);
                record.Verify = logRec[18];
                record.Action = logRec[19];
                try
                {
                    // Impossible date bytes make the constructor throw; the record is still added,
                    // with DateTime.MinValue as its clock.
                    record.Clock = new DateTime(logRec[20] + 2000, logRec[21], logRec[22], logRec[23], logRec[24], logRec[25]);
                }
                catch
                {
                    record.Clock = DateTime.MinValue;
                }
                recordList.Add(record);
            }
            gSLog = null;
            if (recCount == recordList.Count) res = true;
            return res;
        }

        /// <summary>
        /// Sends a one-byte request to erase the management log and returns the response code.
        /// </summary>
        private bool EmptySuperLogData()
        {
            bool res = false;
            byte[] data = new byte[1];

            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_CLEAR_SLOG_CODE, 1, 0))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);
            }
            return res;
        }

        /// <summary>
        /// Counts management records without downloading them; the method returns true in every
        /// case, and a failed position query or a -1 position shows up only as a count of 0.
        /// </summary>
        private bool GetSuperLogCount(bool newRecord, List<DateTime> date, ref int recordCount)
        {
            bool res = false;
            int reStartPos = 0, reEndPos = 0;

            //获取日志起始和结束位置
            if (newRecord)
            {
                res = GetNewLogPosition(RecordType.ManagementLog, ref reStartPos, ref reEndPos);
            }
            else
            {
                res = GetHistoryLogPosition(RecordType.ManagementLog, date, ref reStartPos, ref reEndPos);
            }
            if (res && -1 != reStartPos && -1 != reEndPos)
                recordCount = reEndPos - reStartPos + 1;
            else
                recordCount = 0;
            res = true;
            return res;
        }

        /// <summary>
        /// Attendance-log counterpart of GetSuperLogData, decoding 16-byte records from gGLog with
        /// DIN in bytes 0–7 and the packed field in bytes 8–15.
        /// </summary>
        private bool GetGeneralLogData(List<bool> newRecord, List<DateTime> date, ref List<Record> recordList)
        {
            bool res = false;
            int recCount = 0;
            if (newRecord[0])
            {
                res = UpNewLogData(RecordType.AttRecordLog, ref recCount);
            }
            else
            {
                byte state = Convert.ToByte(newRecord[1]);
                res = UpHistoryLogData(RecordType.AttRecordLog, state, date, ref recCount);
            }
            if (!res)
            {
                gGLog = null;
                return false;
            }
            for (int i = 0; i < recCount; i++)
            {
                byte[] logRec = new byte[16];
                Array.Copy(gGLog, i * 16, logRec, 0, logRec.Length);
                Record record = new Record();
                record.DIN = BitConverter.ToUInt64(logRec, 0);
                ulong glValue = BitConverter.ToUInt64(logRec, 8);
                // YYYY(12)、MM(4)、DD(5)、Verify(2)、Action(5)、JobCode(4)、AntiPassback(4)，Dn(16)
                int logYear = Zd2911Utils.GetGLogYear(glValue);
                int logMonth = Zd2911Utils.GetGLogMonth(glValue);
                int logDay = Zd2911Utils.GetGLogDay(glValue);
                record.Verify = Zd2911Utils.GetGLogStatus(glValue);
                record.Action = Zd2911Utils.GetGLogAction(glValue);
                record.JobCode = Zd2911Utils.GetGLogJobCode(glValue);
                record.Antipassback = Zd2911Utils.GetGLogAntipassback(glValue);
                // The device number comes from the connected Device rather than from the record,
                // unlike GetRecordFromBinFile.
                record.DN = Device.DN;
                int logHour = Zd2911Utils.GetGLogHour(glValue);
                int logMinute = Zd2911Utils.GetGLogMinute(glValue);
                int logSecond = Zd2911Utils.GetGLogSencond(glValue);
                try
                {
                    // Invalid packed values make the constructor throw, and the record keeps
                    // DateTime.MinValue.
                    record.Clock = new DateTime(logYear, logMonth, logDay, logHour, logMinute, logSecond);
                }
                catch (Exception)
                {
                    record.Clock = DateTime.MinValue;
                }
                recordList.Add(record);
            }
            gGLog = null;
            if (recCount == recordList.Count) res = true;
            return res;
        }

        /// <summary>
        /// Exception-log counterpart of GetGeneralLogData with identical decoding; both use gGLog,
        /// so they must not run concurrently on one connection.
        /// </summary>
        private bool GetExceptionLogData(List<bool> newRecord, List<DateTime> date, ref List<Record> recordList)
        {
            bool res = false;
            int recCount = 0;
            if (newRecord[0])
            {
                res = UpNewLogData(RecordType.AttExRecordLog, ref recCount);
            }
            else
            {
                byte state = Convert.ToByte(newRecord[1]);
                res = UpHistoryLogData(RecordType.AttExRecordLog, state, date, ref recCount);
            }
            if (!res)
            {
                gGLog = null;
                return false;
            }
            for (int i = 0; i < recCount; i++)
            {
                byte[] logRec = new byte[16];
                Array.Copy(gGLog, i * 16, logRec, 0, logRec.Length);
                Record record = new Record();
                record.DIN = BitConverter.ToUInt64(logRec, 0);
                ulong glValue = BitConverter.ToUInt64(logRec, 8);
                // YYYY(12)、MM(4)、DD(5)、Verify(2)、Action(5)、JobCode(4)、AntiPassback(4)，Dn(16)
                int logYear = Zd2911Utils.GetGLogYear(glValue);
                int logMonth = Zd2911Utils.GetGLogMonth(glValue);
                int logDay = Zd2911Utils.GetGLogDay(glValue);
                record.Verify = Zd2911Utils.GetGLogStatus(glValue);
                record.Action = Zd2911Utils.GetGLogAction(glValue);
                record.JobCode = Zd2911Utils.GetGLogJobCode(glValue);
                record.Antipassback = Zd2911Utils.GetGLogAntipassback(glValue);
                record.DN = Device.DN;
                int logHour = Zd2911Utils.GetGLogHour(glValue);
                int logMinute = Zd2911Utils.GetGLogMinute(glValue);
                int logSecond = Zd2911Utils.GetGLogSencond(glValue);
                try
                {
                    record.Clock = new DateTime(logYear, logMonth, logDay, logHour, logMinute, logSecond);
                }
                catch (Exception)
                {
                    record.Clock = DateTime.MinValue;
                }
                recordList.Add(record);
            }
            gGLog = null;
            if (recCount == recordList.Count) res = true;
            return res;
        }

        /// <summary>
        /// Sends a one-byte request to erase the attendance log and returns the response code.
        /// </summary>
        private bool EmptyGeneralLogData()
        {
            bool res = false;
            byte[] data = new byte[1];

            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_CLEAR_GLOG_CODE, 1, 0))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);
            }
            return res;
        }

        /// <summary>
        /// Attendance counterpart of GetSuperLogCount: the bool is true in every case and failures
        /// appear as a count of 0.
        /// </summary>
        private bool GetGeneralLogCount(bool newRecord, List<DateTime> date, ref int recordCount)
        {
            bool res = false;
            int reStartPos = 0, reEndPos = 0;

            //获取日志起始和结束位置
            if (newRecord)
            {
                res = GetNewLogPosition(RecordType.AttRecordLog, ref reStartPos, ref reEndPos);
            }
            else
            {
                res = GetHistoryLogPosition(RecordType.AttRecordLog, date, ref reStartPos, ref reEndPos);
            }
            if (res && -1 != reStartPos && -1 != reEndPos)
                recordCount = reEndPos - reStartPos + 1;
            else
                recordCount = 0;
            res = true;
            return res;
        }

        /// <summary>
        /// Exception-log counterpart of GetSuperLogCount with the same always-true result.
        /// </summary>
        private bool GetExceptionLogCount(bool newRecord, List<DateTime> date, ref int recordCount)
        {
            bool res = false;
            int reStartPos = 0, reEndPos = 0;

            //获取日志起始和结束位置
            if (newRecord)
            {
                res = GetNewLogPosition(RecordType.AttExRecordLog, ref reStartPos, ref reEndPos);
            }
            else
            {
                res = GetHistoryLogPosition(RecordType.AttExRecordLog, date, ref reStartPos, ref reEndPos);
            }
            if (res && -1 != reStartPos && -1 != reEndPos)
                recordCount = reEndPos - reStartPos + 1;
            else
                recordCount = 0;
            res = true;
            return res;
        }

        /// <summary>
        /// Requests summaries for up to maxUserCount users; the 4-byte request carries maxUserCount
        /// in bytes 2–3 with bytes 0–1 zero. The first reply gives the user count at offset 10,
        /// then RecBigData1 delivers 12-byte entries from offset 12 that are copied into
        /// gSimpleUserInfo.
        /// </summary>
        private bool UpAllUserEnrollInfo(ushort maxUserCount, ref int userCount)
        {
            bool res = false;
            byte[] data = new byte[4];
            Array.Copy(BitConverter.GetBytes(maxUserCount), 0, data, 2, 2);
            //上传所有用户简要录入信息  
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_ALL_USER_ENROLL_INFO_CODE, 1, 4))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData1(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                // The count is read from the acknowledgment before the big receive replaces data
                // with the entry payload.
                userCount = BitConverter.ToUInt16(data, 10);
                //判断数据长度  
                if (1 != DeviceComm.RecBigData1(ref data, data.Length))
                    return false;

                // Sized for maxUserCount entries; the device's userCount must not exceed it, or
                // the copy below throws.
                gSimpleUserInfo = new byte[maxUserCount * 12];
                Array.Copy(data, 12, gSimpleUserInfo, 0, userCount * 12);
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Turns the staged summaries into User objects, each with one Enroll: DIN from bytes 0–7,
        /// enroll type from the 16-bit value at 8–9, privilege from byte 10. Zero users counts as
        /// failure, and userList is appended to, so the caller should pass an empty list for the
        /// final count check to hold.
        /// </summary>
        public bool GetUserEnrollInfo(ushort maxUserCount, ref List<User> userList)
        {
            bool res = false;
            int userCount = 0;
            res = UpAllUserEnrollInfo(maxUserCount, ref userCount);
            if (!res || 0 == userCount)
            {
                gSimpleUserInfo = null;
                return false;
            }
            for (int i = 0; i < userCount; i++)
            {
                byte[] logRec = new byte[12];
                Array.Copy(gSimpleUserInfo, i * 12, logRec, 0, logRec.Length);
                User user = new User();
                user.Enrolls = new List<Enroll>();
                Enroll enroll = new Enroll();
                user.DIN = BitConverter.ToUInt64(logRec, 0);
                enroll.DIN = user.DIN;
                enroll.EnrollType = (EnrollType)BitConverter.ToUInt16(logRec, 8);
                user.Privilege = logRec[10];
                user.Enrolls.Add(enroll);
                userList.Add(user);
            }
            gSimpleUserInfo = null;
            if (userCount == userList.Count) res = true;
            return res;
        }

        /// <summary>
        /// Fetches one user's summary; the reply carries the enroll type at offset 22 and privilege
        /// at offset 24, while the DIN is taken from the argument rather than the reply.
        /// </summary>
        private bool GetUserEnrollInfoByUserID(ulong userID, ref User user)
        {
            bool res = false;
            //字节转换  
            byte[] data = BitConverter.GetBytes(userID);

            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_USER_INFO_BY_ID_CODE, 1, 8))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                user.Enrolls = new List<Enroll>();
                Enroll enroll = new Enroll();
                user.DIN = Convert.ToUInt64(userID);
                enroll.DIN = user.DIN;
                enroll.EnrollType = (EnrollType)BitConverter.ToUInt16(data, 22);
                user.Privilege = data[24];
                user.Enrolls.Add(enroll);
                res = true;
            }
            return res;
        }

        /// <summary>
        /// userID 0 selects the clear-all command with a declared length of 0, although the 8-byte
        /// zero buffer is still passed to SendData; any other ID is sent as 8 bytes with the
        /// single-user clear command.
        /// </summary>
        private bool EmptyUserEnrollInfo(ulong userID)
        {
            bool res = false;
            byte[] data = new byte[8];
            ulong length = 0;
            ZdDeviceCommand cmd;
            if (0 == userID)
            {
                cmd = ZdDeviceCommand.CMD2911_CLEAR_ALL_USER_CODE;
            }
            else
            {
                length = 8;
                //字节转换  
                data = BitConverter.GetBytes(userID);
                cmd = ZdDeviceCommand.CMD2911_CLEAR_USER_CODE;
            }
            if (1 == DeviceComm.SendCommand(cmd, 1, length))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);
            }
            return res;
        }

        /// <summary>
        /// Sends the caller's bytes unchanged as the new MAC address, declaring their length to
        /// SendCommand.
        /// </summary>
        private bool SetMacAddress(byte[] macAddress)
        {
            bool res = false;
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_MAC_ADDRESS_CODE, 1, (ulong)macAddress.Length))
            {
                if (1 != DeviceComm.SendData(ref macAddress, macAddress.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref macAddress, macAddress.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(macAddress, 8);
            }
            return res;
        }

        /// <summary>
        /// Copies reply bytes starting at offset 10 into the caller's array, as many as it holds,
        /// so a 6-byte array receives the address.
        /// </summary>
        private bool GetMacAddress(ref byte[] macAddress)
        {
            bool res = false;
            byte[] data = new byte[6];
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_MAC_ADDRESS_CODE, 1, 0))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                Array.Copy(data, 10, macAddress, 0, macAddress.Length);
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Reads device counters: 16-bit counts at reply offsets 10, 12, 14, 16 and 18 into
        /// status[0..4], 32-bit counts at 20, 24, 28 and 32 into status[5..8], and a tenth 32-bit
        /// count at 36 only when the reply is longer than 40 bytes. status needs at least ten
        /// slots.
        /// </summary>
        private bool GetDeviceStatus(ref uint[] status)
        {
            bool res = false;
            byte[] buf = new byte[18];
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_ENROLL_INFO_CODE, 0, 0))
            {
                if (1 != DeviceComm.SendBigData(ref buf, buf.Length))
                    return false;

                if (1 != DeviceComm.RecBigData(ref buf, buf.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(buf, 8))
                    return false;

                // 用户数
                status[0] = BitConverter.ToUInt16(buf, 10);
                // Pwd用户数
                status[1] = BitConverter.ToUInt16(buf, 12);
                // Fp用户数
                status[2] = BitConverter.ToUInt16(buf, 14);
                // Card用户数
                status[3] = BitConverter.ToUInt16(buf, 16);
                // 管理员数
                status[4] = BitConverter.ToUInt16(buf, 18);
                // 管理记录数
                status[5] = BitConverter.ToUInt32(buf, 20);
                // 出入记录数
                status[6] = BitConverter.ToUInt32(buf, 24);
                // 考勤记录数
                status[7] = BitConverter.ToUInt32(buf, 28);
                // 异常记录数
                status[8] = BitConverter.ToUInt32(buf, 32);
                // 人脸记录数

                if (buf.Length > 40)
                {
                    try
                    {
                        status[9] = BitConverter.ToUInt32(buf, 36);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // A reply of 40 bytes or fewer sets the tenth counter to 0.
                    status[9] = 0;
                }
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Writes three 14-byte attendance time zones, each with two exchanges under the same code:
        /// first a 2-byte length of 14 through SendData, then the entry through SendBigData. Only
        /// the second exchange's success counts toward okCount.
        /// </summary>
        private bool SetAttendTimeZone(ref byte[] data)
        {
            bool res = false;
            int okCount = 0;
            if (data.Length != 42) return false;
            List<byte[]> list = Zd2911Utils.GetArrayList(data, 14);
            foreach (byte[] bs in list)
            {
                // 偏移3条14字节的考勤时间表，每个固定14字节长度
                byte[] buffer = bs;
                byte[] len = BitConverter.GetBytes((ushort)14);
                // If this length announcement is not accepted, the entry itself is still attempted
                // by the next exchange.
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_AT_TIME_ZONE_CODE, 1, 2))
                {
                    if (1 != DeviceComm.SendData(ref len, len.Length))
                        return false;

                    if (1 != DeviceComm.RecData(ref len, len.Length))
                        return false;

                    if (!Zd2911Utils.GetResponseCode(len, 8))
                        return false;
                }
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_AT_TIME_ZONE_CODE, 0, 14))
                {
                    if (1 != DeviceComm.SendBigData(ref buffer, buffer.Length))
                        return false;

                    if (1 != DeviceComm.RecBigData(ref buffer, buffer.Length))
                        return false;

                    if (!Zd2911Utils.GetResponseCode(buffer, 8))
                        return false;
                    okCount++;
                }
            }
            if (okCount == list.Count)
                res = true;
            return res;
        }

        /// <summary>
        /// Reads MaxAttendTimeZoneCount zones numbered from 1; each 14-byte slot at i * 14 gets the
        /// 2-byte zone number followed by 12 reply bytes from offset 12, so data must hold
        /// MaxAttendTimeZoneCount * 14 bytes.
        /// </summary>
        private bool GetAttendTimeZone(ref byte[] data)
        {
            bool res = false;
            int okCount = 0;
            //发送获取考勤时间段命令 发送2个字节 1-3号考勤时间段
            for (int i = 0; i < Zd2911Utils.MaxAttendTimeZoneCount; i++)
            {
                //时间段号从1开始
                byte[] bytes = BitConverter.GetBytes((ushort)(i + 1));
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_AT_TIME_ZONE_CODE, 1, 2))
                {
                    if (1 != DeviceComm.SendData(ref bytes, bytes.Length))
                        return false;

                    if (1 != DeviceComm.RecData(ref bytes, bytes.Length))
                        return false;

                    if (!Zd2911Utils.GetResponseCode(bytes, 8))
                        return false;

                    //接收考勤时间段数据
                    if (1 != DeviceComm.RecBigData(ref bytes, bytes.Length))
                        return false;

                    //考勤时间段集合为 考勤时间段号[2]+一天时段时间[12]  而此处返回的 除去返回的标识外 均为一天时段时间[12]
                    //需要将时间段号补齐 共计14字节
                    byte[] dt = new byte[14];
                    Array.Copy(BitConverter.GetBytes((ushort)(i + 1)), 0, dt, 0, 2);
                    Array.Copy(bytes, 12, dt, 2, 12);
                    Array.Copy(dt, 0, data, i * dt.Length, dt.Length);
                    okCount++;
                }
            }
            if (okCount == Zd2911Utils.MaxAttendTimeZoneCount)
                res = true;
            return res;
        }

        /// <summary>
        /// Writes a 300-byte holiday table as thirty 10-byte entries, one command each, succeeding
        /// only when every entry is acknowledged.
        /// </summary>
        private bool SetHoliday(ref byte[] data)
        {
            bool res = false;
            int okCount = 0;
            if (data.Length != 300) return false;

            List<byte[]> list = Zd2911Utils.GetArrayList(data, 10);
            foreach (byte[] bs in list)
            {
                byte[] hoday = bs;
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_HOLIDAY_CODE, 1, 10))
                {
                    if (1 != DeviceComm.SendData(ref hoday, hoday.Length))
                        return false;

                    if (1 != DeviceComm.RecData(ref hoday, hoday.Length))
                        return false;

                    if (!Zd2911Utils.GetResponseCode(hoday, 8))
                        return false;
                    okCount++;
                }
            }
            if (okCount == list.Count)
                res = true;
            return res;
        }

        /// <summary>
        /// Reads MaxHolidayCount holidays; the 2-byte request carries the holiday number in byte 0,
        /// and each 10-byte slot gets that number, a zero byte, then reply bytes 10–17. data must
        /// hold MaxHolidayCount * 10 bytes.
        /// </summary>
        private bool GetHoliday(ref byte[] data)
        {
            bool res = false;
            int okCount = 0;
            for (int i = 0; i < Zd2911Utils.MaxHolidayCount; i++)
            {
                byte[] hoday = new byte[2];
                hoday[0] = (byte)(i + 1);
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_HOLIDAY_CODE, 1, 2))
                {
                    if (1 != DeviceComm.SendData(ref hoday, hoday.Length))
                        return false;

                    if (1 != DeviceComm.RecData(ref hoday, hoday.Length))
                        return false;

                    if (!Zd2911Utils.GetResponseCode(hoday, 8))
                        return false;

                    byte[] dt = new byte[10];
                    dt[0] = (byte)(i + 1);
                    Array.Copy(hoday, 10, dt, 2, 8);
                    Array.Copy(dt, 0, data, i * 10, dt.Length);
                    okCount++;
                }
            }
            if (okCount == Zd2911Utils.MaxHolidayCount)
                res = true;
            return res;
        }

        /// <summary>
        /// Writes a 144-byte valid-attendance-time table as 24 six-byte entries, one command each,
        /// in the layout GetValidAtTime builds.
        /// </summary>
        private bool SetValidAtTime(ref byte[] data)
        {
            bool res = false;
            int okCount = 0;
            if (144 != data.Length) return false;
            List<byte[]> list = Zd2911Utils.GetArrayList(data, 6);
            foreach (byte[] bs in list)
            {
                byte[] vt = bs;
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_VALID_AT_TIME_CODE, 1, 8))
                {

                    if (1 != DeviceComm.SendData(ref vt, vt.Length))
                        return false;

                    if (1 != DeviceComm.RecData(ref vt, vt.Length))
                        return false;

                    if (!Zd2911Utils.GetResponseCode(vt, 8))
                        return false;
                    okCount++;
                }
            }
            if (okCount == list.Count)
                res = true;
            return res;
        }

        /// <summary>
        /// Reads MaxValidAttendTimeCount entries for one type; the request bytes are the type and
        /// the entry number from 1, and each 6-byte slot holds those two bytes followed by reply
        /// bytes 10–13.
        /// </summary>
        private bool GetValidAtTime(int type, ref byte[] data)
        {
            bool res = false;
            int okCount = 0;
            for (int i = 0; i < Zd2911Utils.MaxValidAttendTimeCount; i++)
            {
                byte[] vt = new byte[2];
                vt[0] = (byte)type;
                vt[1] = (byte)(i + 1);
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_VALID_AT_TIME_CODE, 1, 2))
                {
                    if (1 != DeviceComm.SendData(ref vt, vt.Length))
                        return false;

                    if (1 != DeviceComm.RecData(ref vt, vt.Length))
                        return false;

                    if (!Zd2911Utils.GetResponseCode(vt, 8))
                        return false;

                    byte[] dt = new byte[6];
                    dt[0] = (byte)type;
                    dt[1] = (byte)(i + 1);
                    Array.Copy(vt, 10, dt, 2, 4);
                    Array.Copy(dt, 0, data, i * dt.Length, dt.Length);
                    okCount++;
                }
            }
            if (okCount == Zd2911Utils.MaxValidAttendTimeCount)
                res = true;
            return res;
        }

        /// <summary>
        /// The whole sound transfer, including any chunking, is left to DeviceComm.UploadSoundData;
        /// only a return of 1 counts as success.
        /// </summary>
        private bool UploadSound(int soundType, int offSet, byte[] buffer)
        {
            bool res = false;
            if (1 == DeviceComm.UploadSoundData(soundType, offSet, buffer))
            {
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Stores a user name in a 32-byte request: DIN in bytes 0–7 and the UTF-16 name
        /// zero-padded in bytes 8–31. Null or empty names, and names over 24 encoded bytes (12
        /// UTF-16 code units), return false without traffic.
        /// </summary>
        private bool SetUserName(User user)
        {
            bool res = false;
            if (string.IsNullOrEmpty(user.UserName)) return false;

            byte[] DIN = BitConverter.GetBytes(user.DIN);
            byte[] userName = Encoding.Unicode.GetBytes(user.UserName);
            if (userName.Length > 24) return false;

            int length = 32;
            // 初始化数据
            byte[] data = new byte[length];
            // 用户号 uint64 
            Array.Copy(DIN, 0, data, 0, DIN.Length);
            // 用户名 uint8[24]
            Array.Copy(userName, 0, data, 8, userName.Length);

            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_USER_NAME_CODE, 0, (ulong)length))
            {
                if (1 != DeviceComm.SendBigData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);
            }
            return res;
        }

        /// <summary>
        /// After the acknowledgment, RecBigData brings the record; the name is the 24 bytes from
        /// offset 12, decoded as UTF-16 with NUL characters removed, so a 5-character name comes
        /// back as 5 characters.
        /// </summary>
        private bool GetUserName(ref User user)
        {
            bool res = false;
            byte[] data = BitConverter.GetBytes(user.DIN);
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_USER_NAME_CODE, 1, 8))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;


                user.UserName = Encoding.Unicode.GetString(data, 12, 24).Replace("\0", "");
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Stores the user's Comment as extension info in a 44-byte request: DIN in bytes 0–7 and
        /// up to 36 UTF-16 bytes (18 code units) from byte 8; empty or longer comments return false
        /// without traffic.
        /// </summary>
        private bool SetUserExtInfo(User user)
        {
            bool res = false;
            if (string.IsNullOrEmpty(user.Comment)) return false;

            byte[] DIN = BitConverter.GetBytes(user.DIN);
            byte[] extInfor = Encoding.Unicode.GetBytes(user.Comment);
            if (extInfor.Length > 36) return false;

            int length = 44;
            // 初始化数据
            byte[] data = new byte[length];
            // 用户号 uint64 
            Array.Copy(DIN, 0, data, 0, DIN.Length);
            // 扩展信息 uint8[36]
            Array.Copy(extInfor, 0, data, 8, extInfor.Length);

            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_USER_EXT_INFO_CODE, 0, (ulong)length))
            {
                if (1 != DeviceComm.SendBigData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);
            }
            return res;
        }

        /// <summary>
        /// Reads the extension info back from the 36 bytes at offset 12 of the big-data reply,
        /// dropping NUL characters.
        /// </summary>
        private bool GetUserExtInfo(ref User user)
        {
            bool res = false;
            byte[] data = BitConverter.GetBytes(user.DIN);
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_USER_EXT_INFO_CODE, 1, 8))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;


                user.Comment = Encoding.Unicode.GetString(data, 12, 36).Replace("\0", "");
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Sends a 10-byte request: DIN, privilege narrowed to one byte, then a reserved zero byte.
        /// </summary>
        private bool SetUserRole(User user)
        {
            bool res = false;

            // UserID即DIN转换为byte并新增两个字节即用户角色和保留信息
            byte[] DIN = BitConverter.GetBytes(user.DIN);

            int length = DIN.Length + 2;
            byte[] data = new byte[length];
            Array.Copy(DIN, 0, data, 0, DIN.Length);
            data[8] = (byte)user.Privilege;
            data[9] = 0;
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_USER_ROLE_CODE, 1, (ulong)length))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);
            }
            return res;
        }

        /// <summary>
        /// Serializes the user's access settings with Zd2911Utils.ConvertUserInfoToBytes and sends
        /// them as big data; the acknowledgment is read with RecData.
        /// </summary>
        private bool SetUserAccess(User user)
        {
            bool res = false;
            // 用户属性结构体转换为字节数组，此数组为用户存储结构体
            byte[] data = Zd2911Utils.ConvertUserInfoToBytes(user);
            //设置某用户出入通讯权限信息
            // 发送结束常信息
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_USER_AC_INFO_CODE, 0, (ulong)data.Length))
            {
                // 发送长数据
                if (1 != DeviceComm.SendBigData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);
            }
            return res;
        }

        /// <summary>
        /// Reads a user's access settings; after the response check, the 12 bytes at reply offset
        /// 10 go to ConvertBytesToUserInfo, whose failure makes the method return false.
        /// </summary>
        private bool GetUserAccess(ref User user)
        {
            bool res = false;
            byte[] data = BitConverter.GetBytes(user.DIN);
            // 发送结束常信息
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_USER_AC_INFO_CODE, 0, 8))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                // data为设备返回的结果数据
                byte[] acInfo = new byte[12];
                Array.Copy(data, 10, acInfo, 0, acInfo.Length);
                // 用户权限信息解析到user
                if (!Zd2911Utils.ConvertBytesToUserInfo(acInfo, ref user))
                    return false;
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Requests one fingerprint with a 9-byte request of DIN and fingerprint number, then
        /// RecBigData returns the template from offset 12. enroll.Fingerprint must already be
        /// allocated, either for one template or for a full per-user buffer.
        /// </summary>
        private bool ReadFingerprintData(ref Enroll enroll, int fpNum)
        {
            bool res = false;

            byte[] DIN = BitConverter.GetBytes(enroll.DIN);

            int length = 9;
            // 数据缓冲区
            byte[] data = new byte[length];
            Array.Copy(DIN, 0, data, 0, DIN.Length);
            data[8] = (byte)fpNum;
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_READ_FP_DATA_CODE, 1, (ulong)length))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;

                // 整个用户的指纹缓冲区(10*502)按指纹号存放，与WriteFingerprintData一致；单个指纹缓冲区(502)放在开头
                Array.Copy(data, 12, enroll.Fingerprint, enroll.Fingerprint.Length == Zd2911Utils.MaxFingerprintLength ? 0 : fpNum * Zd2911Utils.MaxFingerprintLength, Zd2911Utils.MaxFingerprintLength);
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Fetches the user's face template into enroll.Fingerprint, MaxFaceLength bytes from reply
        /// offset 12; the array must be at least that long.
        /// </summary>
        private bool ReadFaceData(ref Enroll enroll)
        {
            bool res = false;
            byte[] data = BitConverter.GetBytes(enroll.DIN);
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD4900_GET_USER_FACE_CODE, 0, (ulong)data.Length))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;

                Array.Copy(data, 12, enroll.Fingerprint, 0, Zd2911Utils.MaxFaceLength);
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Photo counterpart of ReadFaceData, copying MaxPhotoLength bytes into the same
        /// Fingerprint array, which must be at least that long.
        /// </summary>
        private bool ReadPhotoData(ref Enroll enroll)
        {
            bool res = false;

            byte[] data = BitConverter.GetBytes(enroll.DIN);
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD4900_GET_USER_PHOTO_CODE, 0, (ulong)data.Length))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;

                Array.Copy(data, 12, enroll.Fingerprint, 0, Zd2911Utils.MaxPhotoLength);
                res = true;
            }
            return res;
        }

        /// <summary>
        /// The password is the 8 ASCII bytes at reply offset 10 with NUL characters removed.
        /// </summary>
        private bool ReadPassword(ref Enroll enroll)
        {
            bool res = false;

            byte[] DIN = BitConverter.GetBytes(enroll.DIN);
            // 数据缓冲区
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_READ_PWD_CODE, 1, 8))
            {
                if (1 != DeviceComm.SendData(ref DIN, DIN.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref DIN, DIN.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(DIN, 8))
                    return false;

                enroll.Password = Encoding.ASCII.GetString(DIN, 10, 8).Replace("\0", "");
                res = true;
            }
            return res;
        }

        /// <summary>
        /// The card number is the 32-bit value at reply offset 12, stored as a decimal string, the
        /// same form WriteCard parses back.
        /// </summary>
        private bool ReadCard(ref Enroll enroll)
        {
            bool res = false;
            byte[] data = BitConverter.GetBytes(enroll.DIN);
            // 数据缓冲区
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_READ_CARD_ID_CODE, 1, 8))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                enroll.CardID = BitConverter.ToUInt32(data, 12).ToString();
                res = true;
            }
            return res;

        }

        /// <summary>
        /// Downloads a user's full enroll record: MaxUserEnrollLength bytes from offset 12 of the
        /// big-data reply, decoded into user by ConvertBytesToUser.
        /// </summary>
        private bool GetEnrollData(ref User user)
        {
            bool res = false;
            byte[] data = BitConverter.GetBytes(user.DIN);
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_USER_ENROLL_CODE, 0, (ulong)data.Length))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;

                byte[] temp = new byte[Zd2911Utils.MaxUserEnrollLength];
                Array.Copy(data, 12, temp, 0, temp.Length);
                if (!Zd2911Utils.ConvertBytesToUser(temp, ref user))
                    return false;

                res = true;
            }
            return res;
        }

        /// <summary>
        /// Rebuilds a full enroll-record layout from the card contents so ConvertBytesToUser can
        /// decode it: reply bytes 12–19 go to record bytes 0–7 and reply bytes 20–107 to record
        /// bytes 28–115, leaving bytes 8–27 zero. This reverses the 96-byte image WriteIcCardData
        /// builds.
        /// </summary>
        private bool ReadIcCardData(ref User user)
        {
            bool res = false;
            byte[] data = BitConverter.GetBytes(user.DIN);
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_READ_IC_CARD_CODE, 0, (ulong)data.Length))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;

                #region 数据处理
                byte[] temp = new byte[Zd2911Utils.MaxUserEnrollLength];
                Array.Copy(data, 12, temp, 0, 8);
                Array.Copy(data, 20, temp, 28, 88);
                if (!Zd2911Utils.ConvertBytesToUser(temp, ref user))
                    return false;
                #endregion

                res = true;
            }
            return res;
        }

        /// <summary>
        /// Takes the full record from ConvertUserToBytes and keeps only bytes 0–7 and 28–115,
        /// giving the 96-byte card image that ReadIcCardData expands again.
        /// </summary>
        private bool WriteIcCardData(User user)
        {
            bool res = false;
            byte[] data = Zd2911Utils.ConvertUserToBytes(user);
            byte[] temp = new byte[96];
            Array.Copy(data, temp, 8);
            Array.Copy(data, 28, temp, 8, temp.Length - 8);
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_WRITE_IC_CARD_CODE, 0, (ulong)temp.Length))
            {
                if (1 != DeviceComm.SendBigData(ref temp, temp.Length))
                    return false;

                if (1 != DeviceComm.RecBigData(ref temp, temp.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(temp, 8);
            }
            return res;
        }

        /// <summary>
        /// Sends the DIN plus a trailing zero byte to clear the user's card record.
        /// </summary>
        private bool ClearIcCardData(User user)
        {
            bool res = false;
            byte[] data = BitConverter.GetBytes(user.DIN);
            int length = data.Length + 1;
            byte[] temp = new byte[length];
            Array.Copy(data, 0, temp, 0, data.Length);
            temp[data.Length] = 0;
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_CLEAR_IC_CARD_CODE, 1, (ulong)length))
            {
                if (1 != DeviceComm.SendData(ref temp, temp.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref temp, temp.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(temp, 8);
            }
            return res;
        }

        /// <summary>
        /// Uploads one fingerprint in a 512-byte request: DIN, fingerprint number at byte 8, role
        /// at byte 9, and from byte 10 the template taken from enroll.Fingerprint at fpNum *
        /// MaxFingerprintLength; any bytes after the template stay zero.
        /// </summary>
        private bool WriteFingerprintData(Enroll enroll, int fpNum, int userRole)
        {
            bool res = false;
            byte[] DIN = BitConverter.GetBytes(enroll.DIN);
            int length = 512;

            byte[] data = new byte[length];
            Array.Copy(DIN, 0, data, 0, DIN.Length);
            data[8] = (byte)fpNum;
            data[9] = (byte)userRole;
            // enroll.Fingerprint must extend to (fpNum + 1) * MaxFingerprintLength bytes, so a
            // single-template array only works for fingerprint 0.
            Array.Copy(enroll.Fingerprint, (fpNum * Zd2911Utils.MaxFingerprintLength), data, 10, Zd2911Utils.MaxFingerprintLength);
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_WRITE_FP_DATA_CODE, 0, (ulong)length))
            {
                if (1 != DeviceComm.SendBigData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);

            }
            return res;
        }

        /// <summary>
        /// Uploads a face template in a 4178-byte request: DIN, the value 12 in byte 8 (the same
        /// value ClearFaceData sends), role in byte 9, then MaxFaceLength bytes from
        /// enroll.Fingerprint.
        /// </summary>
        private bool WriteFaceData(Enroll enroll, int userRole)
        {
            bool res = false;
            byte[] DIN = BitConverter.GetBytes(enroll.DIN);
            int length = 4178;

            byte[] data = new byte[length];
            Array.Copy(DIN, 0, data, 0, DIN.Length);
            data[8] = (byte)12;
            data[9] = (byte)userRole;
            Array.Copy(enroll.Fingerprint, 0, data, 10, Zd2911Utils.MaxFaceLength);
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD4900_SET_USER_FACE_CODE, 0, (ulong)length))
            {
                if (1 != DeviceComm.SendBigData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);

            }
            return res;
        }

        /// <summary>
        /// Photo counterpart of WriteFaceData: a 30706-byte request with 13 in byte 8, matching
        /// ClearPhotoData, followed by MaxPhotoLength bytes of photo data.
        /// </summary>
        private bool WritePhotoData(Enroll enroll, int userRole)
        {
            bool res = false;
            byte[] DIN = BitConverter.GetBytes(enroll.DIN);
            int length = 30706;

            byte[] data = new byte[length];
            Array.Copy(DIN, 0, data, 0, DIN.Length);
            data[8] = (byte)13;
            data[9] = (byte)userRole;
            Array.Copy(enroll.Fingerprint, 0, data, 10, Zd2911Utils.MaxPhotoLength);
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD4900_SET_USER_PHOTO_CODE, 0, (ulong)length))
            {
                if (1 != DeviceComm.SendBigData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);

            }
            return res;
        }

        /// <summary>
        /// Builds an 18-byte request: DIN, role in byte 8, 1 in byte 9, and the ASCII password from
        /// byte 10. Passwords over 8 bytes make the copy throw, shorter ones are zero-padded, and a
        /// null Password makes GetBytes throw.
        /// </summary>
        private bool WritePassword(Enroll enroll, int userRole)
        {
            bool res = false;
            byte[] DIN = BitConverter.GetBytes(enroll.DIN);
            int length = DIN.Length + 8 + 2;
            byte[] data = new byte[length];
            Array.Copy(DIN, 0, data, 0, DIN.Length);
            data[8] = (byte)userRole;
            data[9] = 1;

            byte[] pwd = Encoding.ASCII.GetBytes(enroll.Password);
            Array.Copy(pwd, 0, data, 10, pwd.Length);

            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_WRITE_PWD_CODE, 0, (ulong)length))
            {
                if (1 != DeviceComm.SendBigData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecBigData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);
            }
            return res;
        }

        /// <summary>
        /// Builds a 13-byte request: DIN, card ID as a 32-bit value in bytes 8–11, role in byte 12.
        /// CardID must be a decimal string within uint range, because Convert.ToUInt32 throws
        /// otherwise.
        /// </summary>
        private bool WriteCard(Enroll enroll, int userRole)
        {
            bool res = false;
            byte[] DIN = BitConverter.GetBytes(enroll.DIN);
            int length = DIN.Length + 4 + 1;
            byte[] data = new byte[length];
            Array.Copy(DIN, 0, data, 0, DIN.Length);
            uint id = Convert.ToUInt32(enroll.CardID);
            Array.Copy(BitConverter.GetBytes(id), 0, data, 8, 4);
            data[12] = (byte)userRole;

            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_WRITE_CARD_ID_CODE, 1, (ulong)length))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);
            }
            return res;
        }

        /// <summary>
        /// RS485设置用户录入信息（指纹、卡、密码）
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        private bool SetEnrollDataByRS485(User user)
        {
            // Over a serial link the record goes piece by piece in this order: each fingerprint
            // selected by BitCheck positions 0–9 of the enroll type, then password, card, role,
            // name and comment, stopping at the first failure with earlier pieces already stored.
            bool res = false;
            Enroll enroll = user.Enrolls[0];
            for (int i = 0; i < 10; i++)
            {
                if (0 != Zd2911Utils.BitCheck((int)enroll.EnrollType, i))
                {
                    res = WriteFingerprintData(enroll, i, user.Privilege);
                    if (!res)
                        return false;
                }
            }
            if (!string.IsNullOrEmpty(enroll.Password))
            {
                res = WritePassword(enroll, user.Privilege);
                if (!res)
                    return false;
            }
            // Convert.ToUInt32 turns a null CardID into 0, so no card write happens; a non-numeric
            // string throws.
            if (0 != Convert.ToUInt32(enroll.CardID))
            {
                res = WriteCard(enroll, user.Privilege);
                if (!res)
                    return false;
            }
            // The role is written unconditionally, unlike name and comment, which are sent only
            // when non-empty.
            res = SetUserRole(user);
            if (!res)
                return false;

            if (!string.IsNullOrEmpty(user.UserName))
            {
                res = SetUserName(user);
                if (!res)
                    return false;
            }
            if (!string.IsNullOrEmpty(user.Comment))
            {
                res = SetUserExtInfo(user);
                if (!res)
                    return false;
            }
            res = true;
            return res;
        }
        /// <summary>
        /// 设置用户录入信息（指纹、卡、密码）
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        private bool SetEnrollData(User user)
        {
            bool res = false;
            // Serial links take the piecewise path; every other link sends the whole
            // ConvertUserToBytes record in one big-data exchange.
            if (DeviceComm.Device.CommunicationType.Equals(CommunicationType.Serial))
            {
                res = SetEnrollDataByRS485(user);
            }
            else
            {
                byte[] data = Zd2911Utils.ConvertUserToBytes(user);
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_USER_ENROLL_CODE, 0, (ulong)data.Length))
                {
                    if (1 != DeviceComm.SendBigData(ref data, data.Length))
                        return false;

                    if (1 != DeviceComm.RecBigData(ref data, data.Length))
                        return false;

                    res = Zd2911Utils.GetResponseCode(data, 8);
                }
            }
            return res;
        }

        /// <summary>
        /// Uploads resource data in chunks of up to 988 bytes, each with a 12-byte header: type
        /// (0–1), index (2–3), target offset (4–7) and chunk length (8–11). Example: 2000 bytes at
        /// base offset 0 go as 988 bytes at 0, 988 at 988 and a 24-byte tail at 1976. An empty
        /// buffer sends nothing and returns false.
        /// </summary>
        private bool SetResource(byte[] buffer, ushort type, ushort index, uint offset)
        {
            bool res = false;
            int num;
            int packageSize = 988;
            int size = buffer.Length;
            // 数据分包发送
            num = size / packageSize;
            byte[] typeBytes = BitConverter.GetBytes(type);
            byte[] indexBytes = BitConverter.GetBytes(index);
            int i = 0;
            for (; i < num; i++)
            {
                // 分包数据
                byte[] data = new byte[packageSize + 12];
                uint m_curlen = (uint)packageSize;
                // The target offset adds the caller's base offset, so one resource can be sent
                // across several calls that continue one another.
                uint m_curoff = (uint)(i * packageSize + offset);
                byte[] m_curlenBytes = BitConverter.GetBytes(m_curlen);
                byte[] m_curoffBytes = BitConverter.GetBytes(m_curoff);
                Array.Copy(typeBytes, 0, data, 0, 2);
                Array.Copy(indexBytes, 0, data, 2, 2);
                Array.Copy(m_curoffBytes, 0, data, 4, 4);
                Array.Copy(m_curlenBytes, 0, data, 8, 4);
                Array.Copy(buffer, (i * packageSize), data, 12, packageSize);
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_RESOURCE_CODE, 0, (ulong)data.Length))
                {
                    if (1 != DeviceComm.SendBigData(ref data, data.Length))
                        return false;

                    if (1 != DeviceComm.RecBigData(ref data, data.Length))
                        return false;

                    res = Zd2911Utils.GetResponseCode(data, 8);
                    if (!res)
                        return res;
                }
            }
            // 发送余下数据
            num = size % packageSize;
            // The tail's response becomes the method's result; without a tail, the last full
            // chunk's response stands.
            if (num > 0)
            {
                // 分包数据
                byte[] data = new byte[num + 12];
                uint m_curlen = (uint)num;
                uint m_curoff = (uint)(i * packageSize + offset);
                byte[] m_curlenBytes = BitConverter.GetBytes(m_curlen);
                byte[] m_curoffBytes = BitConverter.GetBytes(m_curoff);
                Array.Copy(typeBytes, 0, data, 0, 2);
                Array.Copy(indexBytes, 0, data, 2, 2);
                Array.Copy(m_curoffBytes, 0, data, 4, 4);
                Array.Copy(m_curlenBytes, 0, data, 8, 4);
                Array.Copy(buffer, (i * packageSize), data, 12, num);
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_RESOURCE_CODE, 0, (ulong)data.Length))
                {
                    if (1 != DeviceComm.SendBigData(ref data, data.Length))
                        return false;

                    if (1 != DeviceComm.RecBigData(ref data, data.Length))
                        return false;

                    res = Zd2911Utils.GetResponseCode(data, 8);
                }
            }
            return res;
        }

        /// <summary>
        /// Sends the DIN plus the fingerprint number to delete that single fingerprint.
        /// </summary>
        private bool ClearFingerprintData(Enroll enroll, int fpNum)
        {
            bool res = false;
            byte[] DIN = BitConverter.GetBytes(enroll.DIN);
            int length = DIN.Length + 1;
            byte[] data = new byte[length];
            Array.Copy(DIN, 0, data, 0, DIN.Length);
            data[DIN.Length] = (byte)fpNum;
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_CLEAR_FP_CODE, 1, (ulong)length))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);

            }
            return res;
        }

        /// <summary>
        /// Sends the DIN plus the value 12, the same value WriteFaceData places in byte 8.
        /// </summary>
        private bool ClearFaceData(Enroll enroll)
        {
            bool res = false;

            byte[] DIN = BitConverter.GetBytes(enroll.DIN);
            int length = DIN.Length + 1;
            byte[] data = new byte[length];
            Array.Copy(DIN, 0, data, 0, DIN.Length);
            data[DIN.Length] = (byte)12;
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD4900_CLEAR_USER_FACE_CODE, 1, (ulong)length))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);

            }
            return res;
        }

        /// <summary>
        /// Sends the DIN plus the value 13, as WritePhotoData does in byte 8.
        /// </summary>
        private bool ClearPhotoData(Enroll enroll)
        {
            bool res = false;

            byte[] DIN = BitConverter.GetBytes(enroll.DIN);
            int length = DIN.Length + 1;
            byte[] data = new byte[length];
            Array.Copy(DIN, 0, data, 0, DIN.Length);
            data[DIN.Length] = (byte)13;
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD4900_CLEAR_USER_PHOTO_CODE, 1, (ulong)length))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);

            }
            return res;
        }

        /// <summary>
        /// Sends only the 8-byte DIN to delete the password.
        /// </summary>
        private bool ClearPassword(Enroll enroll)
        {
            bool res = false;
            byte[] DIN = BitConverter.GetBytes(enroll.DIN);

            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_CLEAR_PWD_CODE, 1, (ulong)DIN.Length))
            {
                if (1 != DeviceComm.SendData(ref DIN, DIN.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref DIN, DIN.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(DIN, 8);
            }
            return res;
        }

        /// <summary>
        /// Sends only the 8-byte DIN to delete the card ID.
        /// </summary>
        private bool ClearCard(Enroll enroll)
        {
            bool res = false;
            byte[] DIN = BitConverter.GetBytes(enroll.DIN);

            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_CLEAR_CARD_CODE, 1, (ulong)DIN.Length))
            {
                if (1 != DeviceComm.SendData(ref DIN, DIN.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref DIN, DIN.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(DIN, 8);
            }
            return res;
        }

        /// <summary>
        /// 删除用户录入信息（指纹、卡、密码）
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        private bool ClearEnrollData(User user)
        {
            // Deletes items chosen by BitCheck positions of the first enroll's type: 0–9 are
            // fingerprints by number, 10 the password, 11 the card. It stops at the first failure,
            // so items deleted earlier stay deleted.
            bool res = false;
            Enroll enroll = user.Enrolls[0];
            for (int i = 0; i < 10; i++)
            {
                if (0 != Zd2911Utils.BitCheck((int)enroll.EnrollType, i))
                {
                    res = ClearFingerprintData(enroll, i);
                    if (!res)
                        return false;
                }
            }
            if (0 != Zd2911Utils.BitCheck((int)enroll.EnrollType, 10))
            {
                res = ClearPassword(enroll);
                if (!res)
                    return false;
            }
            if (0 != Zd2911Utils.BitCheck((int)enroll.EnrollType, 11))
            {
                res = ClearCard(enroll);
                if (!res)
                    return false;
            }
            res = true;
            return res;
        }

        /// <summary>
        /// Sends the DIN and the attendance type narrowed to one byte.
        /// </summary>
        private bool SetUserAtType(User user, int type)
        {
            bool res = false;
            byte[] key = BitConverter.GetBytes(user.DIN);
            int length = key.Length + 1;
            byte[] data = new byte[length];
            Array.Copy(key, 0, data, 0, key.Length);
            data[key.Length] = (byte)type;

            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_USER_AT_TYPE_CODE, 1, (ulong)length))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(data, 8);
            }
            return res;
        }

        /// <summary>
        /// The attendance type is the byte at reply offset 10; on failure type keeps the caller's
        /// value.
        /// </summary>
        private bool GetUserAtType(User user, ref int type)
        {
            bool res = false;
            byte[] data = BitConverter.GetBytes(user.DIN);
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_USER_AT_TYPE_CODE, 1, (ulong)data.Length))
            {
                if (1 != DeviceComm.SendData(ref data, data.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref data, data.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(data, 8))
                    return false;

                type = data[10];
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Sends the DIN followed by the caller's period bytes unchanged, with the declared length
        /// covering both.
        /// </summary>
        private bool SetUserPeriod(User user, byte[] data)
        {
            bool res = false;
            byte[] key = BitConverter.GetBytes(user.DIN);
            int length = key.Length + data.Length;
            byte[] temp = new byte[length];
            Array.Copy(key, 0, temp, 0, key.Length);
            Array.Copy(data, 0, temp, key.Length, data.Length);
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_USER_PERIOD_CODE, 1, (ulong)length))
            {
                if (1 != DeviceComm.SendData(ref temp, temp.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref temp, temp.Length))
                    return false;

                res = Zd2911Utils.GetResponseCode(temp, 8);
            }
            return res;
        }

        /// <summary>
        /// Copies reply bytes from offset 10 into the caller's array, as many as it holds, so the
        /// array's size decides how much is read.
        /// </summary>
        private bool GetUserPeriod(User user, ref byte[] data)
        {
            bool res = false;
            byte[] key = BitConverter.GetBytes(user.DIN);

            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_USER_PERIOD_CODE, 1, (ulong)key.Length))
            {
                if (1 != DeviceComm.SendData(ref key, key.Length))
                    return false;

                if (1 != DeviceComm.RecData(ref key, key.Length))
                    return false;

                if (!Zd2911Utils.GetResponseCode(key, 8))
                    return false;

                Array.Copy(key, 10, data, 0, data.Length);
                res = true;
            }
            return res;
        }
    }
}
