/*
 * Drives attendance and access terminals over a DeviceComm link, turning the base class's generic
 * user and device property requests into numbered device commands. Open must run first: it binds
 * Device to DeviceComm, starts the link and sets the ZD2910, ZD2912, ZDS300 and ZD29XX flags that
 * later methods read to pick command variants, buffer sizes and record layouts. The SetProperty
 * and GetProperty overrides dispatch on the property enum to private helpers that mostly share one
 * exchange: SendCommand, then any payload transfer, then RecExeResult, where each step must return
 * 1 and the first result value must be nonzero. The helpers convert raw byte blocks into Record,
 * User and Enroll objects and back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace Velnoro.Devices
{
    /// <summary>
    /// ZD100系列机具连接类
    /// </summary>
    internal class Zd100Connection : DeviceConnection
    {
        /// <summary>
        /// 该记录为卡号
        /// </summary>
        private const int DATA_TYPE_CARD = 3;

        /// <summary>
        /// Data-type codes 1, 2 and 3 (fingerprint, password, card) are sent as the first command
        /// parameter of the enroll get, set and delete commands. SetEnrollData ORs them with the
        /// shifted privilege, and DeleteEnrollData adds the values 4 and 5 for all-finger and
        /// all-data deletion.
        /// </summary>
        private const int DATA_TYPE_PWD = 2;

        /// <summary>
        /// 该记录为指纹数据（不含密码、卡号）
        /// </summary>
        private const int DATA_TYPE_FP = 1;

        /// <summary>
        /// 执行失败
        /// </summary>
        internal const long EXE_RES_FALSE = 0L;

        #region 名
        /// <summary>
        /// 泰国字母起始代码
        /// </summary>
        private const int ThaiMinUnicode = 0x0E00;
        /// <summary>
        /// 泰国字母终止代码
        /// </summary>
        private const int ThaiMaxUnicode = 0x0EFF;
        /// <summary>
        /// 姓名咱用空间（ZD100）
        /// </summary>
        private const int NameLenghtNormal = 8;
        /// <summary>
        /// 长姓名长度（ZD200）
        /// </summary>
        private const int LongNameLenght = 20;
        /// <summary>
        /// 公司名长度
        /// </summary>
        private const int ConpanyNameLenght = 20;
        #endregion

        #region 响铃区块
        /// <summary>
        /// 响铃区块数目（ZD2910）
        /// </summary>
        private const int BellGroupCount2910 = 10;
        /// <summary>
        /// 响铃区块数目
        /// </summary>
        private const int BellGroupCount = 8;
        #endregion


        /// <summary>
        /// 532K Byte
        /// </summary>
        private const uint ROM_IMAGE_SIZE = 532 * 1024;

        /// <summary>
        /// 连接机具
        /// </summary>
        /// <returns></returns>
        public override int Open()
        {
            // StartComm's return value is both a success indicator and a model code. The flags
            // below are derived from it and persist for the connection's life, so every other
            // method assumes Open has run. Because ZD29XX ORs three flags, ZDS300 and ZD2912
            // devices take the shared ZD29XX branches as well as their own. The three specific
            // flags cannot overlap, since each compares the same code with a different value.
            DeviceComm.Device = Device;
            int code = DeviceComm.StartComm();

            ZD2910 = code == (int)SB300DeviceModel.ZD2910;
            ZD2912 = code == (int)SB300DeviceModel.ZD2912;
            ZDS300 = code == 17967458;
            ZD29XX = (ZD2910 | ZD2912 | ZDS300);

            // Any positive code maps to 100 and anything else to 0, so callers see a fixed success
            // value rather than the model code. A positive code that matches none of the three
            // comparisons still opens, with all model flags false, and is then handled as a plain
            // ZD100.
            return code > 0 ? 100 : 0;
        }

        /// <summary>
        /// 终止通讯
        /// </summary>
        public override void Close()
        {
            // Close tolerates a null DeviceComm, so it can run even if Open never did. It does not
            // reset the model flags; a later Open recomputes them.
            if (DeviceComm != null)
                DeviceComm.ExitComm();
        }

        /// <summary>
        /// 可用/禁用设备
        /// </summary>
        /// <param name="bEnable"></param>
        /// <returns></returns>
        protected override bool EnableDevice(long bEnable)
        {
            // Any nonzero bEnable enables the device; only EXE_RES_FALSE (0) disables it. Neither
            // command carries parameters, and the send must return 1 before the device's reply is
            // read.
            Boolean Result = bEnable == EXE_RES_FALSE ?
                DeviceComm.SendCommand(ZdDeviceCommand.CMD_DISABLE_DEVICE, 0, 0) == 1 :
                DeviceComm.SendCommand(ZdDeviceCommand.CMD_ENABLE_DEVICE, 0, 0) == 1;

            if (Result)
            {
                #region 接收命令的回复
                // The device acknowledges with a result pair. Success needs RecExeResult to return
                // 1 and the first value to be nonzero, so a command that was transmitted but
                // refused by the device still yields false.
                ulong retVal = 0, rcvCommand = 0;
                Result = DeviceComm.RecExeResult(ref retVal, ref rcvCommand) == 1
                         && retVal != EXE_RES_FALSE;
                #endregion
            }
            return Result;
        }

        /// <summary>
        /// Routes a user-level write to the matching helper. extraProperty carries the helper's
        /// switch: the long-name flag for names and the set-versus-delete flag for enrollments. In
        /// those cases it must be a boxed Boolean or the cast throws. UserExtInfo and Messages are
        /// accepted but do nothing and return false, as does any unlisted property.
        /// </summary>
        public override bool SetProperty(UserProperty property, object extraProperty, User user, object extraData)
        {
            bool success = false;

            switch (property)
            {
                case UserProperty.UserName:
                    bool longName = (Boolean)extraProperty;
                    success = SetUserName(user,longName);
                    break;

                // Only the first enrollment is acted on. True in extraProperty uploads it and
                // false deletes it; a user with no enrollments returns false without contacting
                // the device.
                case UserProperty.Enroll:
                    if( user.Enrolls.Count > 0)
                        success = (Boolean)extraProperty ? SetEnrollData(user) : DeleteEnrollData(user.Enrolls[0]);
                    break;

                case UserProperty.UserExtInfo:
                    break;

                case UserProperty.AccessControlSettings:
                    // 局部设定 (门禁)
                    success = SetUserCtrl(user);
                    break;

                case UserProperty.Messages:
                    break;

                // ModifyPrivilege builds its second command parameter from Enrolls[0], so the
                // count check guards that index.
                case UserProperty.Privilege:
                    if (user.Enrolls.Count > 0)
                        success = ModifyPrivilege(user);
                    break;
            }

            return success;
        }

        /// <summary>
        /// Mirror of the user-level SetProperty: each helper fills the ref user in place, and the
        /// same enum cases are no-ops. GetEnrollData and GetUserPrivilege read
        /// Enrolls[0].EnrollType to decide what to request, so the caller must seed the user with
        /// an enrollment of the wanted type before calling.
        /// </summary>
        public override bool GetProperty(UserProperty property, object extraProperty, ref User user, ref object extraData)
        {
            bool success = false;

            switch (property)
            {
                case UserProperty.UserName:
                    bool longName = (Boolean)extraProperty;
                    success = GetUserName(ref user,longName);
                    break;

                case UserProperty.Enroll:
                    if (user.Enrolls.Count > 0)
                        success = GetEnrollData(ref user);
                    break;

                case UserProperty.UserExtInfo:
                    break;

                case UserProperty.AccessControlSettings:
                    // 局部设定 (门禁)
                    success = GetUserCtrl(ref user);
                    break;

                case UserProperty.Messages:
                    break;

                case UserProperty.Privilege:
                    if (user.Enrolls.Count > 0)
                        success = GetUserPrivilege(ref user);
                    break;
            }

            return success;
        }

        /// <summary>
        /// Routes a device-level write. extraData carries the payload, and its runtime type must
        /// match the case (byte array, DoorStatus, List&lt;DateTime&gt;, or a value whose ToString
        /// parses as a number), otherwise the cast or conversion throws. The device parameter is
        /// not read; every helper acts through the connection's own DeviceComm.
        /// </summary>
        public override bool SetProperty(DeviceProperty property, object extraProperty, Device device, object extraData)
        {
            bool success = false;

            switch (property)
            {
                case DeviceProperty.FirmwareVersion:
                    break;

                case DeviceProperty.FirmwareUpgrade:
                    // FirmwareUpgrade pads the image to the fixed ROM size, so the length passed
                    // here is the caller's raw image length.
                    byte[] data = (byte[])extraData;
                    success = FirmwareUpgrade(data, data.Length);
                    break;

                case DeviceProperty.Bell:
                    byte[] byteArrayData = (byte[])extraData;
                    success = SetBellTime(byteArrayData);
                    break;

                case DeviceProperty.DoorControl:
                    success = SetDoorStatus((DoorStatus)extraData);
                    break;

                case DeviceProperty.AccessControlSettings:
                    // extraProperty selects the access-control sub-command. An unlisted value,
                    // such as LogWatch, which is handled only on the read side, leaves success
                    // false.
                    switch ((AccessContorlCommand)extraProperty)
                    {
                        case AccessContorlCommand.PassTime:
                            List<DateTime> lstPasses = (List<DateTime>)extraData;
                            success = SetPassTime(lstPasses);
                            break;

                        case AccessContorlCommand.GroupTime:
                            byte[] bytGroupTimes = (byte[])extraData;
                            success = SetGroupTime(bytGroupTimes);
                            break;

                        case AccessContorlCommand.TimeZone:
                            byte[] times = (byte[])extraData;
                            success = SetTimeZone(times);
                            break;

                        case AccessContorlCommand.LockGroup:
                            byte[] bytGroups = (byte[])extraData;
                            success = SetLockGroup(bytGroups);
                            break;

                        case AccessContorlCommand.DoorKey:
                            byte[] byDoorKey = (byte[])extraData;
                            success = SetDoorKey(byDoorKey);
                            break;

                    }
                    break;

                case DeviceProperty.InitSettings:
                    byte[] settings = (byte[])extraData;
                    // True selects the write direction of InitSettings, which sends the caller's
                    // array at its own length.
                    success = InitSettings(ref settings, true);
                    break;

                case DeviceProperty.PowerOff:
                    success = PowerOffDevice();
                    break;

                case DeviceProperty.DeviceTime:
                    // Nothing from extraData is used; the device clock is set from the host's
                    // current local time.
                    success = SetDeviceTime();
                    break;

                case DeviceProperty.ScreenBrightness:
                    // Brightness here, and the enable code below, are parsed from extraData's
                    // string form, so boxed numbers and numeric strings both work. A non-numeric
                    // string throws FormatException.
                    ulong brightness = Convert.ToUInt64(extraData.ToString());
                    success = SetScreenBrightness(brightness);
                    break;

                // The ManagementRecords, AttRecords and Enrolls writes each erase the
                // corresponding store on the device and need no payload.
                case DeviceProperty.ManagementRecords:
                    success = EmptySuperLogData();
                    break;

                case DeviceProperty.AttRecords:
                    success = EmptyGeneralLogData();
                    break;

                case DeviceProperty.Enrolls:
                    success = EmptyEnrollData();
                    break;

                case DeviceProperty.Enable:
                    Int64 enableCode = Convert.ToInt64(extraData.ToString());
                    success = EnableDevice(enableCode);
                    break;

                case DeviceProperty.WelcomeTitle:
                    // Display mode 1 is the only mode for which SetWelcomeTitle builds a payload.
                    success = SetWelcomeTitle(1, (String)extraData);
                    break;

                default:
                    break;
            }

            return success;
        }

        /// <summary>
        /// Routes a device-level read. Each case allocates the output at the size its helper
        /// expects, calls the helper, and boxes the result into extraData even when the helper
        /// failed. Callers must therefore check the returned flag before trusting extraData. The
        /// FirmwareUpgrade and PowerOff cases leave both extraData and the result untouched.
        /// </summary>
        public override bool GetProperty(DeviceProperty property, object extraProperty, ref Device device, ref object extraData)
        {
            bool success = false;

            switch (property)
            {
                // A FirmwareVersion read returns the device's product code string.
                case DeviceProperty.FirmwareVersion:
                    string code = string.Empty;
                    success = GetProductCode(ref code);
                    extraData = code;
                    break;

                case DeviceProperty.FirmwareUpgrade:
                    break;

                case DeviceProperty.Bell:
                    // The 40-byte buffer is only a placeholder. GetBellTime replaces it with 33 or
                    // 41 bytes, depending on the model, and the extra trailing byte holds the
                    // device's group value.
                    byte[] bellData = new byte[40];
                    success = GetBellTime(ref bellData);
                    extraData = bellData;
                    break;

                case DeviceProperty.DoorControl:
                    // Unidefind is the starting value and stays in extraData when the device
                    // reports a zero state.
                    DoorStatus status = DoorStatus.Unidefind;
                    success = GetDoorStatus(ref status);
                    extraData = status;
                    break;

                case DeviceProperty.AccessControlSettings:
                    switch ((AccessContorlCommand)extraProperty)
                    {
                        case AccessContorlCommand.PassTime:
                            List<DateTime> passes = new List<DateTime>();
                            success = GetPassTime(ref passes);
                            extraData = passes;
                            break;

                        case AccessContorlCommand.GroupTime:
                            // The sizes 320, 224 and 40 match the lengths the write-side helpers
                            // demand, so a value read here can be written back unchanged. The
                            // one-byte door-key array is replaced by a 20-byte block inside
                            // GetDoorKey.
                            byte[] bytGroupTimes = new byte[320];
                            success = GetGroupTime(ref bytGroupTimes);
                            extraData = bytGroupTimes;
                            break;

                        case AccessContorlCommand.TimeZone:
                            byte[] times = new byte[224];
                            success = GetTimeZone(ref times);
                            extraData = times;
                            break;

                        case AccessContorlCommand.LockGroup:
                            byte[] bytGroups = new byte[40];
                            success = GetLockGroup(ref bytGroups);
                            extraData = bytGroups;
                            break;

                        case AccessContorlCommand.DoorKey:
                            byte[] byDoorKey = new byte[1];
                            success = GetDoorKey(ref byDoorKey);
                            extraData = byDoorKey;
                            break;

                        case AccessContorlCommand.LogWatch:
                            // LogWatch exists only on the read side and returns a single Record.
                            Record @record = new Record();
                            success = LogWatchGet(ref @record);
                            extraData = @record;
                            break;
                    }
                    break;

                case DeviceProperty.WelcomeTitle:
                    string name = string.Empty;
                    success = GetWelcomeTitle(ref name);
                    extraData = name;
                    break;

                case DeviceProperty.InitSettings:
                    // For InitSettings reads the caller decides the size: extraProperty must be a
                    // boxed int giving the number of bytes to receive.
                    int iOutLenth = (int)extraProperty;
                    byte[] outSettings = new byte[iOutLenth];
                    success = InitSettings(ref outSettings, false);
                    extraData = outSettings;
                    break;

                case DeviceProperty.Status:
                    ulong outData = 0;
                    // extraProperty selects the status item. The 64-bit result is truncated to
                    // Int32 and returned as its four BitConverter bytes, so values above
                    // int.MaxValue lose their high bits.
                    DeviceZD100Status dwStatus = (DeviceZD100Status)extraProperty;
                    success = GetDeviceStatus(dwStatus, ref outData);
                    extraData = BitConverter.GetBytes((Int32)outData);
                    break;

                case DeviceProperty.PowerOff:
                    // nothing to do ...
                    break;

                case DeviceProperty.DeviceTime:
                    // The initial value only fills the variable. On success GetDeviceTime
                    // overwrites it; on failure the host's current time is what ends up in
                    // extraData.
                    DateTime time = DateTime.Now;
                    success = GetDeviceTime(ref time);
                    extraData = time;
                    break;

                case DeviceProperty.ManagementRecords:
                    List<Record> records = new List<Record>();
                    // True in extraProperty reads only records not yet fetched; false reads the
                    // whole log.
                    Boolean newRecord = (Boolean)extraProperty;
                    success = ReadSuperLogData(newRecord, ref records);
                    extraData = records;
                    break;

                case DeviceProperty.AttRecords:
                    Boolean newrecord = (Boolean)extraProperty;
                    List<Record> recordall = new List<Record>();
                    success = ReadGeneralLogData(newrecord, ref recordall);
                    extraData = recordall;
                    break;

                case DeviceProperty.Enrolls:
                    List<User> users = new List<User>();
                    success = ReadAllUserID(ref users);
                    extraData = users;
                    break;

                case DeviceProperty.ManagementRecordsCount:
                    ulong UnReadRecord = 0;
                    ulong TotalRecord = 0;
                    success = GetRecordCount(RecordType.ManagementLog, ref UnReadRecord, ref TotalRecord);

                    // Count replies are packed into eight bytes: the unread count in bytes 0–3 and
                    // the total in bytes 4–7, each as a BitConverter Int32. For example, 20 unread
                    // out of 120 stored gives the Int32 encodings of 20 and 120 side by side.
                    byte[] count = new byte[8];
                    Array.Copy(BitConverter.GetBytes((Int32)UnReadRecord), count, 4);
                    Array.Copy(BitConverter.GetBytes((Int32)TotalRecord), 0, count, 4, 4);

                    extraData = count;
                    break;

                case DeviceProperty.AttRecordsCount:
                    ulong NewRecord = 0;
                    ulong AllRecord = 0;
                    success = GetRecordCount(RecordType.AttRecordLog, ref NewRecord, ref AllRecord);

                    byte[] allcount = new byte[8];
                    Array.Copy(BitConverter.GetBytes((Int32)NewRecord), allcount, 4);
                    Array.Copy(BitConverter.GetBytes((Int32)AllRecord), 0, allcount, 4, 4);

                    extraData = allcount;
                    break;
            }

            return success;
        }

        /// <summary>
        /// Eight-byte attendance record for plain ZD100 devices: uint seconds, ushort user id, an
        /// action byte and an anti-passback byte. This matches the fixed stride of 8 in
        /// ReadGeneralLogData. Field order must stay as declared, because records are overlaid on
        /// the received bytes with BytesToStruct.
        /// </summary>
        private struct ALOG_INFO
        {
            public uint dwSeconds;
            public ushort wId;
            public Byte byAction;
            public Byte bAntipassOut;
        };

        /// <summary>
        /// Management record for plain ZD100 devices. Its fields total 10 bytes, but the uint
        /// forces 4-byte alignment, so Marshal.SizeOf reports 12 and ReadSuperLogData slices the
        /// received block into 12-byte records.
        /// </summary>
        internal struct SLOG_INFO
        {
            public uint dwSeconds;
            public ushort wSid;
            public ushort wId;
            public byte bySubid;
            public byte byAction;
        };

        /// <summary>
        /// One entry of the user-ID listing: a 4-byte ID followed by four single bytes, 8 bytes in
        /// all. This is the stride ReadAllUserID uses to split the received block.
        /// </summary>
        private struct EnrollUserID
        {
            public uint ID;
            public byte EMachineNumber;
            public byte BackupNumber;
            public byte MachinPrivilege;
            public byte Enable;
        };

        /// <summary>
        /// Short-name packet that SetUserName sends for ZD100 and ZD2910: a ushort id, 10 name
        /// bytes and 96 data bytes, which is 108 bytes when marshalled. SetUserName allocates both
        /// arrays at their SizeConst lengths before packing.
        /// </summary>
        private struct NameInfo
        {
            public ushort wId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public byte[] NameA;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 96)]
            public byte[] Data;
        };

        /// <summary>
        /// Long-name packet: a ushort id, 22 name bytes and 240 data bytes, which is 264 bytes when
        /// marshalled. SetUserName uses it for long names. SetWelcomeTitle reuses it for company
        /// text, with wId holding the display mode instead of a user number.
        /// </summary>
        private struct PACKED_NAME_INFO_LONG
        {
            public ushort wId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
            public byte[] NameA;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 240)]
            public byte[] Data;
        };




        #region 管理记录
        /// <summary>
        /// 读取管理记录
        /// </summary>
        /// <param name="newRecord"></param>
        /// <param name="records"></param>
        /// <returns></returns>
        private bool ReadSuperLogData(Boolean newRecord, ref List<Record> records)
        {
            // Reads management log entries and appends them to records, which is not cleared
            // first. The method queries the counts, requests a range, receives a block whose
            // record size depends on the model, and converts each record. Conversion runs whenever
            // the block was allocated, even if a later step of the exchange failed, so the list
            // can gain entries while the method returns false.
            ulong retVal = 0;
            ulong retCommand = 0;
            ulong retTimes = 0;
            ulong countRecord = 0, alreadyCount = 0;
            int iTotal = 0, iStructSize = 0;
            byte[] byData = null;
            bool success = false;

            // GetRecordCount's first out value is the unread count and its second is the total. So
            // countRecord is the unread count and alreadyCount is the total, despite its name. A
            // total of zero skips the request and returns true with no records.
            success = GetRecordCount(RecordType.ManagementLog, ref countRecord, ref alreadyCount);

            if (success && alreadyCount > 0)
            {
                // The request sends (iCount, iOne). With 120 stored and 20 unread, a new-only read
                // sends (101, 20) and a full read sends (1, 120). When there are no unread records
                // iOne is 0, no request is made and the method returns true.
                ulong iOne = newRecord ? countRecord : alreadyCount;
                ulong iCount = newRecord ? alreadyCount - iOne + 1 : 1;
                if (iOne != 0)
                {
                    success = false;
                    if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_SLOG_GET, iCount, iOne) == 1)
                    {
                        if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                        {
                            #region
                            // The stride must match the device's layout exactly, because the block
                            // is sliced by it: ZD2912 uses the SB2910 v2 layout, ZD2910 and ZDS300
                            // use the 2910 layout, and plain ZD100 uses the 12-byte SLOG_INFO. The
                            // reply's second value is the number of records actually returned, and
                            // it sizes the receive buffer.
                            if (ZD29XX)
                            {
                                iStructSize = ZD2912 ? Marshal.SizeOf(typeof(SLOG_INFO_EXT_SB2910_v2)) : Marshal.SizeOf(typeof(SLOG_INFO_EXT_2910));
                            }
                            else
                            {
                                iStructSize = Marshal.SizeOf(typeof(SLOG_INFO));
                            }
                            iTotal = iStructSize * (int)retTimes;
                            byData = new byte[iTotal];
                            #endregion

                            if (DeviceComm.RecBigData(ref byData, iTotal) == 1)
                            {
                                #region
                                // ZD29XX devices expect the host to echo the received record count
                                // as a four-byte block before they send the closing result. If
                                // that echo fails, the method returns false at once without
                                // converting anything.
                                if (ZD29XX)
                                {
                                    byte[] byCount = BitConverter.GetBytes((Int32)retTimes);
                                    if (DeviceComm.SendData(ref byCount, 4) != 1)
                                        return false;
                                }
                                #endregion
                                success = DeviceComm.RecExeResult(ref retVal, ref retCommand) == 1 && retVal != 0 && retVal != 0;
                            }
                        }
                    }

                }
            }

            // Device action codes differ from Record's action numbering, so each model family has
            // a lookup table indexed by the device's action byte: 28 entries for ZD29XX and 16 for
            // ZD100.
            if (byData != null)
            {
                #region 记录的含义 和 打卡记录的含义不同, 要转化。
                /*
                SLOG_BOOT           0  开机
                SLOG_SHUTDOWN       1  关机
                SLOG_RESTART        2  restart
                SLOG_BEGINSET       3  ready to setup machine
                SLOG_ENDSET         4  back to service
                SLOG_CLEAR          5  clear user data
                SLOG_CLEARLOG       6  clear log data
                SLOG_ENROLL         7  register
                SLOG_ENROLLFP       8  register finger, involving parameter data
                SLOG_ERASE          9  erase user
                SLOG_WARNING        10  enter user name too often
                SLOG_ENROLLBG       11  registerBE on backup system
                SLOG_ENROLLFPBG     12  registerBE on
                SLOG_ERASEBG        13  erased user data
                SLOG_TRY            14  try to install fingerprint, but failed
                SLOG_CLEARLIST      20  erase/clear EndErase
                SLOG_CLEARMANAGEL   21  erase/clear Manage modifier
                SLOG_ERASERECORD    30  clear
                SLOG_ERASEBELL      31  clear
                SLOG_MODIFY         32  modify setting
                SLOG_INIT           300 factory resets to all measures of the days of events to be cleared
                SLOG_LMOD           301 the log record under the condition which a modification has occurred to the time 
                SLOG_DOOR_KEY_SETUP 302 installing door password 
                SLOG_TM_GRP_SETUP   303 installing time feu 
                SLOG_GROUP_ACCESS   304 installing control setup 
                SLOR_USER_ACCESS    305 installing user control 
                 */
                int[] SuperLogActionMap = null;
                if (ZD29XX)
                {
                    SuperLogActionMap = new int[]
                    {
                        255, 255, 255, 255, 255, 9, 3, 3, 3, 255,
                        5, 6, 7, 8, 10, 255, 255, 255, 255, 255,
                        255, 255, 255, 3, 255, 255, 255, 255
                    };
                }
                else
                {
                    SuperLogActionMap = new int[] {
                        0,3,3,3,4,4,4,5,6,7,8,9,10,
                        11,12,13
                    };
                }
                #endregion

                // Looping over every byte but acting only on multiples of iStructSize visits each
                // record start once. For five 12-byte records, i takes the values 0, 12, 24, 36
                // and 48.
                for (int i = 0; i < iTotal; i++)
                {
                    if (i % iStructSize == 0)
                    {
                        byte[] temp = new byte[iStructSize];
                        Array.Copy(byData, i, temp, 0, iStructSize);

                        Record rd = new Record();
                        rd.DN = DeviceComm.Device.DN;

                        DateTime time = new DateTime();

                        #region zd100 compact

                        // Branch order matters: ZD2910 and ZDS300 share the 2910 layout, ZD2912
                        // has its own, and every other device uses the ZD100 layout. In both
                        // ZD29XX branches the device's result byte becomes Verify, except that
                        // actions 7 and 11 force Verify to 10 and actions 8 and 12 force it to 13.
                        if (ZD2910 || ZDS300)
                        {
                            //zd100 compact
                            SLOG_INFO_EXT_2910 Info = Utils.BytesToStruct<SLOG_INFO_EXT_2910>(temp, 0, iStructSize);
                            SecondByteToDateTime(BitConverter.GetBytes(Info.dwSeconds), ref time);

                            rd.MDIN = Info.nManagerID;
                            rd.DIN = Info.nUserID;

                            rd.Verify = Info.byResult;

                            if (Info.byAction == 7 || Info.byAction == 11)
                                rd.Verify = 10;
                            if (Info.byAction == 8 || Info.byAction == 12)
                                rd.Verify = 13;

                            rd.Action = SuperLogActionMap[Info.byAction];
                        }
                        else if (ZD2912)
                        {
                            #region zd100 se
                            SLOG_INFO_EXT_SB2910_v2 Info = Utils.BytesToStruct<SLOG_INFO_EXT_SB2910_v2>(temp, 0, iStructSize);
                            SecondByteToDateTime(BitConverter.GetBytes(Info.dwSeconds), ref time);
                            rd.MDIN = Info.nManagerID;
                            rd.DIN = Info.nUserID;

                            rd.Verify = Info.byResult;
                            if (Info.byAction == 7 || Info.byAction == 11)
                                rd.Verify = 10;
                            if (Info.byAction == 8 || Info.byAction == 12)
                                rd.Verify = 13;

                            rd.Action = SuperLogActionMap[Info.byAction];
                            #endregion
                        }
                        else
                        {
                            #region zd 100
                            // For ZD100 the sub-id becomes Verify and the second id becomes the
                            // manager number. An action byte past the end of the 16-entry table
                            // leaves Action at its default instead of throwing.
                            SLOG_INFO Info = Utils.BytesToStruct<SLOG_INFO>(temp, 0, iStructSize);
                            SecondByteToDateTime(BitConverter.GetBytes(Info.dwSeconds), ref time);
                            rd.DIN = Info.wId;
                            rd.Verify = Info.bySubid;
                            rd.MDIN = Info.wSid;
                            if (Info.byAction < SuperLogActionMap.Length)
                                rd.Action = SuperLogActionMap[Info.byAction];
                            #endregion
                        }

                        #endregion
                        rd.Clock = time;
                        records.Add(rd);
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// 获得 Record 记录条数及已读取条数
        /// </summary>
        /// <param name="logType"></param>
        /// <param name="newRecordCount"></param>
        /// <param name="totalRecordCount"></param>
        /// <returns></returns>
        private bool GetRecordCount(RecordType logType, ref ulong newRecordCount, ref ulong totalRecordCount)
        {
            // Asks the device for a log's counts. The result's second value is the total stored,
            // and a following four-byte block holds how many have already been read; unread is the
            // difference. For example, a total of 120 with 100 already read reports 20 unread. If
            // the four-byte receive fails, the block stays zero, so unread equals the total, but
            // the method returns false.
            ulong retVal = 0;
            byte[] byData = new byte[4];
            Boolean success = false;

            // Any RecordType other than AttRecordLog is treated as the management log.
            ZdDeviceCommand zdLogType = logType == RecordType.AttRecordLog ? ZdDeviceCommand.CMD_GLOG_COUNT_GET : ZdDeviceCommand.CMD_SLOG_COUNT_GET;

            // 从设备中获取指定类型的日志总条数及新日志条数
            if (DeviceComm.SendCommand(zdLogType, 0, 0) == 1)
            {
                if (DeviceComm.RecExeResult(ref retVal, ref totalRecordCount) == 1 && retVal != 0)
                {
                    success = DeviceComm.RecData(ref byData, 4) == 1;

                    ulong alreadyRecord = (ulong)BitConverter.ToInt32(byData, 0);

                    newRecordCount = totalRecordCount - alreadyRecord;
                }
            }
            return success;
        }

        /// <summary>
        /// 读取考勤记录
        /// </summary>
        /// <param name="newRecord"></param>
        /// <param name="records"></param>
        /// <returns></returns>
        private bool ReadGeneralLogData(Boolean newRecord, ref List<Record> records)
        {
            // Reads attendance records with the same count-then-range pattern as ReadSuperLogData.
            // The difference is that the command's first parameter is fixed at 1 and iCount
            // follows as a separate four-byte data block. Records are 8 bytes, or 9 on ZDS300, and
            // are appended to the caller's list.
            ulong retVal = 0;
            ulong retCommand = 0;
            ulong retTimes = 0;
            ulong totalCount = 0, alreadyCount = 0;
            bool retExe = false;
            int iTotalBytes = 0;
            int iStructSize = 8;
            byte[] byData = null;

            if (ZDS300)
                iStructSize = 9;

            retExe = GetRecordCount(RecordType.AttRecordLog, ref totalCount, ref alreadyCount);

            if (retExe && alreadyCount > 0)
            {
                // Same arithmetic as for the management log. With 120 stored and 20 unread, a
                // new-only read sends iOne 20 followed by a data block holding 101; a full read
                // sends 120 followed by 1.
                ulong iOne = newRecord ? totalCount : alreadyCount;
                ulong iCount = newRecord ? alreadyCount - iOne + 1 : 1;
                if (iOne != 0)
                {
                    retExe = false;
                    //CMD_GLOG_GET
                    if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_GLOG_GET, 0x01, iOne) == 1)
                    {
                        byte[] byCount = BitConverter.GetBytes((Int32)iCount);

                        if (DeviceComm.SendData(ref byCount, 4) == 1)
                        {

                            if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                            {
                                iTotalBytes = iStructSize * (int)retTimes;
                                byData = new byte[iTotalBytes];

                                if (DeviceComm.RecBigData(ref byData, iTotalBytes) == 1)
                                {
                                    // ZD29XX devices again need the record count echoed before the
                                    // final result. That final RecExeResult also overwrites
                                    // retCommand, which the ZD100 decoding below compares with
                                    // 1000, so this read must stay last.
                                    if (ZD29XX)
                                    {
                                        byte[] byCountBytes = BitConverter.GetBytes((Int32)retTimes);
                                        if (DeviceComm.SendData(ref byCountBytes, 4) != 1)
                                            return false;
                                    }

                                    retExe = DeviceComm.RecExeResult(ref retVal, ref retCommand) == 1 && retVal != 0 && retVal != 0;
                                }
                            }
                        }
                    }
                }
            }

            if (byData != null)
            {
                // Indexed by a status value taken from each ZD29XX record; its ten entries cover
                // indexes 0 to 9.
                uint[] GeneralLogActionMap = { 15, 23, 24, 25, 27, 26, 46, 47, 0x01, 0x01 };
                for (int i = 0; i < iTotalBytes; i++)
                {
                    if (i % iStructSize == 0)
                    {
                        Record rd = new Record();
                        rd.DN = DeviceComm.Device.DN;

                        DateTime time = new DateTime();

                        byte[] temp = new byte[iStructSize];

                        Array.Copy(byData, i, temp, 0, iStructSize);

                        if (ZD29XX)
                        {
                            #region
                            GLOG_INFO_EXT_2910 info = Utils.BytesToStruct<GLOG_INFO_EXT_2910>(temp, 0, iStructSize);
                            SecondByteToDateTime(BitConverter.GetBytes(info.dwSeconds), ref time);

                            // ZDS300 records are 9 bytes long. The ID is read straight from bytes
                            // 4–7 with the top bit masked off, and the status comes from the high
                            // nibble of the last byte: a final byte of 0x31 gives index 3 and
                            // Verify 25. Other ZD29XX devices use the struct's nID and byTrStatus
                            // fields.
                            if (ZDS300)
                            {
                                uint wTmp = BitConverter.ToUInt32(temp, 4);
                                wTmp &= 0x7fffffff;
                                byte stu = temp[iStructSize - 1];
                                rd.DIN = wTmp;
                                rd.Verify = (int)GeneralLogActionMap[(stu & 0xf0) >> 4];
                            }
                            else
                            {
                                rd.DIN = info.nID;
                                rd.Verify = (int)GeneralLogActionMap[info.byTrStatus];
                            }
                            #endregion
                        }
                        else
                        {
                            #region
                            // Plain ZD100 records map the action byte through Glog, unless the
                            // final result's second value was 1000. In that case the low nibble
                            // goes through Glog_2880, the high nibble bits are multiplied by 16,
                            // and the anti-passback byte is multiplied by 65536. Action 0x23 with
                            // anti-passback 1 gives 3 + 512 + 65536 = 66051.
                            ALOG_INFO info = Utils.BytesToStruct<ALOG_INFO>(temp, 0, iStructSize);
                            SecondByteToDateTime(BitConverter.GetBytes(info.dwSeconds), ref time);

                            rd.DIN = info.wId;
                            rd.Verify = (Int32)(retCommand != 1000 ? Glog[info.byAction] : Glog_2880[(info.byAction & 0x0F)] + (info.byAction & 0xF0) * 16 + info.bAntipassOut * 65536);
                            #endregion
                        }

                        rd.Clock = time;

                        records.Add(rd);
                    }
                }
            }
            return retExe;
        }

        /// <summary>
        /// 清除考勤记录
        /// </summary>
        /// <returns></returns>
        private bool EmptyGeneralLogData()
        {
            // Erases all attendance records on the device with a parameterless command. Success
            // needs a nonzero first result value.
            ulong retVal = 0;
            ulong retCommand = 0;

            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_GLOG_EMPTY, 0, 0) == 1)
            {
                if (DeviceComm.RecExeResult(ref retVal, ref retCommand) == 1 && retVal != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 清除管理记录
        /// </summary>
        /// <returns></returns>
        private bool EmptySuperLogData()
        {
            // Counterpart for the management log, using the same parameterless exchange and the
            // same success rule.
            ulong retVal = 0;
            ulong retCommand = 0;

            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_SLOG_EMPTY, 0, 0) == 1)
            {
                if (DeviceComm.RecExeResult(ref retVal, ref retCommand) == 1 && retVal != 0)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region 注册文件

        /// <summary>
        /// 读取所有用户识别码
        /// </summary>
        /// <param name="users"></param>
        /// <returns></returns>
        private bool ReadAllUserID(ref List<User> users)
        {
            // Lists every enrollment on the device in two rounds. The first request returns only
            // the count; the second passes that count back and receives the entries as 8-byte
            // EnrollUserID records. Entries are merged into the caller's list by ID, so a user
            // with several fingerprints, a password and a card becomes one User with one Enroll
            // per entry.
            ulong rtVal = 0;
            ulong all_user_count = 0;
            ulong retExecute = 0;

            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_READ_ALL_USERID, 0, 0) == 1)
            {
                if (DeviceComm.RecExeResult(ref rtVal, ref all_user_count) == 1)
                {
                    // A count of zero ends the exchange here, with success and the list untouched.
                    if (all_user_count == 0)
                        return true;
                    #region count
                    if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_READ_ALL_USERID, 1, all_user_count) == 1)
                    {
                        if (DeviceComm.RecExeResult(ref rtVal, ref retExecute) == 1 && rtVal != 0)
                        {
                            int structSize = Marshal.SizeOf(typeof(EnrollUserID));
                            int iLength = structSize * (int)retExecute;
                            byte[] Data = new byte[iLength];

                            if (DeviceComm.RecBigData(ref Data, iLength) == 1)
                            {
                                for (int i = 0; i < iLength; i++)
                                {
                                    if (i % structSize == 0)
                                    {
                                        byte[] bytes = new byte[structSize];
                                        Array.Copy(Data, i, bytes, 0, structSize);

                                        EnrollUserID EUserID = Utils.BytesToStruct<EnrollUserID>(bytes, 0, structSize);
                                        // Normalizes the enable byte. When bit 0x10 is set, the
                                        // low nibble is incremented and 0x10 is kept; otherwise
                                        // the whole byte is incremented. A raw 0 becomes 1, which
                                        // marks the user enabled. A raw 1 becomes 2 and a raw 0x10
                                        // becomes 0x11, and both of those mean disabled.
                                        EUserID.Enable = (EUserID.Enable & 0x10) != 0 ? (byte)((EUserID.Enable & 0x0F) + 1 + 0x10) : (byte)(EUserID.Enable + 1);

                                        Enroll enrollUser = new Enroll();

                                        User user = null;
                                        // A linear search by DIN attaches repeated IDs to one
                                        // User, including users that were already in the list
                                        // before the call. The merge cost therefore grows with the
                                        // square of the entry count.
                                        foreach (User u in users)
                                        {
                                            if (u.DIN == EUserID.ID)
                                            {
                                                user = u;
                                                break;
                                            }
                                        }

                                        // A new User takes its privilege and enable flag from its
                                        // first entry. Later entries can only raise the privilege,
                                        // never lower it, and they leave the enable flag alone.
                                        if (user == null)
                                        {
                                            user = new User();
                                            user.DIN = EUserID.ID;
                                            user.Privilege = EUserID.MachinPrivilege;
                                            user.Enable = (EUserID.Enable == 1);
                                            users.Add(user);
                                        }
                                        else
                                        {
                                            // 补充权限
                                            if (EUserID.MachinPrivilege > user.Privilege)
                                                user.Privilege = EUserID.MachinPrivilege;
                                        }

                                        // BackupNumber is cast straight to EnrollType, so the
                                        // device's numbering is used as the enum value without
                                        // translation.
                                        enrollUser.EnrollType = (EnrollType)EUserID.BackupNumber;
                                        user.Enrolls.Add(enrollUser);

                                    }
                                }

                                return true;
                            }
                        }
                    }
                    #endregion
                }
            }
            return false;
        }

        /// <summary>
        /// 清除注册文件
        /// </summary>
        /// <returns></returns>
        private bool EmptyEnrollData()
        {
            // Erases all enrollment data on the device with one parameterless command.
            ulong retVal = 0;
            ulong Execute = 0;

            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_ENROLL_DATA_EMPTY, 0, 0) == 1)
            {
                if (DeviceComm.RecExeResult(ref retVal, ref Execute) == 1 && retVal != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 修改权限
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        private bool ModifyPrivilege(User user)
        {
            // The second parameter combines the user number and the enroll type: the type is
            // shifted by FpTypeLShift and ORed onto DIN, so one value names one particular
            // enrollment of one user. The new privilege travels as the first parameter with no
            // payload.
            ulong rtVal = 0;
            ulong rtExe = 0;
            ulong backupNumber = (ulong)((Int32)user.DIN | ((Int32)user.Enrolls[0].EnrollType << FpTypeLShift));

            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_MODIFY_PRIVILIGE, (ulong)user.Privilege, backupNumber) == 1)
            {
                if (DeviceComm.RecExeResult(ref rtVal, ref rtExe) == 1 && rtVal != 0)
                {
                    return true;
                }
            }

            return false;

        }

        /// <summary>
        /// 获取用户权限
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        private bool GetUserPrivilege(ref User user)
        {
            // Reads a user's privilege by issuing the enroll-data request, whose result carries
            // the privilege as its second value. Fingerprint enrollments are addressed by DIN
            // combined with the shifted type. Password and card enrollments are addressed by plain
            // DIN, with their own data type as the first parameter.
            ulong rtVal = 0;
            ulong rtPrivilege = 0;
            ulong backupNumber = (ulong)((Int32)user.DIN | ((Int32)user.Enrolls[0].EnrollType << FpTypeLShift));
            ulong dataType = DATA_TYPE_FP;

            if (user.Enrolls[0].EnrollType == EnrollType.Password)
            {

                dataType = DATA_TYPE_PWD;
                backupNumber = user.DIN;
            }
            else if (user.Enrolls[0].EnrollType == EnrollType.Card)
            {
                dataType = DATA_TYPE_CARD;
                backupNumber = user.DIN;
            }

            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_GET_ENROLL_DATA, dataType, backupNumber) == 1)
            {
                if (DeviceComm.RecExeResult(ref rtVal, ref rtPrivilege) == 1 && rtVal != 0)
                {
                    user.Privilege = (Int32)rtPrivilege;
                    // 设备在结果之后送出注册数据，须读走
                    byte[] enrollData = new byte[dataType == DATA_TYPE_FP ? FingerSize : 4];
                    // The payload is read only to clear it and is then discarded. Success depends
                    // on that read as well as on the result.
                    return (dataType == DATA_TYPE_FP ? DeviceComm.RecBigData(ref enrollData, FingerSize) : DeviceComm.RecData(ref enrollData, 4)) == 1;
                }
            }

            return false;
        }

        /// <summary>
        /// 判断指纹类型
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private bool CheckEnrollType(Int32 type)
        {
            // Accepts 0 through 15 except 12 and 13. For example, -1 and 12 give false, while 11
            // and 14 give true.
            var exp = (0 > type || type > 15 || type == 12 || type == 13) ? 0 : 1;
            return exp != 0;
        }

        /// <summary>
        /// 获取注册指纹或口令
        /// data: 1 ~ 10, 0xFF  指纹数据
        ///          11             口令
        ///          12             卡号
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        private bool GetEnrollData(ref User user)
        {
            // Downloads the enrollment of the type named by Enrolls[0] and stores it in that
            // entry. Passwords and cards use a 4-byte payload addressed by the user's DIN.
            // Fingerprint types 0–9 use a FingerSize payload addressed by the enrollment's own DIN
            // with the type shifted in. Any other type skips the device and returns false. The
            // device's second result value becomes the user's privilege.
            Enroll enroll = user.Enrolls[0];
            bool success = false;
            bool bSuccess = true;
            ulong retVal = 0;
            ulong retCommand = 0;
            ulong cmd = 0;
            ulong enrollData = user.DIN;
            byte[] bytData = new byte[4];
            Boolean bFinger = false;

            #region Judge the enroll type

            switch (enroll.EnrollType)
            {
                case EnrollType.Password:
                    cmd = DATA_TYPE_PWD;
                    break;

                case EnrollType.Card:
                    cmd = DATA_TYPE_CARD;
                    break;

                default:
                    if (0 <= (Int32)enroll.EnrollType && (Int32)enroll.EnrollType <= 9)
                    {
                        cmd = DATA_TYPE_FP;
                        enrollData = enroll.DIN | ((ulong)(Int32)enroll.EnrollType << FpTypeLShift);
                        bytData = new byte[FingerSize];
                        bFinger = true;
                    }
                    else
                    {
                        bSuccess = false;
                    }
                    break;
            }
            #endregion

            if (bSuccess)
            {
                int readLen = bytData.Length;

                if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_GET_ENROLL_DATA, cmd, enrollData) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retCommand) == 1 && retVal != 0)
                    {
                        user.Privilege = (Int32)retCommand;
                        // Fingerprints arrive through the bulk receive and are then cut down to
                        // the 1404-byte template by GetShortFingerprint. The 4-byte payloads use
                        // the plain receive.
                        success = bFinger ? DeviceComm.RecBigData(ref bytData, readLen) == 1 : DeviceComm.RecData(ref bytData, readLen) == 1;

                        if (bFinger)
                            enroll.Fingerprint = GetShortFingerprint(bytData);

                        else
                        {
                            #region pwd
                            if (enroll.EnrollType == EnrollType.Password)
                            {
                                // With ConnectionModel 2, the stored integer is turned into a
                                // dash-separated string by Utils.IntToString. Each numeric token
                                // above 29 contributes its value minus 30 as text, and tokens of
                                // 29 or less are dropped, so tokens 31, 32 and 35 produce "125".
                                // Other connection models store the password as a plain decimal
                                // integer.
                                if (this.Device.ConnectionModel == 2)
                                {
                                    enroll.Password = Utils.IntToString(BitConverter.ToInt32(bytData, 0));

                                    string[] PwdArrays = enroll.Password.Split('-');
                                    string PwdTemp = string.Empty;
                                    for (int j = 0; j < PwdArrays.Length; j++)
                                    {
                                        if (Convert.ToUInt32(PwdArrays[j]) > 29)
                                        {
                                            PwdTemp += (Convert.ToUInt32(PwdArrays[j]) - 30).ToString();
                                        }
                                    }
                                    enroll.Password = PwdTemp;
                                }
                                else
                                {
                                    enroll.Password = BitConverter.ToInt32(bytData, 0).ToString();
                                }
                            }
                            #endregion
                            else if (enroll.EnrollType == EnrollType.Card)
                            {
                                // Card numbers are read as unsigned, so values above int.MaxValue
                                // keep their positive decimal form.
                                enroll.CardID = BitConverter.ToUInt32(bytData, 0).ToString();
                            }

                        }
                    }
                }
            }

            // Writing the local copy back keeps the list entry updated whether Enroll is a class
            // or a struct. This runs even when nothing was read.
            user.Enrolls[0] = enroll;
            return success;
        }

        /// <summary>
        /// 生成指纹
        /// </summary>
        /// <param name="fingerPrint"></param>
        /// <returns></returns>
        private byte[] GetLongFingerprint(byte[] fingerPrint)
        {
            // Wraps a 1404-byte template for upload as an 8-character ASCII marker, then the
            // template, then a 4-byte checksum, 1416 bytes in all. Any other input length yields a
            // zero-filled FingerSize array instead. The checksum adds the template's 351 four-byte
            // words as read by BitConverter; in an unchecked context the sum wraps past
            // int.MaxValue.
            if (fingerPrint.Length != 1404)
                return new byte[FingerSize];
            List<byte> bytAll = new List<byte>();

            int CrcCheck = 0;
            for (int i = 0; i < 1404; i++)
            {
                if (i % 4 == 0)
                {
                    //每次4个字节
                    CrcCheck += BitConverter.ToInt32(fingerPrint, i);
                }
            }

            byte[] bytHead = Encoding.ASCII.GetBytes("SmackBio");
            bytAll.AddRange(bytHead);
            bytAll.AddRange(fingerPrint);
            bytAll.AddRange(BitConverter.GetBytes(CrcCheck));

            return bytAll.ToArray();
        }

        /// <summary>
        /// 长数组 转为短数组 --> 1404
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte[] GetShortFingerprint(byte[] data)
        {
            // Inverse of GetLongFingerprint: it skips the 8-byte marker, copies the next 1404
            // bytes and ignores the trailing checksum. data must hold at least 1412 bytes, or
            // Array.Copy throws.
            byte[] bytFingerBio = new byte[1404];
            Array.Copy(data, 8, bytFingerBio, 0, 1404);
            return bytFingerBio;
        }

        /// <summary>
        /// 注册指纹或口令
        /// data: 1 ~ 10, 0xFF  指纹数据
        ///          11             口令
        ///          12             卡号
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        private bool SetEnrollData(User user)
        {
            // Uploads Enrolls[0] in three steps. First the command, whose first parameter is the
            // privilege shifted by PrivilegeLShift and ORed with the data type, is acknowledged.
            // Then the payload follows. Finally a second result confirms storage. Both
            // acknowledgements must succeed.
            bool success = false;
            bool bSuccess = true;
            ulong retVal = 0;
            ulong retCommand = 0;
            ulong cmd = (ulong)user.Privilege << PrivilegeLShift;
            ulong enrollData = user.DIN;
            byte[] bytData = new byte[4];
            Boolean bFinger = false;

            switch (user.Enrolls[0].EnrollType)
            {
                case EnrollType.Password:
                    cmd = DATA_TYPE_PWD | cmd;
                    // Passwords are converted to a four-byte integer: through Utils.StringToInt
                    // when ConnectionModel is 2, otherwise by parsing an unsigned decimal, which
                    // throws on non-numeric text. Card IDs must likewise parse as a UInt32.
                    bytData = this.Device.ConnectionModel == 2 ? BitConverter.GetBytes(Utils.StringToInt(user.Enrolls[0].Password)) : BitConverter.GetBytes(Convert.ToUInt32(user.Enrolls[0].Password));
                    break;

                case EnrollType.Card:
                    bytData = BitConverter.GetBytes(Convert.ToUInt32(user.Enrolls[0].CardID));
                    cmd = DATA_TYPE_CARD | cmd;
                    break;

                default:
                    if (0 <= (Int32)user.Enrolls[0].EnrollType && (Int32)user.Enrolls[0].EnrollType <= 9)
                    {
                        // Fingerprint payloads are wrapped by GetLongFingerprint, so Fingerprint
                        // must be the bare 1404-byte template. Any other length sends a
                        // zero-filled block.
                        enrollData = user.Enrolls[0].DIN | (uint)((Int32)user.Enrolls[0].EnrollType << FpTypeLShift);
                        bytData = GetLongFingerprint(user.Enrolls[0].Fingerprint);
                        bFinger = true;
                        cmd = DATA_TYPE_FP | cmd;
                    }
                    else
                    {
                        bSuccess = false;
                    }
                    break;
            }

            if (bSuccess)
            {
                int readLen = bytData.Length;

                if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_SET_ENROLL_DATA, cmd, enrollData) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retCommand) == 1 && retVal != 0)
                    {
                        // Fingerprints use the bulk send; the 4-byte password and card payloads
                        // use the plain send.
                        success = bFinger ? DeviceComm.SendBigData(ref bytData, readLen) == 1 : DeviceComm.SendData(ref bytData, readLen) == 1;
                        if (success)
                            success = DeviceComm.RecExeResult(ref retVal, ref retCommand) == 1 && retVal != 0;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// 删除注册数据
        /// </summary>
        /// <param name="enroll"></param>
        /// <returns></returns>
        private bool DeleteEnrollData(Enroll enroll)
        {
            // Deletes one enrollment or a whole class of them. The first parameter is the data
            // type: 1 fingerprint, 2 password, 3 card, 4 all fingerprints, 5 everything. The
            // second is the DIN, with the fingerprint index shifted in for types 0–9. An
            // unrecognized type sends nothing and returns false.
            bool bRet = false;
            ulong retVal = 0;
            ulong retCommand = 0;
            ulong backupNumber = DATA_TYPE_FP;
            ulong enrollData = enroll.DIN;
            bool bData = true;

            switch (enroll.EnrollType)
            {
                case EnrollType.Password:
                    backupNumber = DATA_TYPE_PWD;
                    break;

                case EnrollType.Card:
                    backupNumber = DATA_TYPE_CARD;
                    break;

                case EnrollType.AllFinger:
                    backupNumber = 4;
                    break;

                case EnrollType.All:
                    backupNumber = 5;
                    break;

                default:
                    if (0 <= (Int32)enroll.EnrollType && (Int32)enroll.EnrollType <= 9)
                    {
                        enrollData = (ulong)((Int32)enroll.DIN | ((Int32)enroll.EnrollType << FpTypeLShift));
                    }
                    else
                    {
                        bData = false;
                    }
                    break;
            }

            if (bData)
            {
                #region delete
                if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_DELETE_ENROLL_DATA, backupNumber, enrollData) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retCommand) == 1 && retVal != 0)
                    {
                        bRet = true;
                    }
                }
                #endregion
            }
            return bRet;
        }

        #endregion

        #region 名
        /// <summary>
        /// Reads a user's name into a block whose size depends on the model and the long-name flag:
        /// 10 bytes for ZD100, 24 for ZD2910, 50 for ZD2912, 22 for any long-name request, and 26
        /// for ZDS300. ZDS300's size wins because its check comes last. ZD2910 has no long names,
        /// so that request fails at once.
        /// </summary>
        private bool GetUserName(ref User user, Boolean longName)
        {
            if (ZD2910 && longName)
                return false;
            ulong din = user.DIN;
            int structSize = 10;
            if (ZD29XX)
                structSize = ZD2910 ? 24 : 50;
            if (longName)
                structSize = LongNameLenght + 2;
            if (ZDS300)
                structSize = 26;

            ulong retval = 0;
            ulong retCommand = 0;
            byte[] name = new byte[structSize];

            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_USER_NAME_GET, 0, din) == 1)
            {
                if (DeviceComm.RecExeResult(ref retval, ref retCommand) == 1 && retval != 0)
                {
                    if (DeviceComm.RecData(ref name, name.Length) == 1)
                    {
                        #region
                        if (ZD29XX)
                        {
                            // ZD2912 returns two bytes per character, and only the bytes at even
                            // offsets are kept. The second-to-last byte gives the length, and the
                            // last byte is the space flag passed to GetDecodeName. With 50 bytes
                            // this leaves a 25-byte array, of which the first name[48] bytes are
                            // decoded.
                            if (ZD2912)
                            {
                                byte[] byName_SB2910_V2 = new byte[structSize / 2];
                                for (int i = 0; i < structSize; i++)
                                {
                                    if (i % 2 == 0)
                                    {
                                        byName_SB2910_V2[i / 2] = name[i];
                                    }
                                }
                                byte iLength = (byte)(name[name.Length - 2] & 0x00FF);
                                byte withSpace = name[name.Length - 1];
                                byte[] strName = new byte[iLength];
                                Array.Copy(byName_SB2910_V2, strName, iLength);
                                user.UserName = GetDecodeName(strName, withSpace);
                            }
                            else
                            {
                                // ZD2910 and ZDS300 names are UTF-16LE text; U+2020 characters and
                                // surrounding whitespace are stripped.
                                user.UserName = Encoding.Unicode.GetString(name).Replace("\u2020", "").Trim();
                            }
                        }
                        else
                        {
                            // On ZD100, a zero final byte means a plain NUL-terminated name in the
                            // system default code page, cut at the first NUL. A nonzero final byte
                            // packs the encoded length in its low nibble and the space flag in its
                            // high nibble, so 0x35 means 5 name bytes with flag 3.
                            if (name[name.Length - 1] == 0)
                                user.UserName = Encoding.Default.GetString(name).Split('\0')[0].Replace("\u2020", "").Trim();
                            else
                            {
                                byte iLength = (byte)(name[name.Length - 1] & 0x0F);
                                byte withSpace = (byte)(name[name.Length - 1] >> 4);
                                byte[] strName = new byte[iLength];
                                Array.Copy(name, strName, iLength);

                                user.UserName = GetDecodeName(strName, withSpace);
                            }
                        }
                        #endregion
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the model-specific name packet and uploads it with the name-set command, a bulk
        /// send and a result check. ZD100 and ZD2910 use the short NameInfo packet, or the long
        /// packet when longName is set; ZD2910 refuses long names. ZD2912 and ZDS300 have their own
        /// packet types. The user number is truncated to 16 bits in every packet except ZDS300's.
        /// </summary>
        private bool SetUserName(User user, Boolean longName)
        {
            if (ZD2910 && longName)
                return false;

            bool bOK = false;
            byte[] strUserName = null;
            if (!ZD2912 && !ZDS300)
            {
                #region ZD Series
                PACKED_NAME_INFO_LONG nameDataLong = new PACKED_NAME_INFO_LONG();
                NameInfo nameData = new NameInfo();
                // The name capacity passed to EncodeName is 8 on ZD100 and 24 on ZD2910, or 20 for
                // long names.
                int NameLength = ZD2910 ? 24 : NameLenghtNormal;

                nameData.Data = new byte[96];
                nameData.wId = (ushort)user.DIN;
                nameData.NameA = new byte[10];

                if (longName)
                {
                    nameDataLong.Data = new byte[240];
                    nameDataLong.wId = (ushort)user.DIN;
                    nameDataLong.NameA = new byte[22];
                    EncodeName(user.UserName, ref nameDataLong.NameA, ref nameDataLong.Data, LongNameLenght);
                }
                else
                {
                    EncodeName(user.UserName, ref nameData.NameA, ref nameData.Data, NameLength);
                }
                int structSize = longName ? Marshal.SizeOf(typeof(PACKED_NAME_INFO_LONG)) : Marshal.SizeOf(typeof(NameInfo));
                strUserName = longName ? Utils.StructToBytes(nameDataLong, structSize) : Utils.StructToBytes(nameData, structSize);
                #endregion
            }
            else
            {
                #region
                if (ZD2912)
                {
                    SB2912_NAME_INFO name_SB2910_V2 = new SB2912_NAME_INFO();
                    name_SB2910_V2.wId = (ushort)user.DIN;
                    name_SB2910_V2.NameW = new ushort[26];
                    name_SB2910_V2.Data = new byte[SB2910_v2_NAME_DATA_BYTES];
                    byte[] temp = new byte[26];
                    // EncodeName fills a 26-byte scratch buffer. Its first 24 bytes are widened
                    // one per 16-bit slot, and bytes 24 and 25 are packed into slot 24 as high and
                    // low byte, so 0x12 and 0x34 become 0x1234. EncodeName's return value becomes
                    // space_flag, and any value of 104 or less is replaced by -2500 before
                    // packing.
                    name_SB2910_V2.space_flag = EncodeName(user.UserName, ref temp, ref name_SB2910_V2.Data, 26);

                    for (int j = 0; j < 24; j++)
                    {
                        name_SB2910_V2.NameW[j] = temp[j];
                    }

                    name_SB2910_V2.NameW[24] = (ushort)(temp[24] << 8 | temp[25]);

                    name_SB2910_V2.char_flag = 0;
                    if (!(name_SB2910_V2.space_flag > 104))
                        name_SB2910_V2.space_flag = -2500;
                    strUserName = Utils.StructToBytes(name_SB2910_V2, Marshal.SizeOf(typeof(SB2912_NAME_INFO)));
                }
                else if (ZDS300)
                {
                    SB2962_NAME_INFO name_SB2962 = new SB2962_NAME_INFO();
                    name_SB2962.wId = (uint)user.DIN;
                    name_SB2962.NameW = new byte[26];
                    name_SB2962.Data = new byte[SB2910_v2_NAME_DATA_BYTES];

                    byte[] temp = new byte[26];
                    name_SB2962.space_flag = EncodeName(user.UserName, ref temp, ref name_SB2962.Data, 26);

                    // ZDS300 keeps the 26 bytes as bytes instead of widening them. Otherwise it
                    // follows the same space-flag rule as ZD2912.
                    for (int j = 0; j < 26; j++)
                    {
                        name_SB2962.NameW[j] = temp[j];
                    }

                    name_SB2962.char_flag = 0;
                    if (!(name_SB2962.space_flag > 104))
                        name_SB2962.space_flag = -2500;
                    strUserName = Utils.StructToBytes(name_SB2962, Marshal.SizeOf(typeof(SB2962_NAME_INFO)));

                }

                #endregion
            }
            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_USER_NAME_SET, 0, 0) == 1)
            {

                // ZDS300 sends a fixed 422 bytes from the packed buffer; the other models send the
                // whole buffer.
                if (ZDS300)
                {
                    if (DeviceComm.SendBigData(ref strUserName, 422) == 1)
                    {
                        ulong rtVal, rtExe;
                        rtVal = rtExe = 0;
                        return DeviceComm.RecExeResult(ref rtVal, ref rtExe) == 1 && rtVal != 0;
                    }
                }
                else
                {
                    if (DeviceComm.SendBigData(ref strUserName, strUserName.Length) == 1)
                    {
                        ulong rtVal, rtExe;
                        rtVal = rtExe = 0;
                        return DeviceComm.RecExeResult(ref rtVal, ref rtExe) == 1 && rtVal != 0;
                    }
                }

            }
            // Reaching this line means the name-set command or the bulk send failed, and bOK is
            // still false.
            return bOK;
        }

        /// <summary>
        /// 设置 欢迎词
        /// </summary>
        /// <param name="displayMode"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private bool SetWelcomeTitle(int displayMode, string name)
        {
            // Uploads company text for the welcome title; ZD2912 is refused. With display mode 1,
            // ZD2910 sends a 64-byte buffer encoded with a limit of 62, while the other models
            // send the 264-byte long packet with a limit of 20. The packet's id field carries the
            // display mode.
            if (ZD2912)
                return false;
            ulong retVal = 0, rtExe = 0;
            byte[] sCompanyText = null;
            PACKED_NAME_INFO_LONG nameDataLong = new PACKED_NAME_INFO_LONG();
            int structSize = Marshal.SizeOf(typeof(PACKED_NAME_INFO_LONG));
            nameDataLong.wId = (ushort)displayMode;
            uint wId = name.Length > 0 ? Convert.ToUInt32(name[0]) : 0;
            if (displayMode == 1)
            {
                nameDataLong.NameA = new byte[22];
                nameDataLong.Data = new byte[240];
                if (ZD2910)
                {
                    sCompanyText = new byte[64];
                    EncodeName(name, ref nameDataLong.NameA, ref sCompanyText, 62);
                }
                else
                {
                    EncodeName(name, ref nameDataLong.NameA, ref nameDataLong.Data, ConpanyNameLenght);
                    sCompanyText = Utils.StructToBytes(nameDataLong, structSize);
                }
            }

            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_COMPANY_NAME_SET, 0, 0) == 1)
            {
                if (DeviceComm.SendBigData(ref sCompanyText, sCompanyText.Length) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref rtExe) == 1 && retVal != 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// No command is sent. Callers always get false, with extraData set to a fixed placeholder
        /// text.
        /// </summary>
        private bool GetWelcomeTitle(ref String name)
        {
            // 无法接收，更改固件Get时只能显示型号
            name = "NOT SUPPORT";
            return false;
        }
        #endregion

        #region 设备

        /// <summary>
        /// 屏幕亮度
        /// </summary>
        /// <param name="brightness"></param>
        /// <returns></returns>
        private Boolean SetScreenBrightness(ulong brightness)
        {
            // Brightness is sent as a command parameter with no payload. ZD29XX devices are
            // skipped, and the method returns false without sending anything.
            Boolean bRet = false;
            if (!ZD29XX)
            {
                if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_GBK_SET, brightness, 0) == 1)
                {
                    // 执行结果
                    ulong retVal = 0, rtExe = 0;
                    if (DeviceComm.RecExeResult(ref retVal, ref rtExe) == 1 && retVal != 0)
                    {
                        bRet = true;
                    }
                }
            }
            return bRet;
        }

        /// <summary>
        /// 电源管理
        /// </summary>
        /// <returns></returns>
        private Boolean PowerOffDevice()
        {
            Boolean bResult = false;
            ulong retVal = 0, rtExe = 0;

            // Power-off uses a parameterless command and counts as done only when the
            // acknowledgement's first value is nonzero.
            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_POWER_OFF, 0, 0) == 1)
            {
                // 执行结果
                if (DeviceComm.RecExeResult(ref rtExe, ref retVal) == 1 && rtExe != 0)
                {
                    bResult = true;
                }
            }
            return bResult;
        }

        /// <summary>
        /// 产品代号
        /// </summary>
        /// <returns></returns>
        private bool GetProductCode(ref string code)
        {
            // The product code arrives as a fixed 32-byte field. It is decoded with the system
            // default code page, and both the NUL padding and surrounding whitespace are removed.
            byte[] prodCode = new byte[32];
            ulong retVal = 0, rtExe = 0;
            bool bExe = false;

            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_PRODUCT_CODE_GET, 0, 0) == 1)
            {
                if (DeviceComm.RecExeResult(ref retVal, ref rtExe) == 1 && retVal != 0)
                {
                    if (DeviceComm.RecData(ref prodCode, 32) == 1)
                    {
                        bExe = true;
                        code = Encoding.Default.GetString(prodCode).Replace("\0", "").Trim();
                    }
                }
            }

            return bExe;
        }

        /// <summary>
        /// 校正时钟
        /// </summary>
        /// <returns></returns>
        private Boolean SetDeviceTime()
        {
            // The host's local time is converted to the device's four-byte seconds format. The
            // command's second parameter is 4, equal to the length of the data block sent after
            // it.
            Boolean bRes = false;
            ulong retVal = 0, rtExe = 0;
            DateTime nowTime = DateTime.Now;

            byte[] aDevTime = DateTimeToSecondByte(nowTime);

            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_DEVICE_TIME_SET, 0, 4) == 1)
            {
                // 设置控制器时间
                if (DeviceComm.SendData(ref aDevTime, 4) == 1)
                {
                    // 执行结果
                    if (DeviceComm.RecExeResult(ref retVal, ref rtExe) == 1 && retVal != 0)
                    {
                        bRes = true;
                    }
                }
            }

            return bRes;
        }

        private bool GetDeviceTime(ref DateTime time)
        {
            Boolean bRes = false;
            byte[] secondTime = new byte[4];
            ulong retVal = 0, rtExe = 0;

            // Unlike most exchanges in this class, the four-byte time block arrives before the
            // result pair, so these two receives must stay in this order.
            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_DEVICE_TIME_GET, 0, 4) == 1)
            {
                // 获取控制器中时间
                if (DeviceComm.RecData(ref secondTime, 4) == 1)
                {
                    // 获取连接结果
                    if (DeviceComm.RecExeResult(ref retVal, ref rtExe) == 1 && retVal != 0)
                    {
                        bRes = SecondByteToDateTime(secondTime, ref time);
                    }
                }
            }

            return bRes;
        }

        /// <summary>
        /// 获取响铃时间信息（各组1天内的时间）+1字节数据
        /// </summary>
        /// <param name="bellData"></param>
        /// <returns></returns>
        private bool GetBellTime(ref byte[] bellData)
        {
            // Reads bell times at 4 bytes per group, 10 groups on ZD29XX and 8 otherwise; the data
            // block arrives before the result pair. The returned array has one extra byte holding
            // the result's second value, which ZD29XX caps at 8, so 9 or 10 reads as 8. The
            // caller's array is replaced, giving 41 or 33 bytes.
            bool bSuccess = false;
            int tmpBellCount = ZD29XX ? BellGroupCount2910 : BellGroupCount;
            int inputLength = 4 * tmpBellCount;
            byte[] temp = new byte[inputLength];// 响铃时间
            ulong retExecute = 0;
            ulong retVal = 0;

            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_BELLTIME_GET, 0, 0) == 1)
            {
                if (DeviceComm.RecData(ref temp, inputLength) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retExecute) == 1 && retVal != 0)
                    {
                        // 返回的响铃组别数据，对应到当前数据中。
                        bellData = new byte[inputLength + 1];
                        Array.Copy(temp, bellData, inputLength);

                        bellData[inputLength] = (byte)retExecute;
                        if (ZD29XX)
                            bellData[inputLength] = (byte)(retExecute > 8 ? 8 : retExecute);
                        bSuccess = true;
                    }
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// 设置响铃时间
        /// </summary>
        /// <param name="bellData"></param>
        /// <returns></returns>
        private bool SetBellTime(byte[] bellData)
        {
            // Expects the GetBellTime layout: group bytes followed by one index byte. At least 32
            // bytes are required. Everything except the final byte is copied into a zeroed 40- or
            // 32-byte buffer, and the final byte becomes the command parameter, which ZD29XX
            // requires to be 1 to 8. A 41-byte ZD29XX array ending in 3 sends 40 bytes with
            // parameter 3.
            int bellIndex = bellData[bellData.Length - 1];
            int groupCount = ZD29XX ? BellGroupCount2910 : BellGroupCount;
            ulong retVal = 0, rtExe = 0;
            ulong index = 1;

            if (32 > bellData.Length)
                return false;

            byte[] newBellTime = new byte[groupCount * 4];
            Array.Copy(bellData, 0, newBellTime, 0, bellData.Length - 1);
            index = (ulong)bellIndex;

            if (ZD29XX && (index < 1 || index > 8))
                return false;
            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_BELLTIME_SET, index, 0) == 1)
            {
                if (DeviceComm.SendData(ref newBellTime, newBellTime.Length) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref rtExe) == 1 && retVal != 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 获得机具状态
        /// </summary>
        /// <returns></returns>
        private Boolean GetDeviceStatus(DeviceZD100Status dwStatus, ref ulong outData)
        {
            ulong retVal = 0;
            bool bRes = false;

            // The two All... requests are answered from the log count query and return the total
            // stored. Any other status is passed to the device as a command parameter, and the
            // reply's second value is returned.
            if (dwStatus == DeviceZD100Status.AllAttendance || dwStatus == DeviceZD100Status.AllManagement)
            {
                RecordType recordType = dwStatus == DeviceZD100Status.AllAttendance ? RecordType.AttRecordLog : RecordType.ManagementLog;
                ulong temp = 0;
                ulong count = 0;
                bRes = GetRecordCount(recordType, ref temp, ref count);
                outData = count;
            }
            else
            {
                if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_DEVICE_STATUS_GET, (ulong)dwStatus, 0) == 1)
                {
                    bRes = DeviceComm.RecExeResult(ref retVal, ref outData) == 1 && retVal != 0;
                }
            }

            return bRes;
        }

        #endregion

        #region 门禁
        private bool GetDoorStatus(ref DoorStatus status)
        {
            bool success = false;
            ulong retVal = 0, retTimes = 0;

            // The reply's second value is the door state. Zero counts as failure and leaves status
            // at its incoming value.
            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_DOOR_STATUS_GET, 0, 0) == 1)
            {
                if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                {
                    if (retTimes != 0)
                    {
                        status = (DoorStatus)(int)retTimes;
                        success = true;
                    }
                }
            }

            return success;
        }

        private bool SetDoorStatus(DoorStatus status)
        {
            bool success = false;
            // The enum's integer value is sent as the command parameter, with no payload.
            ulong iStatus = (ulong)(Int32)status;
            ulong retVal = 0, retTimes = 0;

            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_DOOR_STATUS_SET, iStatus, 0) == 1)
            {
                if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                {
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// 获取时间段
        /// </summary>
        /// <param name="passTimes"></param>
        /// <returns></returns>
        private bool GetPassTime(ref List<DateTime> passTimes)
        {
            // Reads 128 bytes as 64 two-byte times and appends one DateTime per pair to passTimes.
            // All of them share the same fixed base date, so only hour and minute carry meaning.
            // ZD29XX stores hour then minute, other models minute then hour: ZD29XX bytes 8, 30
            // and ZD100 bytes 30, 8 both give 08:30.
            int iBytes = 128;
            ulong retVal = 0;
            ulong retTimes = 0;
            byte[] temp = new byte[iBytes];

            if (DeviceComm.SendCommand(ZD29XX ? ZdDeviceCommand.CMD_PASSTIME_V2_GET : ZdDeviceCommand.CMD_PASSTIME_GET, 0, 0) == 1)
            {
                if (DeviceComm.RecData(ref temp, iBytes) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                    {
                        for (int i = 0; i < iBytes; i++)
                        {
                            if ((i + 1) % 2 == 0)
                            {
                                DateTime dtTime = DateTime.Parse("1989-07-10 00:00:00");
                                if (ZD29XX)
                                {
                                    dtTime = dtTime.AddMinutes(temp[i]);
                                    dtTime = dtTime.AddHours(temp[i - 1]);
                                }
                                else
                                {
                                    dtTime = dtTime.AddMinutes(temp[i - 1]);
                                    dtTime = dtTime.AddHours(temp[i]);
                                }
                                passTimes.Add(dtTime);
                            }
                        }
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 设置时间段
        /// </summary>
        /// <param name="passTimes"></param>
        /// <returns></returns>
        private bool SetPassTime(List<DateTime> passTimes)
        {
            // Writes exactly 64 times in the same byte order GetPassTime reads, so the list needs
            // at least 64 entries. Only Hour and Minute of each entry are sent, and any entries
            // beyond 64 are ignored.
            int iBytes = 128;

            ulong retVal = 0;
            ulong retTimes = 0;
            byte[] newPass = new byte[iBytes];
            int iTmpIndex = 0;
            for (int i = 0; i < iBytes / 2; i++)
            {
                if (ZD29XX)
                {
                    newPass[iTmpIndex++] = (byte)passTimes[i].Hour;
                    newPass[iTmpIndex++] = (byte)passTimes[i].Minute;
                }
                else
                {
                    newPass[iTmpIndex++] = (byte)passTimes[i].Minute;
                    newPass[iTmpIndex++] = (byte)passTimes[i].Hour;
                }
            }

            if (DeviceComm.SendCommand(ZD29XX ? ZdDeviceCommand.CMD_PASSTIME_V2_SET : ZdDeviceCommand.CMD_PASSTIME_SET, 0, 0) == 1)
            {
                if (DeviceComm.SendData(ref newPass, iBytes) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 获取门锁区块
        /// </summary>
        /// <param name="groupTimes"></param>
        /// <returns></returns>
        private bool GetGroupTime(ref byte[] groupTimes)
        {
            // The caller's array length sets how many bytes are received; GetProperty passes 320.
            int iCount = groupTimes.Length;
            ulong retVal = 0;
            ulong retTimes = 0;

            if (DeviceComm.SendCommand(ZD29XX ? ZdDeviceCommand.CMD_LOCKGRP_V2_GET : ZdDeviceCommand.CMD_LOCKGRP_GET, 0, 0) == 1)
            {
                if (DeviceComm.RecData(ref groupTimes, iCount) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 设置门锁区块
        /// </summary>
        /// <param name="groups"></param>
        /// <returns></returns>
        private bool SetGroupTime(byte[] groups)
        {
            // Requires the 320-byte layout. Bytes 0–9 are overwritten with 0 and bytes 310–319
            // with 0x1F before sending, in the caller's array, so the caller cannot set those
            // positions.
            if (groups.Length != 320)
            {
                return false;
            }

            for (int i = 0; i < 10; i++)
            {
                groups[i] = 0;
                groups[i + 310] = 0x1F;
            }
            int iCount = groups.Length;
            ulong retVal = 0;
            ulong retTimes = 0;

            if (DeviceComm.SendCommand(ZD29XX ? ZdDeviceCommand.CMD_LOCKGRP_V2_SET : ZdDeviceCommand.CMD_LOCKGRP_SET, 0, 0) == 1)
            {
                if (DeviceComm.SendData(ref groups, iCount) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 获取一天内可通行的时间组别
        /// </summary>
        /// <param name="timeZone"></param>
        /// <returns></returns>
        private bool GetTimeZone(ref byte[] timeZone)
        {
            // ZD2910 SB2910 SB2962 固定数据
            if (timeZone.Length != 224)    // 7时间组数 * 32
            {
                return false;
            }

            // The 224 received bytes overwrite the caller's array in place. ZD29XX uses the V2
            // command and other models the original one.
            ulong retVal = 0;
            ulong retTimes = 0;

            if (DeviceComm.SendCommand(ZD29XX ? ZdDeviceCommand.CMD_USER_DEFINE_V2_GET : ZdDeviceCommand.CMD_USER_DEFINE_GET, 0, 0) == 1)
            {
                if (DeviceComm.RecData(ref timeZone, timeZone.Length) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 设置一天内可通行的时间组别
        /// </summary>
        /// <param name="groups"></param>
        /// <returns></returns>
        private bool SetTimeZone(byte[] groups)
        {
            if (groups.Length != 224)
            {
                return false;
            }

            #region Count
            // Same idea as SetGroupTime, scaled to this layout: bytes 0–6 are forced to 0 and
            // bytes 192–198 to 0x1F, in the caller's array.
            for (int i = 0; i < 7; i++)
            {
                groups[i] = 0;
                groups[i + 192] = 0x1F;
            }
            #endregion

            int iCount = groups.Length;
            ulong retVal = 0;
            ulong retTimes = 0;

            if (DeviceComm.SendCommand(ZD29XX ? ZdDeviceCommand.CMD_USER_DEFINE_V2_SET : ZdDeviceCommand.CMD_USER_DEFINE_SET, 0, 0) == 1)
            {
                if (DeviceComm.SendData(ref groups, iCount) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 获取锁控设定
        /// </summary>
        /// <param name="lockGroups"></param>
        /// <returns></returns>
        private bool GetLockGroup(ref byte[] lockGroups)
        {
            // Lock groups are handled only on non-ZD29XX devices; ZD29XX returns false without
            // sending. The array must be exactly 40 bytes.
            if (ZD29XX)
                return false;
            if (lockGroups.Length != 40)
            {
                return false;
            }

            ulong retVal = 0, retTimes = 0;

            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_LOCKGROUP_GET, 0, 0) == 1)
            {
                if (DeviceComm.RecData(ref lockGroups, lockGroups.Length) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 设置锁控设定
        /// </summary>
        /// <param name="lockGroups"></param>
        /// <returns></returns>
        private bool SetLockGroup(byte[] lockGroups)
        {
            // Same model and length checks as GetLockGroup; the 40 bytes are sent unchanged.
            if (ZD29XX)
                return false;
            if (lockGroups.Length != 40)
            {
                return false;
            }
            ulong retVal = 0, retTimes = 0;

            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_LOCKGROUP_SET, 0, 0) == 1)
            {
                if (DeviceComm.SendData(ref lockGroups, lockGroups.Length) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Always receives 20 bytes into a local buffer and replaces the caller's array with it
        /// only on success. On failure the caller keeps its original array.
        /// </summary>
        private bool GetDoorKey(ref byte[] controlSettings)
        {
            ulong retVal = 0, retTimes = 0;
            byte[] byGroupIndex = new byte[20];

            if (DeviceComm.SendCommand(ZD29XX ? ZdDeviceCommand.CMD_DOOR_KEY_V2_GET : ZdDeviceCommand.CMD_DOOR_KEY_GET, 0, 0) == 1)
            {
                if (DeviceComm.RecData(ref byGroupIndex, byGroupIndex.Length) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                    {
                        controlSettings = byGroupIndex;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only a 20-byte block, the size GetDoorKey returns, is accepted.
        /// </summary>
        private bool SetDoorKey(byte[] byDoorKey)
        {
            if (byDoorKey.Length != 20)
            {
                return false;
            }

            ulong retVal = 0;
            ulong retTimes = 0;

            if (DeviceComm.SendCommand(ZD29XX ? ZdDeviceCommand.CMD_DOOR_KEY_V2_SET : ZdDeviceCommand.CMD_DOOR_KEY_SET, 0, 0) == 1)
            {
                if (DeviceComm.SendData(ref byDoorKey, byDoorKey.Length) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads a user's access settings. Non-ZD29XX devices return a 14-byte block laid out as in
        /// SetUserCtrl and decoded little-endian. ZD29XX devices return only the time-zone number,
        /// as the result's second value, and the other user fields are left unchanged.
        /// </summary>
        private bool GetUserCtrl(ref User user)
        {
            ulong retVal = 0, retTimes = 0;
            byte[] ctrl = new byte[14];
            ulong din = user.DIN;

            if (DeviceComm.SendCommand(ZD29XX ? ZdDeviceCommand.CMD_ACCESS_V2_GET : ZdDeviceCommand.CMD_ACCESS_GET, 0, din) == 1)
            {
                if (!ZD29XX)
                {
                    if (DeviceComm.RecData(ref ctrl, ctrl.Length) == 1)
                    {
                        if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                        {
                            // The time-zone and group numbers are 16-bit little-endian fields at
                            // offsets 2 and 12.
                            user.AccessTimeZone = (int)(ctrl[2] + (uint)(ctrl[3] << 8));
                            long iValidSec = ctrl[4] + (uint)(ctrl[5] << 8) + (uint)(ctrl[6] << 16) + (uint)(ctrl[7] << 24);
                            // A zero start value maps to a fixed early date and a zero end value
                            // to a fixed late date. Users without limits therefore still get
                            // concrete DateTimes.
                            if (iValidSec == 0)
                            {
                                user.ValidDate = DateTime.Parse("2000-01-01 0:0:0");
                            }
                            else
                            {
                                DateTime dtTmp = DateTime.Now;
                                byte[] temp = new byte[4];
                                Array.Copy(ctrl, 4, temp, 0, 4);
                                SecondByteToDateTime(temp, ref dtTmp);
                                user.ValidDate = dtTmp;
                            }
                            long iInvalidSec = ctrl[8] + (uint)(ctrl[9] << 8) + (uint)(ctrl[10] << 16) + (uint)(ctrl[11] << 24);
                            if (iInvalidSec == 0)
                            {
                                user.InvalidDate = DateTime.Parse("2099-01-01 0:0:0");
                            }
                            else
                            {
                                DateTime dtTmp = DateTime.Now;
                                byte[] temp = new byte[4];
                                Array.Copy(ctrl, 8, temp, 0, 4);
                                SecondByteToDateTime(temp, ref dtTmp);
                                user.InvalidDate = dtTmp;
                            }

                            user.UserGroup = (int)(ctrl[12] + (uint)(ctrl[13] << 8));

                            return true;
                        }
                    }
                }
                else
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                    {
                        try
                        {
                            user.AccessTimeZone = (int)retTimes;
                        }
                        catch (Exception exp)
                        {
                            throw exp;
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Writes a user's access settings. Non-ZD29XX devices receive the 14-byte little-endian
        /// block built below, with the user number and group truncated to 16 bits. ZD29XX devices
        /// receive only the time zone as the first command parameter and the DIN as the second,
        /// with no payload.
        /// </summary>
        private bool SetUserCtrl(User user)
        {
            ulong retVal = 0, retTimes = 0;
            byte[] ctrl = new byte[14];

            #region struct
            /*
                0-1 自己编码
                2-3 时间组别号
                4-7 有效期限
                8-11无效期限
                12-13用户所属组别号
            */
            #endregion
            //userNumber
            ctrl[0] = (byte)(user.DIN & 0x000000FF);
            ctrl[1] = (byte)((user.DIN & 0x0000FF00) >> 8);
            //timezone id 
            ctrl[2] = (byte)(user.AccessTimeZone & 0xFF);
            ctrl[3] = (byte)((user.AccessTimeZone & 0xFF00) >> 8);
            byte[] byDate = new byte[4];
            // Start and end dates use the same four-byte seconds format as the device clock.
            byDate = DateTimeToSecondByte(user.ValidDate);
            ctrl[4] = byDate[0];
            ctrl[5] = byDate[1];
            ctrl[6] = byDate[2];
            ctrl[7] = byDate[3];
            byDate = DateTimeToSecondByte(user.InvalidDate);
            ctrl[8] = byDate[0];
            ctrl[9] = byDate[1];
            ctrl[10] = byDate[2];
            ctrl[11] = byDate[3];

            ctrl[12] = (byte)(user.UserGroup & 0xFF);
            ctrl[13] = (byte)((user.UserGroup & 0xFF00) >> 8);

            ZdDeviceCommand zdDeviceCommand = ZD29XX ? ZdDeviceCommand.CMD_ACCESS_V2_SET : ZdDeviceCommand.CMD_ACCESS_SET;
            if (ZD29XX)
            {
                if (DeviceComm.SendCommand(zdDeviceCommand, (ulong)user.AccessTimeZone, user.DIN) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                    {
                        return true;
                    }
                }
            }
            else
            {
                if (DeviceComm.SendCommand(zdDeviceCommand, 0, user.DIN) == 1)
                {
                    if (DeviceComm.SendData(ref ctrl, ctrl.Length) == 1)
                    {
                        if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private bool LogWatchGet(ref Record record)
        {
            // Reads one watch record on non-ZD29XX devices. The 12-byte block holds seconds (bytes
            // 0–3), user number (4–5), a verify index into Glog (6), the action (7) and a door
            // status word (8–11). ZD29XX returns false without sending.
            if (ZD29XX)
                return false;
            ulong retVal = 0;
            ulong retTimes = 0;
            byte[] data = new byte[12];
            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_LOG_WATCH, 0, 0) == 1)
            {
                if (DeviceComm.RecData(ref data, data.Length) == 1)
                {
                    if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                    {
                        DateTime time = new DateTime();
                        byte[] dwSenconds = new byte[4];
                        Array.Copy(data, dwSenconds, 4);
                        SecondByteToDateTime(dwSenconds, ref time);
                        record.DN = DeviceComm.Device.DN;
                        record.Clock = time;
                        record.DIN = (ulong)(data[4] + (data[5] << 8));
                        record.Verify = Glog[(int)data[6]];
                        record.Action = data[7];
                        record.DoorStatus = data[8] + (data[9] << 8) + (data[10] << 16) + (data[11] << 24);
                        // Only a record with a nonzero user number or a nonzero seconds component
                        // is acknowledged, with a second CMD_LOG_WATCH carrying the received
                        // result value. An empty record, or a failed acknowledgement, returns
                        // false even though record has already been filled.
                        if (record.DIN > 0 || record.Clock.Second > 0)
                        {
                            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_LOG_WATCH, 1, retTimes) == 1)
                            {
                                if (DeviceComm.RecExeResult(ref retVal, ref retTimes) == 1 && retVal != 0)
                                {
                                    return true;
                                }
                            }
                        }
                        return false;
                    }
                }
            }
            return false;
        }

        #endregion

        #region 固件升级
        /// <summary>
        /// Firmware is padded with 0xFF to exactly 532 KiB (544,768 bytes) and sent in one bulk
        /// transfer after the write command. A 500,000-byte image gets 44,768 padding bytes. Any
        /// image larger than the ROM size is rejected without contacting the device.
        /// </summary>
        private bool FirmwareUpgrade(byte[] data, int size)
        {
            byte[] firmware;
            if (size <= ROM_IMAGE_SIZE)
            {
                firmware = new byte[ROM_IMAGE_SIZE];
                Array.Copy(data, 0, firmware, 0, size);
                for (int i = size; i < ROM_IMAGE_SIZE; i++)
                {
                    firmware[i] = 0xFF;
                }
                data = firmware;
            }
            else
            {
                return false;
            }

            Boolean bRet = false;

            // 设置发送命令
            if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_SB_FIRMWARE_WRITE, 0, 0) == 1)
            {
                if (DeviceComm.SendBigData(ref data, data.Length) == 1)
                {
                    ulong retVal = 0, rtExe = 0;
                    bRet = DeviceComm.RecExeResult(ref retVal, ref rtExe) == 1 && retVal != 0;
                }
            }
            return bRet;
        }

        #endregion

        #region 系统初始化

        /// <summary>
        /// Transfers the initialization block in either direction: setInint true sends the caller's
        /// array, and false receives into it at the caller's size. In both directions the result
        /// pair is read after the transfer.
        /// </summary>
        private bool InitSettings(ref byte[] settings, bool setInint)
        {
            bool success = false;
            if (DeviceComm.SendCommand(setInint ? ZdDeviceCommand.CMD_INIT_SET : ZdDeviceCommand.CMD_INIT_GET, 0, 0) == 1)
            {
                success = setInint ? DeviceComm.SendBigData(ref settings, settings.Length) == 1 : DeviceComm.RecBigData(ref settings, settings.Length) == 1;
                if (success)
                {
                    ulong retVal = 0, rtExe = 0;
                    success = DeviceComm.RecExeResult(ref retVal, ref rtExe) == 1 && retVal != 0;
                }
            }

            return success;
        }

        #endregion


        /// <summary>
        /// Status translation for ZD100 attendance records when the final result's second value is
        /// 1000. It is indexed by the low nibble of the action byte, so only the first 16 of its 46
        /// entries are reachable there.
        /// </summary>
        private uint[] Glog_2880 = new uint[] {
            23, 1, 2, 3, 10, 11, 12, 13, 14, 20,
            21, 4, 5, 6, 7, 22, 0, 24, 25, 26,
            27, 40, 41, 42, 43, 44, 45, 46, 47, 48,
            49, 50, 51, 52, 53, 54, 55, 56, 57, 58,
            59, 60, 61, 62, 63, 64};

        /// <summary>
        /// Default status translation, indexed by the raw action byte of ZD100 attendance records
        /// and by the verify byte of LogWatchGet; it has 42 entries.
        /// </summary>
        private int[] Glog = new int[]{
            4, 1, 2, 3, 10, 11, 12, 13, 14, 20,
            21, 15, 23, 24, 25, 26, 27, 40, 41, 42,
            43, 44, 45, 46, 47, 48, 49, 50, 51, 52,
            53, 54, 55, 56, 57, 58, 59, 60, 61, 62,
            63, 64
		};
    }
}
