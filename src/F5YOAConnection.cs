/*
 * Connects to an attendance or access-control terminal through native F5YOADeviceComm calls, then
 * turns generic user and device property requests into command exchanges over DeviceComm.
 * SetProperty and GetProperty switch on the property kind and hand off to private helpers. Most
 * helpers pack a small byte payload, announce it with SendCommand, send it, read the reply back
 * into the same array, check Zd2911Utils.GetResponseCode at offset 8, and then read fields from
 * offset 10 or 12. Record and user lists come in two stages: a position or count query, then
 * chunked uploads into the shared scratch arrays gSLog, gGLog and gSimpleUserInfo, which the Get
 * methods parse and then set back to null. Open must succeed first, because it stores the handle
 * in a static field that EnableDevice depends on.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Velnoro.Devices
{
    /// <summary>
    /// Device connection whose lists of records and users pass through instance scratch arrays, so
    /// one list fetch has to finish before another starts on the same instance. The handle and open
    /// flag are static and shared by every instance.
    /// </summary>
    class F5YOAConnection : DeviceConnection
    {
        /// <summary>
        /// Passed unchanged as the license argument to each of the three FK_Connect calls in Open.
        /// </summary>
        private const int LICENSE = 1263;//授权码
        /// <summary>
        /// Scratch area for management records, 28 bytes each. UpNewLogData or UpHistoryLogData
        /// fills it and GetSuperLogData parses it and resets it to null. 28000 bytes hold exactly
        /// 1000 records, the same limit that IsLogCountInRange applies.
        /// </summary>
        private byte[] gSLog = null;
        /// <summary>
        /// Scratch area for 16-byte attendance and exception records. 1600000 bytes hold 100000
        /// records. GetGeneralLogData and GetExceptionLogData both fill and clear this one array.
        /// </summary>
        private byte[] gGLog = null;
        /// <summary>
        /// Holds the 12-byte user entries that UpAllUserEnrollInfo copies out of the reply, until
        /// GetUserEnrollInfo parses them and sets the field to null.
        /// </summary>
        private byte[] gSimpleUserInfo = null;
        /// <summary>
        /// Static, so the most recent Open on any instance overwrites it. EnableDevice passes it to
        /// the native library, so that call only reaches the device opened last.
        /// </summary>
        public static int gnCommHandleIndex;//连接时返回值，解连接时使用
        /// <summary>
        /// Set only by Open, and only when it gets a positive handle. Nothing here sets it back to
        /// false, so once true it stays true even after a later failed Open or a Close.
        /// </summary>
        public static bool gbOpenFlag = false;

        /// <summary>
        /// Used as the timeout argument for the serial and network connects. The USB connect takes
        /// no timeout.
        /// </summary>
        private int Timeout = 3000;

        public F5YOAConnection()
        {

        }
        /// <summary>
        /// 打开设备
        /// </summary>
        /// <returns></returns>
        public override int Open()
        {
            int nMachineNo = 0;
            int nBaud = 0;
            string sIpAdress = "";
            string sCommPath = "";
            int nSpeed = 0;
            int nLicense = LICENSE;
            int nTimeOutVal = Timeout;

            // The device number string becomes the machine number. A non-numeric DN makes
            // Convert.ToInt32 throw FormatException before any connect is tried.
            nMachineNo = Convert.ToInt32(this.Device.DN);
            switch (this.Device.CommunicationType)
            {
                #region 串口
                case CommunicationType.Serial:
                    // For serial, SerialPort is parsed into the variable passed as the port
                    // argument and Baudrate into the speed argument. The path stays empty, and
                    // both a literal 3000 and the Timeout field are passed.
                    nBaud = Convert.ToInt32(this.Device.SerialPort);
                    nSpeed = Convert.ToInt32(this.Device.Baudrate);
                    gnCommHandleIndex = F5YOADeviceComm.FK_ConnectComm(nMachineNo, nBaud, nSpeed, sCommPath, 3000, nLicense, nTimeOutVal);
                    break;
                #endregion
                #region USB
                // The USB connect needs only the machine number and the license value.
                case CommunicationType.Usb://USB,WIFI
                    gnCommHandleIndex = F5YOADeviceComm.FK_ConnectUSB(nMachineNo, nLicense);
                    break;
                #endregion
                #region Rj45
                case CommunicationType.Tcp:
                case CommunicationType.P2P:
                case CommunicationType.Udp:
                    // TCP, P2P and UDP share one network call. IpPort fills the port argument, and
                    // Password is parsed with Convert.ToInt32 into the argument that follows the
                    // protocol flag, so a non-numeric password throws here.
                    sIpAdress = this.Device.IpAddress;
                    nBaud = Convert.ToInt32(this.Device.IpPort);
                    nSpeed = Convert.ToInt32(this.Device.Password);
                    nTimeOutVal = Convert.ToInt32(Timeout);
                    // Only TCP sends 0 for the protocol flag. P2P and UDP both send 1.
                    int isUdp = this.Device.CommunicationType == CommunicationType.Tcp ? 0 : 1;
                    gnCommHandleIndex = F5YOADeviceComm.FK_ConnectNet(nMachineNo, sIpAdress, nBaud, nTimeOutVal, isUdp, nSpeed, nLicense);
                    break;
                    #endregion
            }

            // A handle of zero or less leaves gbOpenFlag as it was. It is still returned, so the
            // caller can see the native failure value.
            if (gnCommHandleIndex > 0)
            {
                gbOpenFlag = true;
            }

            return gnCommHandleIndex;
        }

        /// <summary>
        /// 断开设备
        /// </summary>
        public override void Close()
        {
            if (null != DeviceComm)
            {
                //断开设备
                DeviceComm.ExitComm();
            }
        } 

        /// <summary>
        /// Wraps the Socket of a UdpClient in a new Zd2911CommTcp and installs it as
        /// DeviceComm.Comm. If opt is not a UdpClient, the as-cast gives null and reading Client
        /// throws NullReferenceException. The empty catch absorbs that, as it does any other
        /// exception, leaving Comm unchanged. A null Client also leaves Comm unchanged.
        /// </summary>
        public override void SetCommOption(object opt)
        {
            Zd2911CommTcp tcp = new Zd2911CommTcp();
            try
            {
                UdpClient udp = opt as UdpClient;
                if (udp.Client != null)
                {
                    tcp.SetSocket(udp.Client);
                    DeviceComm.Comm = tcp;
                }
            }
            catch
            {

            }
        }
        
        /// <summary>
        /// For TCP, returns the socket held by the Zd2911CommTcp in DeviceComm.Comm. If Comm is
        /// another type, the cast throws and the base result is returned instead. Every other
        /// communication type also falls through to the base implementation.
        /// </summary>
        public override object GetCommOption(object opt)
        {
            if (this.Device.CommunicationType == CommunicationType.Tcp)
            {
                try
                {
                    return ((Zd2911CommTcp)DeviceComm.Comm).GetSocket();
                }
                catch (System.Exception ex)
                {
                    return base.GetCommOption(opt);
                }
            }
            return base.GetCommOption(opt);
        }
        
        /// <summary>
        /// Routes a user property write to one helper and returns its result. Messages, and any
        /// property without a case, return false without talking to the device.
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
                    // extraData must be a boxed bool: true clears the user's enroll data and false
                    // writes it. A null or non-bool value throws while unboxing.
                    result = (bool)extraData ? ClearEnrollData(user) : SetEnrollData(user);
                    break;
                case UserProperty.IcCard:
                    result = (bool)extraData ? ClearIcCardData(user) : WriteIcCardData(user);
                    break;
                case UserProperty.ImageFpEnroll:
                    result = ImageFpUserEnroll(user);
                    break;
                case UserProperty.OnlineEnroll:
                    // extraProperty has to hold a boxed byte exactly. Unboxing a boxed int to byte
                    // throws InvalidCastException.
                    result = OnlineUserEnroll(user, (byte)extraProperty);
                    break;
                case UserProperty.Attendance:
                    // extraData must be a boxed int. It becomes the one type byte sent by
                    // SetUserAtType.
                    int type = (int)extraData;
                    result = SetUserAtType(user, type);
                    break;
                case UserProperty.UserEnroll:
                    // Every enroll sub-command works only on user.Enrolls[0], so the list must
                    // have at least one element. An empty list throws ArgumentOutOfRangeException.
                    switch ((UserEnrollCommand)extraProperty)
                    {
                        case UserEnrollCommand.ClearCard:
                            result = ClearCard(user.Enrolls[0]);
                            break;
                        case UserEnrollCommand.ClearFingerprint:
                            // The numeric value of the enroll type is passed as the fingerprint
                            // number that goes into the clear request.
                            result = ClearFingerprintData(user.Enrolls[0], (int)user.Enrolls[0].EnrollType);
                            break;
                        case UserEnrollCommand.ClearPassword:
                            result = ClearPassword(user.Enrolls[0]);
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
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Sends a fingerprint image in numbered chunks with the same command code. Each packet has
        /// a 14-byte header: DIN in bytes 0 to 7, enroll type at 8, privilege at 9, chunk offset as
        /// UInt16 at 10, chunk length as UInt16 at 12. The chunk bytes follow. The method returns
        /// false as soon as any chunk fails to send, receive or be acknowledged. It returns true
        /// only when the final chunk is acknowledged.
        /// </summary>
        private bool ImageFpUserEnroll(User user)
        {
            bool result = false;
            int nLen = 0;
            int len = 64382;
            byte[] buffer = new byte[len];
            byte[] din = System.BitConverter.GetBytes(user.DIN);

            Array.Copy(din, 0, buffer, 0, din.Length);
            buffer[8] = (byte)user.Enrolls[0].EnrollType;
            buffer[9] = (byte)user.Privilege;

            // Chunk size depends on the transport: 31744 bytes for USB, 1024 for serial, and 5800
            // for everything else.
            nLen = 5800;
            if (DeviceComm.Device.CommunicationType.Equals(CommunicationType.Usb))
                nLen = 31744;
            else if (DeviceComm.Device.CommunicationType.Equals(CommunicationType.Serial))
                nLen = 1024;

            // The number of full chunks comes from the fixed total 64372, not from the template
            // length. For network: 64372 / 5800 = 11 full chunks covering 63800 bytes. For USB: 2
            // chunks covering 63488. For serial: 62 chunks covering 63488.
            int count = 64372 / nLen;
            // The template must hold at least count × nLen bytes. Otherwise the Array.Copy inside
            // the loop throws ArgumentException.
            byte[] fp = user.Enrolls[0].Fingerprint;

            byte[] bValue;
            byte[] b;
            len = 14 + nLen;

            int i;
            for (i = 0; i < count; i++)
            {
                // Each chunk gets a new buffer, because the reply from the previous chunk was read
                // into the old array.
                buffer = new byte[len];
                Array.Copy(din, 0, buffer, 0, din.Length);
                buffer[8] = (byte)user.Enrolls[0].EnrollType;
                buffer[9] = (byte)user.Privilege;

                // Offsets are sent as UInt16. The largest full-chunk offset is 10 × 5800 = 58000
                // on network, which fits below 65536.
                b = System.BitConverter.GetBytes((UInt16)(i * nLen));
                bValue = System.BitConverter.GetBytes((UInt16)nLen);

                Array.Copy(b, 0, buffer, 10, 2);
                Array.Copy(bValue, 0, buffer, 12, 2);

                Array.Copy(fp, i * nLen, buffer, 14, nLen);

                //发送指令码
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_IMAGE_FP_ENROLL, 0x00, (uint)len))
                {
                    if (1 != DeviceComm.SendBigData(ref buffer, len))
                    {
                        return false;
                    }
                    if (1 != DeviceComm.RecBigData(ref buffer, len))
                    {
                        return false;
                    }
                    // The chunk counts as accepted only when the reply status at offset 8 passes
                    // GetResponseCode. If SendCommand does not return 1, result stays false and
                    // the check below ends the method.
                    result = Zd2911Utils.GetResponseCode(buffer, 8);
                }
                if (!result)
                {
                    return false;
                }
                // Reset so that the next chunk must earn its own success and cannot inherit this
                // one.
                result = false;
            }

            // The final packet carries fp.Length mod nLen bytes at offset count × nLen. With a
            // 64372-byte template on network, that is 572 bytes at offset 63800. If the length is
            // an exact multiple of nLen, this packet carries only the header, with a length of 0.
            len = 14 + (fp.Length % nLen);
            buffer = new byte[len];
            Array.Copy(din, 0, buffer, 0, din.Length);
            buffer[8] = (byte)user.Enrolls[0].EnrollType;
            buffer[9] = (byte)user.Privilege;

            b = System.BitConverter.GetBytes((UInt16)(count * nLen));
            bValue = System.BitConverter.GetBytes((UInt16)(fp.Length % nLen));
            Array.Copy(b, 0, buffer, 10, 2);
            Array.Copy(bValue, 0, buffer, 12, 2);
            Array.Copy(fp, count * nLen, buffer, 14, fp.Length % nLen);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_IMAGE_FP_ENROLL, 0x00, (uint)len))
            {
                if (1 != DeviceComm.SendBigData(ref buffer, len))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref buffer, len))
                {
                    return false;
                }
                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }

        /// <summary>
        /// Starts an enrollment on the device for one user. The 33-byte payload holds the DIN in
        /// bytes 0 to 7, the UTF-16 name from byte 8, and the enroll type in the last byte. A name
        /// longer than 12 UTF-16 code units (more than 24 bytes) is rejected before any command is
        /// sent.
        /// </summary>
        private bool OnlineUserEnroll(User user, byte enrollType)
        {
            bool result = false;
            byte[] buf1 = System.BitConverter.GetBytes(user.DIN);
            byte[] buf2 = Encoding.Unicode.GetBytes(user.UserName);
            if (buf2.Length > 24)
                return false;

            int len = 33;
            byte[] buffer = new byte[len];
            Array.Copy(buf1, 0, buffer, 0, buf1.Length);
            Array.Copy(buf2, 0, buffer, 8, buf2.Length);
            buffer[len - 1] = enrollType;

            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_ONLINE_ENROLL, 0x00, (uint)len))
            {
                if (1 != DeviceComm.SendBigData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref buffer, buffer.Length))
                {
                    return false;
                }
                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }

        /// <summary>
        /// Routes a user property read to one helper. Results are written back into user, or into
        /// extraData for the attendance type. Privilege, Messages and any property without a case
        /// return false.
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
                    // Starts at -1 and changes only when GetUserAtType succeeds, so extraData
                    // holds -1 after a failed read.
                    int i = -1;
                    result = GetUserAtType(user, ref i);
                    extraData = i;
                    break;
                case UserProperty.UserEnroll:
                    switch ((UserEnrollCommand)extraProperty)
                    {
                        case UserEnrollCommand.ReadCard:
                            // A list element cannot be passed by ref, so it is copied to a local,
                            // passed, and stored back. This keeps every change the helper makes,
                            // including a replaced object.
                            Enroll card = user.Enrolls[0];
                            result = ReadCard(ref card);
                            user.Enrolls[0] = card;
                            break;
                        case UserEnrollCommand.ReadFingerprint:
                            Enroll fp = user.Enrolls[0];
                            result = ReadFingerprintData(ref fp, (int)fp.EnrollType);
                            user.Enrolls[0] = fp;
                            break;
                        case UserEnrollCommand.ReadPassword:
                            Enroll passwd = user.Enrolls[0];
                            result = ReadPassword(ref passwd);
                            user.Enrolls[0] = passwd;
                            break;
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Routes a device-level write to one helper. FirmwareVersion, FirmwareUpgrade,
        /// ScreenBrightness, DataFile, UserNameData, TimeSegment and any unmatched value return
        /// false without talking to the device.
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
                // DoorControl and PowerOff both send the caller's byte array unchanged through
                // SetDeviceParam, so the array content decides which action the device takes.
                case DeviceProperty.DoorControl:
                    byte[] byteData = (byte[])extraData;
                    result = SetDeviceParam(ref byteData);
                    break;
                case DeviceProperty.SysParam:
                    byte[] bufferA = (byte[])extraData;
                    result = SetSysParam(ref bufferA);
                    break;
                case DeviceProperty.InitSettings:
                    result = InitDevice();
                    break;
                case DeviceProperty.PowerOff:
                    byte[] byteDataTemp = (byte[])extraData;
                    result = SetDeviceParam(ref byteDataTemp);
                    break;
                case DeviceProperty.Enable:
                    // The value goes through ToString and then Convert.ToInt64, so a boxed int, a
                    // boxed long or a numeric string all work. A boxed bool prints as "True" and
                    // throws FormatException.
                    long bEnable = Convert.ToInt64(extraData.ToString());
                    result = EnableDevice(bEnable);
                    break;
                case DeviceProperty.DeviceTime:
                    result = SetDeviceTime();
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
                    // Every text-like device setting shares one path. extraProperty must be the
                    // boxed int parameter index and extraData the string value. The DeviceProperty
                    // value is not sent; only the index chooses the setting.
                    int index = (int)extraProperty;
                    string title = (string)extraData;
                    result = SetSysLongParam(index, title);
                    break;
                case DeviceProperty.ManagementRecords:
                    result = EmptySuperLogData();
                    break;
                case DeviceProperty.AttRecords:
                    result = EmptyGeneralLogData();
                    break;
                case DeviceProperty.Enrolls:
                    // extraData must be a boxed ulong. A value of 0 asks EmptyUserEnrollInfo to
                    // clear all users rather than one.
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
                            byte[] zones = (byte[])extraData;
                            result = SetAttendTimeZone(ref zones);
                            break;
                        case AttendanceCommand.Holiday:
                            byte[] groups = (byte[])extraData;
                            result = SetHoliday(ref groups);
                            break;
                        case AttendanceCommand.LogTime:
                            byte[] times = (byte[])extraData;
                            result = SetValidAtTime(ref times);
                            break;
                    }
                    break;
                case DeviceProperty.UploadSound:
                    // The list holds the sound type at index 0 and the offset at index 1.
                    List<int> soundInfo = (List<int>)extraProperty;
                    byte[] buffer = (byte[])extraData;
                    result = UploadSound(soundInfo[0], soundInfo[1], buffer);
                    break;
                case DeviceProperty.Resource:
                    List<uint> resourceInfos = (List<uint>)extraProperty;
                    byte[] resource = (byte[])extraData;
                    // The list holds type, index and offset. The first two are cast to ushort, so
                    // values above 65535 keep only their low 16 bits.
                    result = SetResource(resource, (ushort)resourceInfos[0], (ushort)resourceInfos[1], resourceInfos[2]);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Routes a device-level read. The result is returned through extraData, whose incoming
        /// value often serves as the request argument. Properties without a case leave extraData
        /// unchanged and return false.
        /// </summary>
        public override bool GetProperty(DeviceProperty property, object extraProperty, ref Device device, ref object extraData)
        {
            bool result = false;
            switch (property)
            {
                case DeviceProperty.SysParam:
                    // On the way in, extraData is the request payload. On the way out, it is the
                    // 4-byte value that GetSysParam copies from the reply.
                    byte[] paramList = (byte[])extraData;
                    result = GetSysParam(ref paramList);
                    extraData = paramList;
                    break;
                case DeviceProperty.DeviceTime:
                    // Preset to the host's local time. If the device read fails, extraData still
                    // receives this local time, with a result of false.
                    DateTime dateTime = System.DateTime.Now;
                    result = GetDeviceTime(ref dateTime);
                    extraData = dateTime;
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
                    // For reads, the parameter index comes from extraData. For writes, SetProperty
                    // takes it from extraProperty. Here extraData is then replaced by the string
                    // value.
                    int index = (int)extraData;
                    string title = string.Empty;
                    result = GetSysLongParam(index, ref title);
                    extraData = title;
                    break;
                case DeviceProperty.ManagementRecords:
                    // extraProperty is a list of bools: element 0 chooses new records over
                    // history, and element 1 is the clear flag used only for history. extraData
                    // lists the from and to dates, which only the history path reads.
                    List<bool> newRecordOne = (List<bool>)extraProperty;
                    List<DateTime> timeSegmentOne = (List<DateTime>)extraData;
                    List<Record> superList = new List<Record>();
                    result = GetSuperLogData(newRecordOne, timeSegmentOne, ref superList);
                    extraData = superList;
                    break;
                case DeviceProperty.ManagementRecordsCount:
                    // The count queries take a single bool for new versus history, not the list
                    // used for the record fetch.
                    bool newRecordTwo = (bool)extraProperty;
                    List<DateTime> timeSegmentTwo = (List<DateTime>)extraData;
                    int superCount = 0;
                    result = GetSuperLogCount(newRecordTwo, timeSegmentTwo, ref superCount);
                    extraData = superCount;
                    break;
                case DeviceProperty.AttRecords:
                    List<bool> newRecordThree = (List<bool>)extraProperty;
                    List<DateTime> timeSegmentThree = (List<DateTime>)extraData;
                    List<Record> generalList = new List<Record>();
                    result = GetGeneralLogData(newRecordThree, timeSegmentThree, ref generalList);
                    extraData = generalList;
                    break;
                case DeviceProperty.AttExRecords:
                    List<bool> newRecordFour = (List<bool>)extraProperty;
                    List<DateTime> timeSegmentFour = (List<DateTime>)extraData;
                    List<Record> exceptionList = new List<Record>();
                    result = GetExceptionLogData(newRecordFour, timeSegmentFour, ref exceptionList);
                    extraData = exceptionList;
                    break;
                case DeviceProperty.BinFileRecord:
                    string filename = (string)extraProperty;
                    List<Record> binRecords = new List<Record>();
                    result = GetRecordFromBinFile(filename, device, ref binRecords);
                    extraData = binRecords;
                    break;
                case DeviceProperty.AttRecordsCount:
                    bool newRecordFive = (bool)extraProperty;
                    List<DateTime> timeSegmentFive = (List<DateTime>)extraData;
                    int generalCount = 0;
                    result = GetGeneralLogCount(newRecordFive, timeSegmentFive, ref generalCount);
                    extraData = generalCount;
                    break;
                case DeviceProperty.AttExRecordsCount:
                    bool newRecordSix = (bool)extraProperty;
                    List<DateTime> timeSegmentSix = (List<DateTime>)extraData;
                    int exceptionCount = 0;
                    result = GetExceptionLogCount(newRecordSix, timeSegmentSix, ref exceptionCount);
                    extraData = exceptionCount;
                    break;
                case DeviceProperty.Enrolls:
                    ulong userID = (ulong)extraProperty;
                    // A user ID of 0 fetches every user, with the maximum count set to
                    // ushort.MaxValue. Any other ID fetches one user's summary.
                    if (0UL == userID)
                    {
                        List<User> userList = new List<User>();
                        result = GetUserEnrollInfo(ushort.MaxValue, ref userList);
                        extraData = userList;
                    }
                    else
                    {
                        User user = new User();
                        result = GetUserEnrollInfoByUserID(userID, ref user);
                        extraData = user;
                    }
                    break;
                case DeviceProperty.MacAddress:
                    byte[] macAddress = new byte[6];
                    result = GetMacAddress(ref macAddress);
                    extraData = macAddress;
                    break;
                case DeviceProperty.Status:
                    // Nine slots to match the five 16-bit and four 32-bit fields that
                    // GetDeviceStatus reads.
                    uint[] buffer = new uint[9];
                    result = GetDeviceStatus(ref buffer);
                    extraData = buffer;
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
                            byte[] zones = new byte[42];
                            result = GetAttendTimeZone(ref zones);
                            extraData = zones;
                            break;
                        case AttendanceCommand.Holiday:
                            byte[] groups = new byte[300];
                            result = GetHoliday(ref groups);
                            extraData = groups;
                            break;
                        case AttendanceCommand.LogTime:
                            // extraData carries the type number in, and is replaced by 144 bytes:
                            // 24 slots of 6 bytes.
                            int type = (int)extraData;
                            byte[] times = new byte[6 * 24];
                            result = GetValidAtTime(type, ref times);
                            extraData = times;
                            break;
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Decodes a local file of 16-byte attendance records, laid out as the device sends them,
        /// without contacting the device. A missing file, or a length that is not a multiple of 16,
        /// returns false with nothing added. An empty file passes the length check and returns true
        /// with no records. For example, a 48-byte file gives 3 records.
        /// </summary>
        private bool GetRecordFromBinFile(string filename, Device device, ref List<Record> binRecords)
        {
            if (File.Exists(filename))
            {
                byte[] buffer = File.ReadAllBytes(filename);
                if (0 == buffer.Length % 16)
                {
                    int len = buffer.Length / 16;
                    for (int i = 0; i < len; ++i)
                    {
                        try
                        {
                            byte[] record = new byte[16];
                            Array.Copy(buffer, i * 16, record, 0, record.Length);

                            Record gLog = new Record();
                            // Bytes 0 to 7 are the DIN. Bytes 8 to 15 are one packed value from
                            // which the Zd2911Utils getters take the date, time, status, action,
                            // job code, anti-passback and device number.
                            gLog.DIN = System.BitConverter.ToUInt64(record, 0);
                            ulong date = System.BitConverter.ToUInt64(record, 8);
                            int year = Zd2911Utils.GetGLogYear(date);
                            int month = Zd2911Utils.GetGLogMonth(date);
                            int day = Zd2911Utils.GetGLogDay(date);
                            gLog.Verify = Zd2911Utils.GetGLogStatus(date);
                            gLog.Action = Zd2911Utils.GetGLogAction(date);
                            gLog.JobCode = Zd2911Utils.GetGLogJobCode(date);
                            gLog.Antipassback = Zd2911Utils.GetGLogAntipassback(date);
                            // Unlike the live attendance fetch, which uses the connected device's
                            // DN, the device number here comes from the record itself.
                            gLog.DN = Zd2911Utils.GetGLogDeviceID(date);

                            int hour = Zd2911Utils.GetGLogHour(date);
                            int minute = Zd2911Utils.GetGLogMinute(date);
                            int sencond = Zd2911Utils.GetGLogSencond(date);
                            try
                            {
                                // An impossible packed date, such as month 0, makes the DateTime
                                // constructor throw, so the record keeps DateTime.MinValue instead
                                // of being dropped.
                                gLog.Clock = new DateTime(year, month, day, hour, minute, sencond);
                            }
                            catch
                            {
                                gLog.Clock = DateTime.MinValue;
                            }

                            binRecords.Add(gLog);
                        }
                        catch
                        {
                        }
                    }

                    // A record that threw during decoding is skipped. Its absence makes this count
                    // check return false, even though the list keeps every record that did decode.
                    return (len == binRecords.Count);
                }
            }
            return false;
        }

        /// <summary>
        /// The only device call here that goes straight to the native library. It uses the static
        /// handle from Open rather than DeviceComm, and truncates bEnable to int.
        /// </summary>
        protected override bool EnableDevice(long bEnable)
        {
            
            #region 解钥匙盒控制
            if (1 == F5YOADeviceComm.FK_EnableDevice(gnCommHandleIndex, (int)bEnable))
            {
                return true;
            }
            else
            {
                return false;
            }
            #endregion
        }

        /// <summary>
        /// The command announces a data length of 0, yet a 6-byte buffer is still sent. After a
        /// successful status check, GetDateTime decodes the time from offset 10. dt is left
        /// unchanged on every failure path.
        /// </summary>
        private bool GetDeviceTime(ref DateTime dt)
        {
            bool result = false;
            byte[] buffer = new byte[6];
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_SYS_TIME_CODE, 1, 0))
            {
                if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(buffer, 8))
                {
                    return false;
                }
                result = Zd2911Utils.GetDateTime(buffer, 10, ref dt);
            }
            return result;
        }

        /// <summary>
        /// Sends the host's current local time as six bytes. The year is stored as its offset from
        /// 2000 in one byte, followed by month, day, hour, minute and second.
        /// </summary>
        private bool SetDeviceTime()
        {
            bool result = false;
            byte[] buffer = new byte[6];
            System.DateTime now = System.DateTime.Now;
            buffer[0] = (byte)(now.Year - 2000);
            buffer[1] = (byte)now.Month;
            buffer[2] = (byte)now.Day;
            buffer[3] = (byte)now.Hour;
            buffer[4] = (byte)now.Minute;
            buffer[5] = (byte)now.Second;
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_SYS_TIME_CODE, 1, 6))
            {
                if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }

                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }

        /// <summary>
        /// Requires exactly 300 bytes and sends each piece that GetArrayList returns for piece size
        /// 10 as its own command. A piece whose SendCommand does not return 1 is skipped without
        /// returning, so the piece count comes up short and the method returns false.
        /// </summary>
        private bool SetGroupTime(ref byte[] groups)
        {
            bool result = false;
            if (groups.Length != 300)
            {
                return false;
            }
            int mark = 0;
            List<byte[]> gbuffers = Zd2911Utils.GetArrayList(groups, 10);
            foreach (byte[] gbuffer in gbuffers)
            {
                byte[] buffer = gbuffer;
                //发送指令码
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_TIME_GROUP_CODE, 1, 10))
                {
                    if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                    {
                        return false;
                    }
                    if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                    {
                        return false;
                    }
                    if (!Zd2911Utils.GetResponseCode(buffer, 8))
                    {
                        return false;
                    }
                    ++mark;
                }
            }
            if (mark == gbuffers.Count)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Reads groups 1 to 30 one at a time and packs each into 10 bytes of groups: the group
        /// number at byte 0, byte 1 zero, then 8 bytes from reply offset 10. Group 3 lands at
        /// offset 20. groups must hold at least 300 bytes.
        /// </summary>
        private bool GetGroupTime(ref byte[] groups)
        {
            bool result = false;
            int mark = 0;
            for (int i = 0; i < 30; ++i)
            {
                byte[] mBuffer = new byte[10];
                mBuffer[0] = (byte)(i + 1);

                //发送指令码
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_TIME_GROUP_CODE, 1, 10))
                {
                    if (1 != DeviceComm.SendData(ref mBuffer, mBuffer.Length))
                    {
                        return false;
                    }
                    if (1 != DeviceComm.RecData(ref mBuffer, mBuffer.Length))
                    {
                        return false;
                    }
                    if (!Zd2911Utils.GetResponseCode(mBuffer, 8))
                    {
                        return false;
                    }
                    byte[] gBuffer = new byte[10];
                    gBuffer[0] = (byte)(i + 1);
                    Array.Copy(mBuffer, 10, gBuffer, 2, 8);
                    Array.Copy(gBuffer, 0, groups, i * 10, gBuffer.Length);
                    ++mark;
                }
            }
            if (mark == 30)
            {
                result = true;
            }
            return result;
        }
        
        /// <summary>
        /// Requires exactly 1260 bytes, which is the 210 records of 6 bytes that GetTimeZone
        /// produces, and sends each piece returned for piece size 6. It succeeds only if every
        /// piece is acknowledged.
        /// </summary>
        private bool SetTimeZone(ref byte[] zones)
        {
            bool result = false;
            if (zones.Length != 1260)
            {
                return false;
            }
            int mark = 0;
            List<byte[]> gbuffers = Zd2911Utils.GetArrayList(zones, 6);
            foreach (byte[] gbuffer in gbuffers)
            {
                byte[] buffer = gbuffer;
                //发送指令码
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_TIME_ZONE_CODE, 1, 6))
                {
                    if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                    {
                        return false;
                    }
                    if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                    {
                        return false;
                    }
                    if (!Zd2911Utils.GetResponseCode(buffer, 8))
                    {
                        return false;
                    }
                    ++mark;
                }
            }
            if (mark == gbuffers.Count)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Reads every combination of zone 1 to 30 and day 0 to 6, 210 requests in all. Each answer
        /// is stored as 6 bytes: zone, day, then 4 bytes from reply offset 10. Records go in
        /// request order, so zone 2, day 3 is record 1 × 7 + 3 = 10, at offset 60.
        /// </summary>
        private bool GetTimeZone(ref byte[] zones)
        {
            bool result = false;
            int mark = 0;
            for (int i = 0; i < 30; ++i)
            {
                for (int j = 0; j < 7; ++j)
                {
                    byte[] mData = new byte[6];
                    mData[0] = (byte)(i + 1);
                    mData[1] = (byte)j;

                    //发送指令码
                    if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_TIME_ZONE_CODE, 1, 6))
                    {
                        if (1 != DeviceComm.SendData(ref mData, mData.Length))
                        {
                            return false;
                        }
                        if (1 != DeviceComm.RecData(ref mData, mData.Length))
                        {
                            return false;
                        }
                        if (!Zd2911Utils.GetResponseCode(mData, 8))
                        {
                            return false;
                        }
                        byte[] gData = new byte[6];
                        gData[0] = (byte)(i + 1);
                        gData[1] = (byte)j;
                        Array.Copy(mData, 10, gData, 2, 4);
                        Array.Copy(gData, 0, zones, mark * 6, gData.Length);
                        ++mark;
                    }
                }
            }
            if (mark == 210)
            {
                result = true;
            }
            return result;
        }
        
        /// <summary>
        /// Announces a length of 8 and sends the caller's array at its actual length. The caller
        /// must supply a payload in the layout the device expects.
        /// </summary>
        private bool SetSysParam(ref byte[] param)
        {
            bool result = false;
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_DEVICE_PARAM_CODE, 1, 8))
            {
                if (1 != DeviceComm.SendData(ref param, param.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref param, param.Length))
                {
                    return false;
                }

                result = Zd2911Utils.GetResponseCode(param, 8);
            }
            return result;
        }
         
        /// <summary>
        /// Same exchange as SetSysParam but with the device status command. Both DoorControl and
        /// PowerOff writes pass through here.
        /// </summary>
        private bool SetDeviceParam(ref byte[] param)
        {
            bool result = false;
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_DEVICE_STATUS_CODE, 1, 8))
            {
                if (1 != DeviceComm.SendData(ref param, param.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref param, param.Length))
                {
                    return false;
                }

                result = Zd2911Utils.GetResponseCode(param, 8);
            }
            return result;
        }

        /// <summary>
        /// Sends the caller's request bytes. On success, param is replaced by a new 4-byte array
        /// copied from reply offset 10, so the caller's original array is no longer referenced.
        /// </summary>
        private bool GetSysParam(ref byte[] param)
        {
            bool result = false;
            byte[] buffer = new byte[4];
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_DEVICE_PARAM_CODE, 1, 4))
            {
                if (1 != DeviceComm.SendData(ref param, param.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref param, param.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(param, 8))
                {
                    return false;
                }
                Array.Copy(param, 10, buffer, 0, buffer.Length);
                param = buffer;
                result = true;
            }
            return result;
        }

        /// <summary>
        /// The command announces no data. The one-byte buffer only gives the send and receive calls
        /// an array to work with.
        /// </summary>
        private bool InitDevice()
        {
            bool result = false;
            byte[] buffer = new byte[1];
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_INIT_DEVICE_CODE, 1, 0))
            {
                if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }
                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }

        /// <summary>
        /// Builds the payload as the 4-byte index written twice, at bytes 0 and 4, then the value
        /// encoded by GetSysLongParamBytes from byte 8. The total is 8 plus the size that
        /// GetSysLongParamSize gives for that index. A size of 64, for example, makes a 72-byte
        /// packet.
        /// </summary>
        private bool SetSysLongParam(int paramIndex, string title)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(paramIndex);
            byte[] param = Zd2911Utils.GetSysLongParamBytes(paramIndex, title);
            int len = Zd2911Utils.GetSysLongParamSize(paramIndex);
            byte[] buffer = new byte[2 * index.Length + len];
            Array.Copy(index, 0, buffer, 0, index.Length);
            Array.Copy(index, 0, buffer, index.Length, index.Length);
            Array.Copy(param, 0, buffer, 2 * index.Length, param.Length);
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_DEVICE_LONG_PARAM_CODE, 0x00, (uint)buffer.Length))
            {
                if (1 != DeviceComm.SendBigData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref buffer, buffer.Length))
                {
                    return false;
                }
                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }

        /// <summary>
        /// Sends the 4-byte index and checks the short reply. A second, large receive then replaces
        /// the array, and GetSysLongParamValue decodes title from it using the size for that index.
        /// title is unchanged on failure.
        /// </summary>
        private bool GetSysLongParam(int paramIndex, ref string title)
        {
            bool result = false;
            int len = Zd2911Utils.GetSysLongParamSize(paramIndex);

            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_DEVICE_LONG_PARAM_CODE, 0x00, 4))
            {
                byte[] index = System.BitConverter.GetBytes(paramIndex);

                if (1 != DeviceComm.SendData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref index, index.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(index, 8))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref index, index.Length))
                {
                    return false;
                }
                title = Zd2911Utils.GetSysLongParamValue(paramIndex, index, len);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Sends the record type as one byte, though the command announces 2. On success, the reply
        /// holds the first and last positions of unread records as Int32 values at offsets 10 and
        /// 14. Callers treat -1 as having no records.
        /// </summary>
        private bool GetNewLogPosition(RecordType logType, ref int startPos, ref int endPos)
        {
            bool result = false;
            byte[] buffer = new byte[1];
            buffer[0] = (byte)logType;
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_NEW_LOG_POS_CODE, 1, 2))
            {
                if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(buffer, 8))
                {
                    return false;
                }
                startPos = System.BitConverter.ToInt32(buffer, 10);
                endPos = System.BitConverter.ToInt32(buffer, 14);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Sends the record type and the from and to days, each day as three bytes (year minus
        /// 2000, month, day). date must have at least two elements, or indexing throws
        /// ArgumentOutOfRangeException. Times of day are ignored.
        /// </summary>
        private bool GetHistoryLogPosition(RecordType logType, List<DateTime> date, ref int startPos, ref int endPos)
        {
            bool result = false;
            byte[] buffer = new byte[7];
            buffer[0] = (byte)logType;
            buffer[1] = (byte)(date[0].Year - 2000);
            buffer[2] = (byte)date[0].Month;
            buffer[3] = (byte)date[0].Day;
            buffer[4] = (byte)(date[1].Year - 2000);
            buffer[5] = (byte)date[1].Month;
            buffer[6] = (byte)date[1].Day;
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_HIS_LOG_POS_CODE, 1, 7))
            {
                if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(buffer, 8))
                {
                    return false;
                }
                startPos = System.BitConverter.ToInt32(buffer, 10);
                endPos = System.BitConverter.ToInt32(buffer, 14);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Requests the records from startPos to endPos inclusive. The 10-byte request holds both
        /// positions as UInt32, then the type and the clear flag. After the status check, a large
        /// receive brings the records, and on success buffer is replaced by a new array holding
        /// just the record bytes copied from offset 10.
        /// </summary>
        private bool UpLogData(RecordType logType, byte clearNewLog, uint startPos, uint endPos, ref byte[] buffer)
        {
            bool result = false;
            byte[] Num = new byte[10];
            byte[] num1 = System.BitConverter.GetBytes(startPos);
            byte[] num2 = System.BitConverter.GetBytes(endPos);
            Array.Copy(num1, 0, Num, 0, num1.Length);
            Array.Copy(num2, 0, Num, 4, num2.Length);
            Num[8] = (byte)logType;
            Num[9] = clearNewLog;
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_UP_LOG_DATA_CODE, 1, 10))
            {
                if (1 != DeviceComm.SendData(ref Num, Num.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref Num, Num.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(Num, 8))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref Num, Num.Length))
                {
                    return false;
                }
                // The expected size is computed in long to avoid overflow. Positions 0 to 99 of
                // attendance records need 100 × 16 = 1600 bytes, so the reply must be at least
                // 1610 bytes. The reversed-range check comes first in the condition below.
                long dataLength = ((long)endPos - startPos + 1) * ((RecordType.ManagementLog == logType) ? 28 : 16);
                if (endPos < startPos || Num.Length - 10 < dataLength)
                {
                    return false;
                }
                if (RecordType.ManagementLog == logType)
                {
                    buffer = new byte[(endPos - startPos + 1) * 28];
                    Array.Copy(Num, 10, buffer, 0, buffer.Length);
                }
                else
                {
                    buffer = new byte[(endPos - startPos + 1) * 16];
                    Array.Copy(Num, 10, buffer, 0, buffer.Length);
                }
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Rounds a partial last chunk up by one record and compares the result with the scratch
        /// capacity: 1000 management records or 100000 others. A logCount of 999 gives 1000 and
        /// passes. A logCount of 1001 gives 1002 and fails.
        /// </summary>
        private static bool IsLogCountInRange(RecordType logType, int logCount)
        {
            long records = (long)logCount + ((logCount % 100) > 0 ? 1 : 0);
            long capacity = (RecordType.ManagementLog == logType) ? 28000 / 28 : 1600000 / 16;
            return records <= capacity;
        }

        /// <summary>
        /// Fetches all unread records of one type in chunks of 100 into gSLog or gGLog, and sets
        /// logCount to the number fetched. The device is asked to clear its new-record marker only
        /// with the last request, so a failure part-way leaves the unread records marked as unread.
        /// </summary>
        private bool UpNewLogData(RecordType logType, ref int logCount)
        {
            bool result = false;
            int startPos = 0;
            int endPos = 0;
            int i;
            int count;
            int step;
            byte clearNewLog = 0;

            result = GetNewLogPosition(logType, ref startPos, ref endPos);
            // A failed position query, or -1 for either end, means there is nothing to fetch.
            // logCount is forced to 0.
            if (!result || -1 == startPos || -1 == endPos)
            {
                logCount = 0;
                return false;
            }
            step = 0;
            // Positions are inclusive, so start 5 and end 254 give 250 records: 2 full chunks and
            // 50 left over.
            logCount = endPos - startPos + 1;
            if (0 == logCount)
            {
                return false;
            }
            count = logCount / 100;
            int length;
            byte[] buffer;
            if (!IsLogCountInRange(logType, logCount))
            {
                return false;
            }
            if (RecordType.ManagementLog == logType)
            {
                gSLog = new byte[28000];
                for (i = 0; i < count; i++)
                {
                    // When the count is an exact multiple of 100, the last full chunk is the final
                    // request and carries the clear flag. Otherwise the remainder request below
                    // carries it.
                    if ((count - 1 == i) && (0 == (logCount % 100)))
                    {
                        clearNewLog = 1;
                    }
                    // This length only pre-sizes the array. UpLogData replaces buffer with an
                    // array sized from the positions it is given, and that is the array copied
                    // below.
                    length = ((int)(startPos + (i + 1) * 100 - 1) - (int)(startPos + i * 100) + 1) * 28;
                    buffer = new byte[length];
                    result = UpLogData(logType, clearNewLog, (uint)(startPos + i * 100), (uint)(startPos + (i + 1) * 100 - 1), ref buffer);
                    if (!result)
                    {
                        return false;
                    }
                    // step counts records already stored, so each chunk lands right after the
                    // previous one: chunk 2 starts at record 100, byte 2800.
                    Array.Copy(buffer, 0, gSLog, step * 28, buffer.Length);
                    step += 100;
                }
                // With start 5 and 250 records, the remainder request covers positions 205 to 254
                // and always sends the clear flag as 1.
                if ((logCount % 100) > 0)
                {
                    length = ((int)(startPos + i * 100 + (logCount % 100)) - (int)(startPos + i * 100) + 1) * 28;
                    buffer = new byte[length];
                    result = UpLogData(logType, 1, (uint)(startPos + i * 100), (uint)(startPos + i * 100 + (logCount % 100) - 1), ref buffer);
                    if (!result)
                    {
                        return false;
                    }
                    Array.Copy(buffer, 0, gSLog, step * 28, buffer.Length);
                }
            }
            else
            {
                gGLog = new byte[1600000];
                for (i = 0; i < count; i++)
                {
                    if ((count - 1 == i) && (0 == (logCount % 100)))
                    {
                        clearNewLog = 1;
                    }
                    length = ((int)(startPos + (i + 1) * 100 - 1) - (int)(startPos + i * 100)) * 16;
                    buffer = new byte[length];
                    result = UpLogData(logType, clearNewLog, (uint)(startPos + i * 100), (uint)(startPos + (i + 1) * 100 - 1), ref buffer);
                    if (!result)
                    {
                        return false;
                    }
                    Array.Copy(buffer, 0, gGLog, step * 16, buffer.Length);
                    step += 100;
                }
                if ((logCount % 100) > 0)
                {
                    length = ((int)(startPos + i * 100 + (logCount % 100)) - (int)(startPos + i * 100) - 1) * 16;
                    buffer = new byte[length];
                    result = UpLogData(logType, 1, (uint)(startPos + i * 100), (uint)(startPos + i * 100 + (logCount % 100) - 1), ref buffer);
                    if (!result)
                    {
                        return false;
                    }
                    Array.Copy(buffer, 0, gGLog, step * 16, buffer.Length);
                }
            }

            // Set again from the positions so that the count returned is the full range that was
            // fetched.
            logCount = endPos - startPos + 1;
            return result;
        }
        
        /// <summary>
        /// Works like UpNewLogData but takes the range from a day span, and sends the caller's
        /// clearNewLog value with every chunk, not only the last. For types other than management
        /// records, failed chunks are retried.
        /// </summary>
        private bool UpHistoryLogData(RecordType logType, byte clearNewLog, List<DateTime> date, ref int logCount)
        {
            bool result = false;
            int startPos = 0;
            int endPos = 0;
            int i;
            int count;
            int step;

            result = GetHistoryLogPosition(logType, date, ref startPos, ref endPos);
            if (!result || -1 == startPos || -1 == endPos)
            {
                logCount = 0;
                return false;
            }
            step = 0;
            logCount = endPos - startPos + 1;
            if (0 == logCount)
            {
                return false;
            }
            count = logCount / 100;
            int length;
            byte[] buffer;
            if (!IsLogCountInRange(logType, logCount))
            {
                return false;
            }

            if (RecordType.ManagementLog == logType)
            {
                gSLog = new byte[28000];
                for (i = 0; i < count; i++)
                {
                    length = ((int)(startPos + (i + 1) * 100 - 1) - (int)(startPos + i * 100) + 1) * 28;
                    buffer = new byte[length];
                    result = UpLogData(logType, clearNewLog, (uint)(startPos + i * 100), (uint)(startPos + (i + 1) * 100 - 1), ref buffer);
                    if (!result)
                    {
                        return false;
                    }
                    Array.Copy(buffer, 0, gSLog, step * 28, buffer.Length);
                    step += 100;
                }
                if ((logCount % 100) > 0)
                {
                    length = ((int)(startPos + i * 100 + (logCount % 100)) - (int)(startPos + i * 100) + 1) * 28;
                    buffer = new byte[length];
                    result = UpLogData(logType, clearNewLog, (uint)(startPos + i * 100), (uint)(startPos + i * 100 + (logCount % 100) - 1), ref buffer);
                    if (!result)
                    {
                        return false;
                    }
                    Array.Copy(buffer, 0, gSLog, step * 28, buffer.Length);
                }
            }
            else
            {
                gGLog = new byte[1600000];
                for (i = 0; i < count; i++)
                {
                    length = ((int)(startPos + (i + 1) * 100 - 1) - (int)(startPos + i * 100)) * 16;
                    buffer = new byte[length];
                    result = UpLogData(logType, clearNewLog, (uint)(startPos + i * 100), (uint)(startPos + (i + 1) * 100 - 1), ref buffer);
                    if (!result)
                    {
                        // A failed full chunk is retried up to 10 more times, 11 attempts in all.
                        // If none succeeds, the whole fetch fails.
                        for (int j = 0; j < 10; j++)
                        {
                            result = UpLogData(logType, clearNewLog, (uint)(startPos + i * 100), (uint)(startPos + (i + 1) * 100 - 1), ref buffer);
                            if (result)
                                break;
                        }
                        if (!result)
                            return false;
                    }
                    Array.Copy(buffer, 0, gGLog, step * 16, buffer.Length);
                    step += 100;
                }
                if ((logCount % 100) > 0)
                {
                    length = ((int)(startPos + i * 100 + (logCount % 100)) - (int)(startPos + i * 100) - 1) * 16;
                    buffer = new byte[length];
                    result = UpLogData(logType, clearNewLog, (uint)(startPos + i * 100), (uint)(startPos + i * 100 + (logCount % 100) - 1), ref buffer);
                    // The partial last chunk gets one retry, for non-management types only.
                    if (!result)
                    {
                        result = UpLogData(logType, clearNewLog, (uint)(startPos + i * 100), (uint)(startPos + i * 100 + (logCount % 100) - 1), ref buffer);
                        if (!result)
                            return false;
                    }
                    Array.Copy(buffer, 0, gGLog, step * 16, buffer.Length);
                }
            }
            logCount = endPos - startPos + 1;
            return result;
        }

        /// <summary>
        /// Fills recordList with parsed management records. newRecord[0] chooses unread records.
        /// Otherwise the history path runs, with newRecord[1] as its clear flag, so the list needs
        /// two elements in that case. Records are appended to whatever recordList already holds.
        /// </summary>
        private bool GetSuperLogData(List<bool> newRecord, List<DateTime> date, ref List<Record> recordList)
        {
            bool result = false;
            int recordCount = 0;

            if (newRecord[0])
            {
                result = UpNewLogData(RecordType.ManagementLog, ref recordCount);
            }
            else
            {
                //根据导入用户枚举设置，新事件为1，历史事件为0
                //所以分为两种情况，将bool值转换成byte值
                byte bRecord = System.Convert.ToByte(newRecord[1]);
                result = UpHistoryLogData(RecordType.ManagementLog, bRecord, date, ref recordCount);
            }

            // On failure, the scratch array is released and nothing is added to the list.
            if (!result)
            {
                gSLog = null;
                return false;
            }
            for (int i = 0; i < recordCount; ++i)
            {
                byte[] buffer = new byte[28];
                Array.Copy(gSLog, i * 28, buffer, 0, buffer.Length);
                Record record = new Record();
                // Each 28-byte record holds DIN at 0, MDIN at 8, DN as UInt16 at 16, verify at 18,
                // action at 19, and year minus 2000, month, day, hour, minute and second at 20 to
                // 25. Bytes 26 and 27 are not read.
                record.DIN = System.BitConverter.ToUInt64(buffer, 0);
                record.MDIN = System.BitConverter.ToUInt64(buffer, 8);
                record.DN = System.BitConverter.ToUInt16(buffer, 16);
                record.Verify = buffer[18];
                record.Action = buffer[19];

                try
                {
                    // An invalid stored date makes the constructor throw, so the record keeps
                    // DateTime.MinValue rather than being dropped.
                    record.Clock = new DateTime(buffer[20] + 2000, buffer[21], buffer[22], buffer[23], buffer[24], buffer[25]);
                }
                catch
                {
                    record.Clock = DateTime.MinValue;
                }
                recordList.Add(record);
            }
            // Released after parsing, so a later fetch allocates a fresh array.
            gSLog = null;
            if (recordCount == recordList.Count)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Asks the device to clear its management records. The command announces no data, and the
        /// one-byte buffer only gives the transfer calls an array.
        /// </summary>
        private bool EmptySuperLogData()
        {
            bool result = false;
            byte[] buffer = new byte[1];
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_CLEAR_SLOG_CODE, 1, 0))
            {
                if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }
                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }

        /// <summary>
        /// Computes the inclusive count from the same position query the fetch uses. It always
        /// returns true. A failed query, or -1 at either end, gives a count of 0, so callers cannot
        /// tell a failure from an empty log.
        /// </summary>
        private bool GetSuperLogCount(bool newRecord, List<DateTime> date, ref int recordCount)
        {
            bool result = false;
            int startPos = 0;
            int endPos = 0;

            if (newRecord)
            {
                result = GetNewLogPosition(RecordType.ManagementLog, ref startPos, ref endPos);
            }
            else
            {
                result = GetHistoryLogPosition(RecordType.ManagementLog, date, ref startPos, ref endPos);
            }

            if (result && -1 != startPos && -1 != endPos)
            {
                recordCount = endPos - startPos + 1;
            }
            else
            {
                recordCount = 0;
            }

            result = true;
            return result;
        }

        /// <summary>
        /// Fills recordList with attendance records, choosing new or history records the same way
        /// as GetSuperLogData. Each 16-byte record is an 8-byte DIN plus an 8-byte packed value
        /// that the Zd2911Utils getters take apart.
        /// </summary>
        private bool GetGeneralLogData(List<bool> newRecord, List<DateTime> date, ref List<Record> recordList)
        {
            bool result = false;
            int recordCount = 0;

            if (newRecord[0])
            {
                result = UpNewLogData(RecordType.AttRecordLog, ref recordCount);
            }
            else
            {
                //根据导入用户枚举设置，新事件为1，历史事件为0
                //所以分为两种情况，将bool值转换成byte值
                byte bRecord = System.Convert.ToByte(newRecord[1]);
                result = UpHistoryLogData(RecordType.AttRecordLog, bRecord, date, ref recordCount);
            }

            if (!result)
            {
                gGLog = null;
                return false;
            }
            for (int i = 0; i < recordCount; ++i)
            {
                byte[] buffer = new byte[16];
                Array.Copy(gGLog, i * 16, buffer, 0, buffer.Length);

                Record gLog = new Record();
                gLog.DIN = System.BitConverter.ToUInt64(buffer, 0);
                ulong date1 = System.BitConverter.ToUInt64(buffer, 8);
                int year1 = Zd2911Utils.GetGLogYear(date1);
                int month1 = Zd2911Utils.GetGLogMonth(date1);
                int day1 = Zd2911Utils.GetGLogDay(date1);
                gLog.Verify = Zd2911Utils.GetGLogStatus(date1);
                gLog.Action = Zd2911Utils.GetGLogAction(date1);
                gLog.JobCode = Zd2911Utils.GetGLogJobCode(date1);
                gLog.Antipassback = Zd2911Utils.GetGLogAntipassback(date1);
                // The device number comes from the connected device, not from the record. The
                // bin-file decoder reads it from the packed value instead.
                gLog.DN = this.Device.DN;
                int hour1 = Zd2911Utils.GetGLogHour(date1);
                int minute1 = Zd2911Utils.GetGLogMinute(date1);
                int sencond1 = Zd2911Utils.GetGLogSencond(date1);
                try
                {
                    gLog.Clock = new DateTime(year1, month1, day1, hour1, minute1, sencond1);
                }
                catch (System.Exception ex)
                {
                    gLog.Clock = DateTime.MinValue;
                }

                recordList.Add(gLog);
            }
            gGLog = null;

            if (recordCount == recordList.Count)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Same parsing as GetGeneralLogData, but for exception records. It reuses gGLog and the
        /// same 16-byte layout, and takes the device number from the connected device.
        /// </summary>
        private bool GetExceptionLogData(List<bool> newRecord, List<DateTime> date, ref List<Record> recordList)
        {
            bool result = false;
            int recordCount = 0;

            if (newRecord[0])
            {
                result = UpNewLogData(RecordType.AttExRecordLog, ref recordCount);
            }
            else
            {
                //根据导入用户枚举设置，新事件为1，历史事件为0
                //所以分为两种情况，将bool值转换成byte值
                byte bRecord = System.Convert.ToByte(newRecord[1]);
                result = UpHistoryLogData(RecordType.AttExRecordLog, bRecord, date, ref recordCount);
            }

            if (!result)
            {
                gGLog = null;
                return false;
            }
            for (int i = 0; i < recordCount; ++i)
            {
                byte[] buffer = new byte[16];
                Array.Copy(gGLog, i * 16, buffer, 0, buffer.Length);

                Record gLog = new Record();
                gLog.DIN = System.BitConverter.ToUInt64(buffer, 0);
                ulong date1 = System.BitConverter.ToUInt64(buffer, 8);
                int year1 = Zd2911Utils.GetGLogYear(date1);
                int month1 = Zd2911Utils.GetGLogMonth(date1);
                int day1 = Zd2911Utils.GetGLogDay(date1);
                gLog.Verify = Zd2911Utils.GetGLogStatus(date1);
                gLog.Action = Zd2911Utils.GetGLogAction(date1);
                gLog.JobCode = Zd2911Utils.GetGLogJobCode(date1);
                gLog.Antipassback = Zd2911Utils.GetGLogAntipassback(date1);
                gLog.DN = this.Device.DN;
                int hour1 = Zd2911Utils.GetGLogHour(date1);
                int minute1 = Zd2911Utils.GetGLogMinute(date1);
                int sencond1 = Zd2911Utils.GetGLogSencond(date1);
                try
                {
                    gLog.Clock = new DateTime(year1, month1, day1, hour1, minute1, sencond1);
                }
                catch (System.Exception ex)
                {
                    gLog.Clock = DateTime.MinValue;
                }

                recordList.Add(gLog);
            }
            gGLog = null;
            if (recordCount == recordList.Count)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Asks the device to clear its attendance records. The command announces no data, and the
        /// one-byte buffer only gives the transfer calls an array.
        /// </summary>
        private bool EmptyGeneralLogData()
        {
            bool result = false;
            byte[] buffer = new byte[1];
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_CLEAR_GLOG_CODE, 1, 0))
            {
                if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }

                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }

        /// <summary>
        /// Counts attendance records the same way GetSuperLogCount counts management records. It
        /// always returns true, and gives a count of 0 when the query fails.
        /// </summary>
        private bool GetGeneralLogCount(bool newRecord, List<DateTime> date, ref int recordCount)
        {
            bool result = false;
            int startPos = 0;
            int endPos = 0;

            if (newRecord)
            {
                result = GetNewLogPosition(RecordType.AttRecordLog, ref startPos, ref endPos);
            }
            else
            {
                result = GetHistoryLogPosition(RecordType.AttRecordLog, date, ref startPos, ref endPos);
            }

            if (result && -1 != startPos && -1 != endPos)
            {
                recordCount = endPos - startPos + 1;
            }
            else
            {
                recordCount = 0;
            }

            result = true;
            return result;
        }

        /// <summary>
        /// Counts exception records the same way. It always returns true, and gives a count of 0
        /// when the query fails.
        /// </summary>
        private bool GetExceptionLogCount(bool newRecord, List<DateTime> date, ref int recordCount)
        {
            bool result = false;
            int startPos = 0;
            int endPos = 0;

            if (newRecord)
            {
                result = GetNewLogPosition(RecordType.AttExRecordLog, ref startPos, ref endPos);
            }
            else
            {
                result = GetHistoryLogPosition(RecordType.AttExRecordLog, date, ref startPos, ref endPos);
            }

            if (result && -1 != startPos && -1 != endPos)
            {
                recordCount = endPos - startPos + 1;
            }
            else
            {
                recordCount = 0;
            }

            result = true;
            return result;
        }

        /// <summary>
        /// Requests the summary of every user, up to maxUserCount entries, and copies userCount
        /// 12-byte entries into gSimpleUserInfo. The 4-byte request leaves bytes 0 and 1 zero and
        /// puts the maximum in bytes 2 and 3.
        /// </summary>
        private bool UpAllUserEnrollInfo(ushort maxUserCount, ref int userCount)
        {
            bool result = false;
            byte[] index = new byte[4];
            Array.Copy(BitConverter.GetBytes(maxUserCount), 0, index, 2, 2);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_ALL_USER_ENROLL_INFO_CODE, 1, (ulong)index.Length))
            {
                if (1 != DeviceComm.SendData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref index, index.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(index, 8))
                {
                    return false;
                }
                // The count is read from the first, short reply, at offset 10, before the large
                // receive replaces the array with the entry data.
                userCount = System.BitConverter.ToUInt16(index, 10);
                if (1 != DeviceComm.RecBigData(ref index, index.Length))
                {
                    return false;
                }
                // Rejects a count above the requested maximum, or a reply too short for its
                // entries. Three users need at least 12 + 36 = 48 bytes.
                if (userCount > maxUserCount || index.Length - 12 < userCount * 12)
                {
                    return false;
                }
                // Sized for the maximum, not the actual count. With ushort.MaxValue, as
                // GetProperty passes, that is 786420 bytes, although only userCount entries are
                // filled.
                gSimpleUserInfo = new byte[maxUserCount * 12];
                Array.Copy(index, 12, gSimpleUserInfo, 0, userCount * 12);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Turns the user summaries into User objects, each with one Enroll, appended to userList.
        /// A device with no users returns false, the same as a transfer failure.
        /// </summary>
        public bool GetUserEnrollInfo(ushort maxUserCount, ref List<User> userList)
        {
            bool result = false;
            int userCount = 0;

            result = UpAllUserEnrollInfo(maxUserCount, ref userCount);
            if (!result)
            {
                gSimpleUserInfo = null;
                return false;
            }
            if (0 == userCount)
            {
                gSimpleUserInfo = null;
                return false;
            }
            for (int i = 0; i < userCount; ++i)
            {
                byte[] buffer = new byte[12];
                Array.Copy(gSimpleUserInfo, i * 12, buffer, 0, buffer.Length);
                User user = new User();
                user.Enrolls = new List<Enroll>();
                Enroll enroll = new Enroll();

                // Each 12-byte entry holds DIN in bytes 0 to 7, enroll type as UInt16 at 8, and
                // privilege at 10. Byte 11 is not read.
                user.DIN = System.BitConverter.ToUInt64(buffer, 0);
                enroll.DIN = user.DIN;
                enroll.EnrollType = (EnrollType)System.BitConverter.ToUInt16(buffer, 8);
                user.Privilege = buffer[10];

                user.Enrolls.Add(enroll);
                userList.Add(user);
            }
            gSimpleUserInfo = null;
            if (userCount == userList.Count)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Fetches one user's summary. The DIN is taken from the argument, while the enroll type
        /// comes from reply offset 22 and the privilege from offset 24. user is changed only on
        /// success.
        /// </summary>
        private bool GetUserEnrollInfoByUserID(ulong userID, ref User user)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(userID);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_USER_INFO_BY_ID_CODE, 1, 8))
            {
                if (1 != DeviceComm.SendData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref index, index.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(index, 8))
                {
                    return false;
                }
                user.Enrolls = new List<Enroll>();
                Enroll enroll = new Enroll();

                user.DIN = System.Convert.ToUInt64(userID);
                enroll.DIN = user.DIN;
                enroll.EnrollType = (EnrollType)System.BitConverter.ToUInt16(index, 22);
                user.Privilege = index[24];

                user.Enrolls.Add(enroll);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// A user ID of 0 sends the clear-all command, announcing a length of 0 but still passing
        /// an 8-byte zero buffer. Any other ID sends the single-user clear command with the 8 ID
        /// bytes.
        /// </summary>
        private bool EmptyUserEnrollInfo(ulong userID)
        {
            bool result = false;
            byte[] index = new byte[8];
            ulong len = 0;
            ZdDeviceCommand code = ZdDeviceCommand.CMD2911_CLEAR_ALL_USER_CODE;
            if (0 != userID)
            {
                len = 8;
                index = System.BitConverter.GetBytes(userID);
                code = ZdDeviceCommand.CMD2911_CLEAR_USER_CODE;
            }

            //发送指令码
            if (1 == DeviceComm.SendCommand(code, 1, len))
            {
                if (1 != DeviceComm.SendData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref index, index.Length))
                {
                    return false;
                }

                result = Zd2911Utils.GetResponseCode(index, 8);
            }
            return result;
        }
        
        /// <summary>
        /// Sends the caller's bytes as the MAC address, announcing their actual length. Nothing
        /// here checks that there are six.
        /// </summary>
        private bool SetMacAddress(byte[] macAddress)
        {
            bool result = false;
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_MAC_ADDRESS_CODE, 1, (uint)macAddress.Length))
            {
                if (1 != DeviceComm.SendData(ref macAddress, macAddress.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref macAddress, macAddress.Length))
                {
                    return false;
                }

                result = Zd2911Utils.GetResponseCode(macAddress, 8);
            }
            return result;
        }

        /// <summary>
        /// On success, copies macAddress.Length bytes from reply offset 10, so the caller has to
        /// supply a 6-byte array, as GetProperty does.
        /// </summary>
        private bool GetMacAddress(ref byte[] macAddress)
        {
            bool result = false;
            byte[] buffer = new byte[6];
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_MAC_ADDRESS_CODE, 1, 0))
            {
                if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(buffer, 8))
                {
                    return false;
                }
                Array.Copy(buffer, 10, macAddress, 0, macAddress.Length);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// The status command announces no data but still sends an 18-byte buffer, and reads the
        /// reply with the large-transfer calls. Five UInt16 counters come from offsets 10 to 19 and
        /// four UInt32 counters from offsets 20 to 35. status must have at least 9 slots.
        /// </summary>
        private bool GetDeviceStatus(ref uint[] status)
        {
            bool result = false;
            byte[] index = new byte[18];
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_ENROLL_INFO_CODE, 0x00, 0x00))
            {
                if (1 != DeviceComm.SendBigData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref index, index.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(index, 8))
                {
                    return false;
                }
                status[0] = System.BitConverter.ToUInt16(index, 10);
                status[1] = System.BitConverter.ToUInt16(index, 12);
                status[2] = System.BitConverter.ToUInt16(index, 14);
                status[3] = System.BitConverter.ToUInt16(index, 16);
                status[4] = System.BitConverter.ToUInt16(index, 18);
                status[5] = System.BitConverter.ToUInt32(index, 20);
                status[6] = System.BitConverter.ToUInt32(index, 24);
                status[7] = System.BitConverter.ToUInt32(index, 28);
                status[8] = System.BitConverter.ToUInt32(index, 32);
                result = true;
            }
            return result;
        }
        
        /// <summary>
        /// Requires exactly 42 bytes. For each piece that GetArrayList returns for piece size 14,
        /// it first sends the value 14 as a UInt16 under the command code, then sends the piece
        /// itself as large data. Only an acknowledged second step counts toward success.
        /// </summary>
        private bool SetAttendTimeZone(ref byte[] data)
        {
            bool result = false;
            int mark = 0;
            if (data.Length != 42)
            {
                return false;
            }
            List<byte[]> gbuffers = Zd2911Utils.GetArrayList(data, 14);
            foreach (byte[] gbuffer in gbuffers)
            {
                byte[] buffer = gbuffer;
                byte[] index = System.BitConverter.GetBytes((UInt16)14);
                //发送指令码
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_AT_TIME_ZONE_CODE, 1, 2))
                {
                    if (1 != DeviceComm.SendData(ref index, index.Length))
                    {
                        return false;
                    }
                    if (1 != DeviceComm.RecData(ref index, index.Length))
                    {
                        return false;
                    }
                    if (!Zd2911Utils.GetResponseCode(index, 8))
                    {
                        return false;
                    }
                }
                //发送指令码
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_AT_TIME_ZONE_CODE, 0, 14))
                {
                    if (1 != DeviceComm.SendBigData(ref buffer, buffer.Length))
                    {
                        return false;
                    }
                    if (1 != DeviceComm.RecBigData(ref buffer, buffer.Length))
                    {
                        return false;
                    }
                    if (!Zd2911Utils.GetResponseCode(buffer, 8))
                    {
                        return false;
                    }
                    ++mark;
                }
            }
            if (mark == gbuffers.Count)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Reads attendance time zones 1 to 3. Each request is the zone number as UInt16, and the
        /// record arrives in a second, large receive. Each 14-byte entry of data is the zone number
        /// followed by 12 bytes from reply offset 12. Zone 2 lands at offset 14. data must hold at
        /// least 42 bytes.
        /// </summary>
        private bool GetAttendTimeZone(ref byte[] data)
        {
            bool result = false;
            int mark = 0;
            for (int j = 0; j < 3; ++j)
            {
                byte[] mData = System.BitConverter.GetBytes((UInt16)(j + 1));

                //发送指令码
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_AT_TIME_ZONE_CODE, 1, 2))
                {
                    if (1 != DeviceComm.SendData(ref mData, mData.Length))
                    {
                        return false;
                    }
                    if (1 != DeviceComm.RecData(ref mData, mData.Length))
                    {
                        return false;
                    }
                    if (!Zd2911Utils.GetResponseCode(mData, 8))
                    {
                        return false;
                    }
                    if (1 != DeviceComm.RecBigData(ref mData, mData.Length))
                    {
                        return false;
                    }
                    byte[] iData = new byte[14];
                    Array.Copy(System.BitConverter.GetBytes((UInt16)(j + 1)), 0, iData, 0, 2);
                    Array.Copy(mData, 12, iData, 2, 12);
                    Array.Copy(iData, 0, data, j * iData.Length, iData.Length);
                    ++mark;
                }
            }
            if (mark == 3)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Requires exactly 300 bytes and sends each piece returned for piece size 10 as its own
        /// command. It succeeds only if every piece is acknowledged.
        /// </summary>
        private bool SetHoliday(ref byte[] data)
        {
            bool result = false;
            int mark = 0;
            if (data.Length != 300)
            {
                return false;
            }
            List<byte[]> gbuffers = Zd2911Utils.GetArrayList(data, 10);
            foreach (byte[] gbuffer in gbuffers)
            {
                byte[] buffer = gbuffer;
                //发送指令码
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_HOLIDAY_CODE, 1, 10))
                {
                    if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                    {
                        return false;
                    }
                    if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                    {
                        return false;
                    }
                    if (!Zd2911Utils.GetResponseCode(buffer, 8))
                    {
                        return false;
                    }
                    ++mark;
                }
            }
            if (mark == gbuffers.Count)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Reads holidays 1 to 30. Each request puts the holiday number in byte 0 of a 2-byte
        /// payload. Each answer becomes 10 bytes of data: the number, a zero byte, then 8 bytes
        /// from reply offset 10. data must hold 300 bytes.
        /// </summary>
        private bool GetHoliday(ref byte[] data)
        {
            bool result = false;
            int mark = 0;
            for (int i = 0; i < 30; ++i)
            {

                byte[] mBuffer = new byte[2];
                mBuffer[0] = (byte)(i + 1);

                //发送指令码
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_HOLIDAY_CODE, 1, 2))
                {
                    if (1 != DeviceComm.SendData(ref mBuffer, mBuffer.Length))
                    {
                        return false;
                    }
                    if (1 != DeviceComm.RecData(ref mBuffer, mBuffer.Length))
                    {
                        return false;
                    }
                    if (!Zd2911Utils.GetResponseCode(mBuffer, 8))
                    {
                        return false;
                    }
                    byte[] gBuffer = new byte[10];
                    gBuffer[0] = (byte)(i + 1);
                    Array.Copy(mBuffer, 10, gBuffer, 2, 8);
                    Array.Copy(gBuffer, 0, data, i * 10, gBuffer.Length);
                    ++mark;
                }
            }
            if (mark == 30)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Requires exactly 144 bytes, which is 24 records of 6 bytes, and sends each piece
        /// returned for piece size 6. Each command announces a length of 8.
        /// </summary>
        private bool SetValidAtTime(ref byte[] data)
        {
            bool result = false;
            int mark = 0;
            if (data.Length != 144)
            {
                return false;
            }
            List<byte[]> gbuffers = Zd2911Utils.GetArrayList(data, 6);
            foreach (byte[] gbuffer in gbuffers)
            {
                byte[] buffer = gbuffer;
                //发送指令码
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_VALID_AT_TIME_CODE, 1, 8))
                {
                    if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                    {
                        return false;
                    }
                    if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                    {
                        return false;
                    }
                    if (!Zd2911Utils.GetResponseCode(buffer, 8))
                    {
                        return false;
                    }
                    ++mark;
                }
            }
            if (mark == gbuffers.Count)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Reads slots 1 to 24 for one type. Each stored record is the type, the slot number, then
        /// 4 bytes from reply offset 10. Slot 6 lands at offset 30. data must hold 144 bytes.
        /// </summary>
        private bool GetValidAtTime(int type, ref byte[] data)
        {
            bool result = false;
            int mark = 0;
            for (int j = 0; j < 24; ++j)
            {
                byte[] mBuffer = new byte[2];
                mBuffer[0] = (byte)type;
                mBuffer[1] = (byte)(j + 1);

                //发送指令码
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_VALID_AT_TIME_CODE, 1, 2))
                {
                    if (1 != DeviceComm.SendData(ref mBuffer, mBuffer.Length))
                    {
                        return false;
                    }
                    if (1 != DeviceComm.RecData(ref mBuffer, mBuffer.Length))
                    {
                        return false;
                    }
                    if (!Zd2911Utils.GetResponseCode(mBuffer, 8))
                    {
                        return false;
                    }
                    byte[] gBuffer = new byte[6];
                    gBuffer[0] = (byte)type;
                    gBuffer[1] = (byte)(j + 1);
                    Array.Copy(mBuffer, 10, gBuffer, 2, 4);
                    Array.Copy(gBuffer, 0, data, j * 6, gBuffer.Length);
                    ++mark;
                }
            }
            if (mark == 24)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Delegates the upload to DeviceComm.UploadSoundData. The upload counts as a success only
        /// when that call returns 1.
        /// </summary>
        private bool UploadSound(int soundType, int offSet, byte[] buffer)
        {
            bool result = false;
            if (1 == DeviceComm.UploadSoundData(soundType, offSet, buffer))
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Sends a 32-byte packet: DIN in bytes 0 to 7, then the UTF-16 name from byte 8,
        /// zero-padded. A null or empty name is rejected, and so is a name longer than 12 UTF-16
        /// code units (24 bytes).
        /// </summary>
        private bool SetUserName(User user)
        {
            bool result = false;
            if (null == user.UserName || string.Empty == user.UserName)
            {
                return false;
            }
            byte[] buf1 = System.BitConverter.GetBytes(user.DIN);
            byte[] buf2 = Encoding.Unicode.GetBytes(user.UserName);
            if (buf2.Length > 24)
                return false;
            int len = 32;
            byte[] buffer = new byte[len];
            Array.Copy(buf1, 0, buffer, 0, buf1.Length);
            Array.Copy(buf2, 0, buffer, 8, buf2.Length);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_USER_NAME_CODE, 0x00, (uint)len))
            {
                if (1 != DeviceComm.SendBigData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref buffer, buffer.Length))
                {
                    return false;
                }
                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }
        
        /// <summary>
        /// After the short reply, a large receive replaces the array. The name is decoded from 24
        /// bytes at offset 12. Every NUL character is removed, not only trailing padding.
        /// </summary>
        private bool GetUserName(ref User user)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(user.DIN);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_USER_NAME_CODE, 1, 8))
            {
                if (1 != DeviceComm.SendData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref index, index.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(index, 8))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref index, index.Length))
                {
                    return false;
                }
                user.UserName = Encoding.Unicode.GetString(index, 12, 24).Replace("\0", "");
                result = true;
            }
            return result;
        }
        
        /// <summary>
        /// Same layout as the name write but for the comment: 44 bytes in all, with up to 36 bytes
        /// (18 UTF-16 code units) from byte 8. A null or empty comment returns false.
        /// </summary>
        private bool SetUserExtInfo(User user)
        {
            bool isTrue = false;
            if (null == user.Comment || string.Empty == user.Comment)
            {
                return false;
            }
            byte[] buf1 = System.BitConverter.GetBytes(user.DIN);
            byte[] buf2 = Encoding.Unicode.GetBytes(user.Comment);
            if (buf2.Length > 36)
                return false;
            int len = 44;
            byte[] buffer = new byte[len];
            Array.Copy(buf1, 0, buffer, 0, buf1.Length);
            Array.Copy(buf2, 0, buffer, 8, buf2.Length);

            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_USER_EXT_INFO_CODE, 0x00, (uint)len))
            {
                if (1 != DeviceComm.SendBigData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref buffer, buffer.Length))
                {
                    return false;
                }
                isTrue = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return isTrue;
        }
        
        /// <summary>
        /// Decodes the comment from 36 bytes at offset 12 of the large reply and removes every NUL
        /// character.
        /// </summary>
        private bool GetUserExtInfo(ref User user)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(user.DIN);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_USER_EXT_INFO_CODE, 1, 8))
            {
                if (1 != DeviceComm.SendData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref index, index.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(index, 8))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref index, index.Length))
                {
                    return false;
                }
                user.Comment = Encoding.Unicode.GetString(index, 12, 36).Replace("\0", "");
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Sends a 10-byte packet with the DIN, the privilege at byte 8 and a zero byte at 9.
        /// </summary>
        private bool SetUserRole(User user)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(user.DIN);
            int len = index.Length + 2;
            byte[] buffer = new byte[len];
            Array.Copy(index, 0, buffer, 0, index.Length);
            buffer[8] = (byte)user.Privilege;
            buffer[9] = 0;
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_USER_ROLE_CODE, 1, (uint)len))
            {
                if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }

                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }
        
        /// <summary>
        /// The payload built by ConvertUserInfoToBytes is sent as large data. The reply is read
        /// with the small receive call.
        /// </summary>
        private bool SetUserAccess(User user)
        {
            bool result = false;
            byte[] buffer = Zd2911Utils.ConvertUserInfoToBytes(user);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_USER_AC_INFO_CODE, 0X00, (uint)buffer.Length))
            {
                if (1 != DeviceComm.SendBigData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }
                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }

        /// <summary>
        /// On a good status, 12 bytes from reply offset 10 go to ConvertBytesToUserInfo. If that
        /// conversion fails, the method reports failure.
        /// </summary>
        private bool GetUserAccess(ref User user)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(user.DIN);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_USER_AC_INFO_CODE, 0x00, 8))
            {
                if (1 != DeviceComm.SendData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref index, index.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(index, 8))
                {
                    return false;
                }
                byte[] buffer = new byte[12];
                Array.Copy(index, 10, buffer, 0, buffer.Length);
                if (!Zd2911Utils.ConvertBytesToUserInfo(buffer, ref user)) return false;
                result = true;
            }
            return result;
        }
        
        /// <summary>
        /// Requests one fingerprint by DIN and slot number. From the large reply, it copies 502
        /// bytes at offset 12 into enroll.Fingerprint at slot × 502. Slot 3 fills bytes 1506 to
        /// 2007, so Fingerprint must already hold at least (slot + 1) × 502 bytes.
        /// </summary>
        private bool ReadFingerprintData(ref Enroll enroll, int fpNum)
        {
            bool result = false;
            byte[] dinBuffer = System.BitConverter.GetBytes(enroll.DIN);
            int len = 9;
            byte[] buffer = new byte[len];
            Array.Copy(dinBuffer, 0, buffer, 0, dinBuffer.Length);
            buffer[8] = (byte)fpNum;
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_READ_FP_DATA_CODE, 1, (uint)len))
            {
                if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(buffer, 8))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref buffer, buffer.Length))
                {
                    return false;
                }
                Array.Copy(buffer, 12, enroll.Fingerprint, fpNum * 502, 502);
                result = true;
            }
            return result;
        }
        
        /// <summary>
        /// Reads the password as 8 ASCII bytes from reply offset 10 and removes every NUL
        /// character.
        /// </summary>
        private bool ReadPassword(ref Enroll enroll)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(enroll.DIN);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_READ_PWD_CODE, 1, 8))
            {
                if (1 != DeviceComm.SendData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref index, index.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(index, 8))
                {
                    return false;
                }
                enroll.Password = Encoding.ASCII.GetString(index, 10, 8).Replace("\0", "");
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Reads the card number as a UInt32 at reply offset 12 and stores it as its decimal
        /// string.
        /// </summary>
        private bool ReadCard(ref Enroll enroll)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(enroll.DIN);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_READ_CARD_ID_CODE, 1, 8))
            {
                if (1 != DeviceComm.SendData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref index, index.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(index, 8))
                {
                    return false;
                }
                enroll.CardID = System.BitConverter.ToUInt32(index, 12).ToString();
                result = true;
            }
            return result;
        }

        /// <summary>
        /// After the short reply, a large receive brings the whole user record. 5136 bytes from
        /// offset 12 go to ConvertBytesToUser, so the reply must be at least 5148 bytes or
        /// Array.Copy throws.
        /// </summary>
        private bool GetEnrollData(ref User user)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(user.DIN);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_USER_ENROLL_CODE, 0x00, (uint)index.Length))
            {
                if (1 != DeviceComm.SendData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref index, index.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(index, 8))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref index, index.Length))
                {
                    return false;
                }
                byte[] buffer = new byte[5136];
                Array.Copy(index, 12, buffer, 0, buffer.Length);
                if (!Zd2911Utils.ConvertBytesToUser(buffer, ref user))
                {
                    return false;
                }
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Rebuilds a partial 5136-byte user buffer in the same layout GetEnrollData decodes.
        /// </summary>
        private bool ReadIcCardData(ref User user)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(user.DIN);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_READ_IC_CARD_CODE, 0x00, (uint)index.Length))
            {
                if (1 != DeviceComm.SendData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref index, index.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(index, 8))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref index, index.Length))
                {
                    return false;
                }
                byte[] buffer = new byte[5136];
                // Bytes 0 to 7 of the buffer come from the 8 bytes at reply offset 12.
                Array.Copy(index, 12, buffer, 0, 8);
                // The 88 bytes from reply offset 20 go to buffer offset 28. Bytes 8 to 27, and
                // everything after 115, stay zero.
                Array.Copy(index, 20, buffer, 8 + 20, 88);
                if (!Zd2911Utils.ConvertBytesToUser(buffer, ref user))
                {
                    return false;
                }
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Mirrors the IC card read. The 96-byte payload is the first 8 bytes of the full user
        /// buffer followed by its bytes 28 to 115, skipping bytes 8 to 27.
        /// </summary>
        private bool WriteIcCardData(User user)
        {
            bool isTrue = false;
            byte[] buffer = Zd2911Utils.ConvertUserToBytes(user);
            byte[] icCardInfo = new byte[96];
            Array.Copy(buffer, icCardInfo, 8);
            Array.Copy(buffer, 8 + 20, icCardInfo, 8, icCardInfo.Length - 8);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_WRITE_IC_CARD_CODE, 0x00, (uint)icCardInfo.Length))
            {
                if (1 != DeviceComm.SendBigData(ref icCardInfo, icCardInfo.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref icCardInfo, icCardInfo.Length))
                {
                    return false;
                }

                isTrue = Zd2911Utils.GetResponseCode(icCardInfo, 8);
            }
            return isTrue;
        }

        /// <summary>
        /// Sends the DIN with a zero byte appended, making 9 bytes.
        /// </summary>
        private bool ClearIcCardData(User user)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(user.DIN);
            int len = index.Length + 1;
            byte[] buffer = new byte[len];
            Array.Copy(index, 0, buffer, 0, index.Length);
            buffer[index.Length] = 0;
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_CLEAR_IC_CARD_CODE, 1, (uint)len))
            {
                if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }

                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }

        /// <summary>
        /// Sends one fingerprint as 512 bytes: DIN, slot number, role, then the 502 template bytes
        /// for that slot. Slot 2 takes Fingerprint bytes 1004 to 1505.
        /// </summary>
        private bool WriteFingerprintData(Enroll enroll, int fpNum, int userRole)
        {
            bool result = false;
            int len = 512;
            byte[] buffer = new byte[len];
            byte[] dinBuffer = System.BitConverter.GetBytes(enroll.DIN);
            Array.Copy(dinBuffer, 0, buffer, 0, dinBuffer.Length);
            buffer[8] = (byte)fpNum;
            buffer[9] = (byte)userRole;
            Array.Copy(enroll.Fingerprint, fpNum * 502, buffer, 10, 502);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_WRITE_FP_DATA_CODE, 0x00, (uint)len))
            {
                if (1 != DeviceComm.SendBigData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref buffer, buffer.Length))
                {
                    return false;
                }
                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }

        /// <summary>
        /// Sends 18 bytes: DIN, role, a fixed 1 at byte 9, and the ASCII password from byte 10. A
        /// password longer than 8 bytes makes Array.Copy throw.
        /// </summary>
        private bool WritePassword(Enroll enroll, int userRole)
        {
            bool result = false;
            byte[] buf1 = System.BitConverter.GetBytes(enroll.DIN);
            int len = buf1.Length + 8 + 2;
            byte[] buffer = new byte[len];
            Array.Copy(buf1, 0, buffer, 0, buf1.Length);
            buffer[8] = (byte)userRole;
            buffer[9] = 1;
            byte[] buf2 = Encoding.ASCII.GetBytes(enroll.Password);
            Array.Copy(buf2, 0, buffer, 10, buf2.Length);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_WRITE_PWD_CODE, 0x00, (uint)len))
            {
                if (1 != DeviceComm.SendBigData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecBigData(ref buffer, buffer.Length))
                {
                    return false;
                }
                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }

        /// <summary>
        /// Sends 13 bytes: DIN, the card number parsed from CardID as a UInt32 at bytes 8 to 11,
        /// and the role at byte 12. A non-numeric CardID throws during parsing.
        /// </summary>
        private bool WriteCard(Enroll enroll, int userRole)
        {
            bool result = false;
            byte[] buf1 = System.BitConverter.GetBytes(enroll.DIN);
            int len = buf1.Length + 4 + 1;
            byte[] buffer = new byte[len];
            Array.Copy(buf1, 0, buffer, 0, buf1.Length);
            uint cardID = System.Convert.ToUInt32(enroll.CardID);
            Array.Copy(System.BitConverter.GetBytes(cardID), 0, buffer, 8, 4);
            buffer[12] = (byte)userRole;
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_WRITE_CARD_ID_CODE, 1, (uint)len))
            {
                if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }
                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }

        /// <summary>
        /// Writes a user's enroll data one item at a time. First, each fingerprint slot 0 to 9 for
        /// which BitCheck on the enroll type is non-zero. Then the password if set, the card if it
        /// parses as non-zero, the role (always), the name if set, and the comment if set. The
        /// first failure ends the method, leaving earlier items already written on the device.
        /// </summary>
        private bool SetEnrollDataByRS485(User user)
        {
            bool result = false;
            
            Enroll enroll = user.Enrolls[0];
            for (int i = 0; i < 10; ++i)
            {
                if (0 != Zd2911Utils.BitCheck((int)enroll.EnrollType, i))
                {
                    result = WriteFingerprintData(enroll, i, user.Privilege);
                    if (!result)
                    {
                        return false;
                    }
                }
            }
            //发送密码
            if (!string.IsNullOrEmpty(enroll.Password))
            {
                result = WritePassword(enroll, user.Privilege);
                if (!result)
                {
                    return false;
                }
            }
            //发送卡号
            if (0 != System.Convert.ToUInt32(enroll.CardID))
            {
                result = WriteCard(enroll, user.Privilege);
                if (!result)
                {
                    return false;
                }
            }

            result = SetUserRole(user);
            if (!result)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(user.UserName))
            {
                result = SetUserName(user);
                if (!result)
                {
                    return false;
                }
            }
            if (!string.IsNullOrEmpty(user.Comment))
            {
                result = SetUserExtInfo(user);
                if (!result)
                {
                    return false;
                }
            }

            result = true;
            return result;
        }

        /// <summary>
        /// A serial link gets the item-by-item path. Every other transport sends the whole user
        /// buffer from ConvertUserToBytes as one large packet.
        /// </summary>
        private bool SetEnrollData(User user)
        {
            bool result = false;
            if (DeviceComm.Device.CommunicationType.Equals(CommunicationType.Serial))
            {
                result = SetEnrollDataByRS485(user);
            }
            else
            {
                byte[] buffer = Zd2911Utils.ConvertUserToBytes(user);
                //发送指令码
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_USER_ENROLL_CODE, 0x00, (uint)buffer.Length))
                {
                    if (1 != DeviceComm.SendBigData(ref buffer, buffer.Length))
                    {
                        return false;
                    }
                    if (1 != DeviceComm.RecBigData(ref buffer, buffer.Length))
                    {
                        return false;
                    }
                    result = Zd2911Utils.GetResponseCode(buffer, 8);
                }
            }
            return result;
        }

        /// <summary>
        /// Uploads a resource in pieces of 1024 - 36 = 988 bytes. Each piece has a 12-byte header:
        /// type, index, absolute offset and piece length. A 2000-byte buffer at offset 0 goes as
        /// pieces at 0 and 988, then 24 bytes at 1976. An empty buffer sends nothing and returns
        /// false.
        /// </summary>
        private bool SetResource(byte[] buffer, ushort type, ushort index, uint offset)
        {
            bool result = false;
            int i;
            int count;
            int mod = 1024 - 36;
            int len = buffer.Length;
            count = len / mod;
            byte[] btType = BitConverter.GetBytes(type);
            byte[] btIndex = BitConverter.GetBytes(index);

            for (i = 0; i < count; i++)
            {
                byte[] btTemp = new byte[mod + 12];
                uint iTempLen = (uint)mod;
                uint iOffset = (uint)(i * mod + offset);
                byte[] btLen = BitConverter.GetBytes(iTempLen);
                byte[] btOffSet = BitConverter.GetBytes(iOffset);

                Array.Copy(btType, 0, btTemp, 0, 2);
                Array.Copy(btIndex, 0, btTemp, 2, 2);
                Array.Copy(btOffSet, 0, btTemp, 4, 4);
                Array.Copy(btLen, 0, btTemp, 8, 4);
                Array.Copy(buffer, i * mod, btTemp, 12, mod);

                //发送指令码
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_RESOURCE_CODE, 0x00, (uint)btTemp.Length))
                {
                    if (1 != DeviceComm.SendBigData(ref btTemp, btTemp.Length))
                    {
                        return false;
                    }
                    if (1 != DeviceComm.RecBigData(ref btTemp, btTemp.Length))
                    {
                        return false;
                    }
                    result = Zd2911Utils.GetResponseCode(btTemp, 8);
                    // Stops at the first piece the device rejects. A piece whose SendCommand does
                    // not return 1 is skipped without stopping.
                    if (!result)
                        return result;
                }
            }
            // After the loop, i equals the number of full pieces, so the remainder starts right
            // after them.
            count = len % mod;
            if (count > 0)
            {
                byte[] btTemp = new byte[count + 12];
                uint iTempLen = (uint)count;
                uint iOffset = (uint)(i * mod + offset);
                byte[] btLen = BitConverter.GetBytes(iTempLen);
                byte[] btOffSet = BitConverter.GetBytes(iOffset);

                Array.Copy(btType, 0, btTemp, 0, 2);
                Array.Copy(btIndex, 0, btTemp, 2, 2);
                Array.Copy(btOffSet, 0, btTemp, 4, 4);
                Array.Copy(btLen, 0, btTemp, 8, 4);
                Array.Copy(buffer, i * mod, btTemp, 12, count);

                //发送指令码
                if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_RESOURCE_CODE, 0x00, (uint)btTemp.Length))
                {
                    if (1 != DeviceComm.SendBigData(ref btTemp, btTemp.Length))
                    {
                        return false;
                    }
                    if (1 != DeviceComm.RecBigData(ref btTemp, btTemp.Length))
                    {
                        return false;
                    }
                    result = Zd2911Utils.GetResponseCode(btTemp, 8);
                }
            }
            return result;
        }

        /// <summary>
        /// Sends the DIN followed by the slot number as a 9-byte request.
        /// </summary>
        private bool ClearFingerprintData(Enroll enroll, int fpNum)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(enroll.DIN);
            int len = index.Length + 1;
            byte[] buffer = new byte[len];
            Array.Copy(index, 0, buffer, 0, index.Length);
            buffer[index.Length] = (byte)fpNum;
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_CLEAR_FP_CODE, 1, (uint)len))
            {
                if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }

                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }

        /// <summary>
        /// Sends only the 8-byte DIN with the password clear command.
        /// </summary>
        private bool ClearPassword(Enroll enroll)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(enroll.DIN);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_CLEAR_PWD_CODE, 1, (uint)index.Length))
            {
                if (1 != DeviceComm.SendData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref index, index.Length))
                {
                    return false;
                }
                result = Zd2911Utils.GetResponseCode(index, 8);
            }
            return result;
        }

        /// <summary>
        /// Sends only the 8-byte DIN with the card clear command.
        /// </summary>
        private bool ClearCard(Enroll enroll)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(enroll.DIN);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_CLEAR_CARD_CODE, 1, (uint)index.Length))
            {
                if (1 != DeviceComm.SendData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref index, index.Length))
                {
                    return false;
                }

                result = Zd2911Utils.GetResponseCode(index, 8);
            }
            return result;
        }
        
        /// <summary>
        /// Clears the fingerprint slots 0 to 9 for which BitCheck on the enroll type is non-zero,
        /// then the password if position 10 checks non-zero, then the card if position 11 does. It
        /// stops at the first failure. Returns true if nothing needed clearing.
        /// </summary>
        private bool ClearEnrollData(User user)
        {
            bool result = false;
            Enroll enroll = user.Enrolls[0];
            for (int i = 0; i < 10; ++i)
            {
                if (0 != Zd2911Utils.BitCheck((int)enroll.EnrollType, i))
                {
                    result = ClearFingerprintData(enroll, i);
                    if (!result)
                    {
                        return false;
                    }
                }
            }
            if (0 != Zd2911Utils.BitCheck((int)enroll.EnrollType, 10))
            {
                result = ClearPassword(enroll);
                if (!result)
                {
                    return false;
                }
            }
            if (0 != Zd2911Utils.BitCheck((int)enroll.EnrollType, 11))
            {
                result = ClearCard(enroll);
                if (!result)
                {
                    return false;
                }
            }
            result = true;
            return result;
        }
        
        /// <summary>
        /// Sends the DIN followed by the type as one byte, so values above 255 keep only their low
        /// 8 bits.
        /// </summary>
        private bool SetUserAtType(User user, int type)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(user.DIN);
            int len = index.Length + 1;
            byte[] buffer = new byte[len];
            Array.Copy(index, 0, buffer, 0, index.Length);
            buffer[index.Length] = (byte)type;
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_USER_AT_TYPE_CODE, 1, (uint)len))
            {
                if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }

                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }

        /// <summary>
        /// Reads the type from reply offset 10. type is left unchanged on failure.
        /// </summary>
        private bool GetUserAtType(User user, ref int type)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(user.DIN);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_USER_AT_TYPE_CODE, 1, (uint)index.Length))
            {
                if (1 != DeviceComm.SendData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref index, index.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(index, 8))
                {
                    return false;
                }
                type = index[10];
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Sends the DIN followed by the caller's bytes unchanged, announcing the combined length.
        /// </summary>
        private bool SetUserPeriod(User user, byte[] data)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(user.DIN);
            int len = index.Length + data.Length;
            byte[] buffer = new byte[len];
            Array.Copy(index, 0, buffer, 0, index.Length);
            Array.Copy(data, 0, buffer, index.Length, data.Length);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_SET_USER_PERIOD_CODE, 1, (uint)len))
            {
                if (1 != DeviceComm.SendData(ref buffer, buffer.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref buffer, buffer.Length))
                {
                    return false;
                }

                result = Zd2911Utils.GetResponseCode(buffer, 8);
            }
            return result;
        }
        
        /// <summary>
        /// Copies data.Length bytes from reply offset 10, so the caller decides how much is read by
        /// the size of the array it passes in.
        /// </summary>
        private bool GetUserPeriod(User user, ref byte[] data)
        {
            bool result = false;
            byte[] index = System.BitConverter.GetBytes(user.DIN);
            //发送指令码
            if (1 == DeviceComm.SendCommand(ZdDeviceCommand.CMD2911_GET_USER_PERIOD_CODE, 1, (uint)index.Length))
            {
                if (1 != DeviceComm.SendData(ref index, index.Length))
                {
                    return false;
                }
                if (1 != DeviceComm.RecData(ref index, index.Length))
                {
                    return false;
                }
                if (!Zd2911Utils.GetResponseCode(index, 8))
                {
                    return false;
                }
                Array.Copy(index, 10, data, 0, data.Length);
                result = true;
            }
            return result;
        }
    }
}
