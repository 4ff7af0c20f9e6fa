/*
 * Talks to one attendance and access terminal through DeviceComm, turning generic user and device
 * property get/set requests into device commands and device replies back into User, Enroll, Record
 * and byte data. Open reads the device model and sets the ZD2910, ZD2912 and ZD29XX flags. Later
 * calls check those flags for record sizes, privilege and enable encoding, the file-transfer path
 * and allowed operations. Most exchanges follow one order: SendCommand, ReceiveAck, SendData of a
 * small parameter block in machine byte order, ReceiveAck, then an optional data block in either
 * direction. The four SetProperty/GetProperty overloads dispatch by property to private helpers
 * that build those blocks and parse the replies. Open has to run first so DeviceComm has its
 * Device and the flags are set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;

namespace Velnoro.Devices
{
    /// <summary>
    /// 中控wl系列设备的连接
    /// </summary>
    class Zd3000Connection : DeviceConnection
    {
        #region ENUMERATE
        /// <summary>
        /// Offset added to a user info type code to form its delete code. FP1 (1) becomes DEL_FP_1
        /// (1001), and SetProperty adds the same 1000 to the enroll type value plus one when an
        /// enroll is removed.
        /// </summary>
        private const int DEL_UINFO_ADD = 1000;
        /// <summary>
        /// Codes sent as the first 4-byte field of the get and set device info commands.
        /// SetDeviceInfo refuses any code outside DateFormat (1) to DI_END (74), so new entries
        /// must stay inside that range.
        /// </summary>
        private enum DeviceInfoType     //全局设置 命令类型
        {
            

            
            DateFormat = 1,

            
            Time = 2,

            
            LanguageKind = 3,

            
            Sound = 4,

            
            Volume = 5,

            
            KeyTone = 6,

            
            ManagerCount = 7,

            
            CamerarSave = 8,

            
            CamerarE_FP = 9,

            
            Camerar_PWD = 10,

            
            Camerar_CARD = 11,

            
            ShowPhoto = 12,

            
            Show_FP = 13,

            
            Daylight_StartTime = 14,

            
            Daylight_EndTime = 15,

            
            Daylight_OffSet = 16,

            
            F1_Status = 17,

            
            F2_Status = 18,

            
            F3_Status = 19,

            
            F4_Status = 20,

            
            AutoPowerOn = 21,

            
            AutoPowerOff = 22,

            
            AutoPowerSleep = 23,

            
            PowerOffTime = 24,

            
            PowerSleepTime = 25,

            
            ScreenSaveTime = 26,

            
            PowerKey = 27,

            
            GLOG_TZ = 28,

            
            Baud = 29,

            
            Machine_ID = 30,

            
            Ethernet = 31,

            
            Ip = 32,

            
            SubNet = 33,

            
            GateWay = 34,

            
            RS232 = 35,

            
            RS485 = 36,

            
            Password = 37,

            
            DHCP = 38,

            
            SLOG_WARN = 39,

            
            GLOG_WARN = 40,

            
            Re_verifyingTime = 41,

            
            UnlockTime = 42,

            
            Open_alarmTime = 43,

            
            DoorSensor = 44,

            
            PasswordVerification = 45,

            
            KeyAlarm = 46,

            
            AlarmDelay = 47,

            
            FailureAlarm = 48,

            
            AntiPass = 49,

            
            AlarmStatus = 50,

            
            LockOperating = 51,

            
            UnlockRule = 52,

            
            MultiVerification = 53,

            
            AccessTime = 54,

            
            UserGroup = 55,

            
            Message = 56,

            
            Bell = 57,

            
            Wiegan = 58,

            
            Super_PW = 59,

            
            ManagerPC_IP = 60,

            
            BindingID = 61,

            
            TimeFormat = 62,

            
            IdentifyMode = 63,

            
            CameraShow = 64,

            
            DefaultVerifyMode = 65,

            
            Default_GVM = 66,

            
            NetworkSpeed = 67,

            
            Theme = 68,

            
            WiegandType = 69,

            
            USB_Slave = 70,

            
            PASS_TZ = 71,

            
            GROUP_TZ = 72,

            
            TIME_TZ = 73,

            
            DI_END = 74,
        }
        /// <summary>
        /// These values are cast straight to ZdDeviceCommand and sent as commands. InitSettings
        /// uses INIT_GET, INIT_SET and BOOTSPLASH.
        /// </summary>
        private enum Sb300InitialCommand    //系统初始化 命令类型
        {
            CMD_DOWN_DOWNLOADER_WRITE = 0x0501,
            CMD_DOWN_RESTART = 0x0502,
            CMD_DOWN_INIT_GET = 0x0503,
            CMD_DOWN_INIT_SET = 0x0504,
            CMD_DOWN_KERNEL_WRITE = 0x0505,
            CMD_DOWN_ROOTFS_WRITE = 0x0506,
            CMD_DOWN_ROMWRITE = 0x0507,
            CMD_DOWN_FLASHINIT = 0x0508,
            CMD_DOWN_BOOTSPLASH = 0x0509,
            CMD_TEST_BIG_ENROLL = 0x050A,
            CMD_TEST_BIG_SLOG = 0x050B,
            CMD_TEST_BIG_GLOG = 0x050C,
            CMD_TEST_GET_IMAGE_TRIGGER = 0x050D,
            CMD_TEST_GET_IMAGE_ORG = 0x050E,
            CMD_TEST_GET_IMAGE = 0x050F
        }
        /// <summary>
        /// Sent as a 4-byte int by PowerOfDevice. POWER_ON never reaches the device as a command:
        /// it is handled by calling DeviceComm.ComWakeUp.
        /// </summary>
        private enum PowerControl   //关机
        {
            
            POWER_OFF = 0,
            
            POWER_ON = 1,
            
            RESTART = 2,

        }
        internal enum DoorSensorMode    //门锁
        {
            Unidefind = 0,
            ForceOpen = 1,
            ForceClosek = 2,
        }
        internal enum LockMode  //门锁模式
        {
            ForceClose = 0,
            ProgramOpen = 1,
            AutoRecover = 2,

        }

        /// <summary>
        /// Codes sent as the second 4-byte field of the user info commands. Counting on from
        /// CHANGE_ID = 0, FP1..FP10 are 1..10, PW is 11, Card 12, Privilege 15, Enable 16, Name 19
        /// and FP1_Duress..FP10_Duress 21..30. The property methods derive a code as the enroll
        /// type value plus one, so enroll type 0 gives FP1 and 9 gives FP10.
        /// </summary>
        protected enum Sb3000UserInfoType   //用户信息 命令类型
        {
            DELETE = -1,

            CHANGE_ID = 0,

            FP1,

            FP2,

            FP3,
            
            FP4, 

            FP5, 
            
            FP6, 
            
            FP7, 
            
            FP8, 
            
            FP9,
            
            FP10, 

            PW,

            Card,

            GroupTime,

            GroupVerification,

            Privilege,

            Enable,

            AccessTime,

            PersonalVerification,

            Name,

            Department,

            FP1_Duress,

            FP2_Duress,

            FP3_Duress,

            FP4_Duress,

            FP5_Duress,

            FP6_Duress,

            FP7_Duress,

            FP8_Duress,

            FP9_Duress,

            FP10_Duress,

            EXT = 0xfa,

            /// <summary>
            /// Each delete code is its base code plus DEL_UINFO_ADD. DEL_FP_1 is 1001, DEL_FP_10 is
            /// 1010, DEL_PWD 1011 and DEL_CARD 1012. Reordering the base entries above would shift
            /// these values too.
            /// </summary>
            DEL_FP_1 = DEL_UINFO_ADD + FP1,
            DEL_FP_2 = DEL_UINFO_ADD + FP2,
            DEL_FP_3 = DEL_UINFO_ADD + FP3,
            DEL_FP_4 = DEL_UINFO_ADD + FP4,
            DEL_FP_5 = DEL_UINFO_ADD + FP5,
            DEL_FP_6 = DEL_UINFO_ADD + FP6,
            DEL_FP_7 = DEL_UINFO_ADD + FP7,
            DEL_FP_8 = DEL_UINFO_ADD + FP8,
            DEL_FP_9 = DEL_UINFO_ADD + FP9,
            DEL_FP_10 = DEL_UINFO_ADD + FP10,
            DEL_PWD = DEL_UINFO_ADD + PW,
            DEL_CARD = DEL_UINFO_ADD + Card,

            /// <summary>
            /// Remote insert codes. SetUserInfo waits for their second acknowledge with a wait
            /// argument of 30000 instead of the default, and SetProperty sends them with no data
            /// block.
            /// </summary>
            UINFO_REMOTE_FP = 2000,		/* 插入远程指纹 */
            UINFO_REMOTE_PWD = 2001,	/* 插入或删除远程密码 */
            UINFO_REMOTE_CARD = 2002	/* 插入或删除远程卡号 */
        }
        #endregion ENUMERATE
        #region Struct
        /// <summary>
        /// One 8-byte entry of the user list read by GetAllUserID, matching UserInfoLenght. dwID is
        /// copied into User.DIN. data is decoded as a bit field: bits 0–23 mark enrolls, bits 24
        /// and 25 give the time zone and group values, bits 28–30 the privilege and bit 31 the
        /// enable flag.
        /// </summary>
        protected struct USER_INFO_EXT  //参照 Sb3000UserInfoType 类型
        {
            public uint dwID;           //用户ID
            public uint data;           //数据长度，4个字节
        }
        /// <summary>
        /// Record layout that BytesToStruct maps onto each management record from a device outside
        /// the 29XX family. GetSuperLog reads dwSeconds, nManagerID, nUserID and byAction from it.
        /// </summary>
        private struct MLOG_INFO_EXT
        {
            public uint dwSeconds;
            public uint nManagerID;
            public uint nUserID;
            public byte byAction;
            public byte byResult;
            public ushort res;
        }
        /// <summary>
        /// Attendance record layout for non-29XX devices. Four plus four plus four plus one bytes
        /// and the 3-byte res array make the 16 bytes of GlogLenght. GetAttRecord takes Action from
        /// byAction and Verify from res[0].
        /// </summary>
        private struct GLOG_INFO_EXT
        {
            public int dwSeconds;
            public uint nID;
            public uint keep;
            public byte byAction;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] res;
        }
        #endregion Struct
        //常量定义
        private int BELL_INFO_LENGHT = 6;//响铃信息长度(unsigned short(2) + unsigned short(2) + BYTE(byKind[5]))
        const int MAX_MLOG_COUNT = 10000;           //管理记录数量
        const int MAX_ALOG_COUNT = 500000;          //考勤记录数量
        /// <summary>
        /// Size of the buffer GetProperty allocates when reading one fingerprint template.
        /// </summary>
        const int FPINFO_SIZE = 1404;               //指纹模板数据大小
        const int USER_EXT_LEN = 48;                //用户扩展数据长度
        /// <summary>
        /// Passwords are cut or zero-padded to this many ASCII bytes on write, and read back as
        /// this many bytes with NULs removed.
        /// </summary>
        const int USER_PWD_LEN = 6;                 //用户密码长度
        const int USER_CARD_LEN = 4;                //用户卡号长度
        const int MAX_MGR_COUNT = 10;               //管理员的数量

        const int GEN_STR_LEN = 32;                 //通用字符串的长度

        protected const int GeneralStringLen = 32;              //通用字符串长度
        const int ACCESS_TIME_SET_COUNT = 50;   //过门时间设置数量
        const int ACCESS_TIME_GROUP_COUNT = 5;  //时间组的数量
        const int LOG_TZONE_COUNT = 10;         //记录命令的数量
        const int MULTI_IDENT_SET_COUNT = 10;   //组合验证验证设置数量
        const int BELL_INFO_COUNT = 10;         //响铃信息数量
        const int BELL_KIND_COUNT = 5;          //响铃类型
        const int MSG_INFO_COUNT = 10;          //短消息数量
        const int MSG_LEN = 60;                 //短消息长度
        /// <summary>
        /// GetProperty reads the message table as MessageLenght × MessageCount bytes, 720 in all.
        /// </summary>
        const int MessageLenght = 72;
        const int MessageCount = 10;
        const int TIMEZONE_COUNT = 32;				//最大时间区间数
        const int TIMEGROUP_COUNT = 32;				//最大时间组数
        const int TIMECOUNT_PER_TG = 10;			//一个时间组可以拥有的最多时间区段数
        const int ACCESS_TIME_SET_COUNT_HIGH = 32;  //过门时间设置数量
        const int FNAME_LEN = 24;               //文件名的长度

        const int TIME_FORMAT_COUNT = 2;            //显示时间方式的数量 
        const int DATE_FORMAT_COUNT = 10;           //显示日期的种类
        const int IDENT_MODE_COUNT = 7;             //验证类型的数量
        const int MAGIC_ENROLLDB = 0x52454744;		//E-Pass Enroll Data Base
        const int MAGIC_SLOG = 0x534C4F47;			//E-Pass S-Log
        const int MAGIC_GLOG = 0x474C4F47;			//E-Pass Z-Log 474C4F47
        /// <summary>
        /// FirmwareUpgrade compares an image's first 4 bytes with this value. A match selects the
        /// single-block transfer, limited to ROM_IMAGE_SIZE.
        /// </summary>
        protected uint MAGIC_DOWNLOADER = 0xEA000077;	//下载程序
        /// <summary>
        /// A match on this value selects the chunked firmware transfer. The 4 marker bytes are
        /// stripped, and the rest may be at most ROM_IMAGE_SIZE1 bytes.
        /// </summary>
        private uint MAGIC_DOWNLOADER1 = 0xABCDEF00;	//下载程序
        const int SIZE_DOWNLOADER = 0x100000;		//1M
        const int SIZE_KERNEL = 0x200000;			//2M
        const int SIZE_ROOTFS = 0xD00000;			//13M
        /// <summary>
        /// Upper size limit for a single-block firmware image. FirmwareUpgrade also sends it as the
        /// length when the given size is 0.
        /// </summary>
        const int ROM_IMAGE_SIZE = 0x1000000;		//16MByte 
        private int ROM_IMAGE_SIZE1 = 0x40000;		//256K 
        /// <summary>
        /// Bit flags passed to EmptyData. They can be combined with OR and are masked with
        /// DATA_MASK_ALL (7) before sending, so 3 clears enrolls and management records together.
        /// </summary>
        const int EmptyEnrolls = 1;	                //人员指纹信息
        const int EmptySlog = 2;	                //管理记录信息
        const int EmptyGlog = 4;	                //考勤记录信息

        /// <summary>
        /// Bytes per management record on non-29XX devices. GetSuperLog multiplies it by the record
        /// count that the device returns in its acknowledge.
        /// </summary>
        const int MlogLenght = 24;                  //管理记录长度
        /// <summary>
        /// Bytes per management record when ZD29XX is set.
        /// </summary>
        const int M2910logLenght = 12;              //2910管理记录长度
        /// <summary>
        /// Bytes per attendance record on non-29XX devices, the size of GLOG_INFO_EXT.
        /// </summary>
        const int GlogLenght = 16;                  //考勤记录长度
        protected const int G2910logLenght = 8;     //2910考勤记录长度
        const int DATA_MASK_ALL = 7;                //所有数据类型
        /// <summary>
        /// Cap on the user count GetAllUserID accepts from the device, which bounds its receive
        /// buffer to 80000 bytes.
        /// </summary>
        protected const int MAX_ENROLL_COUNT = 10000;   //最大登记数量
        /// <summary>
        /// Size of one USER_INFO_EXT entry in the user list.
        /// </summary>
        protected const int UserInfoLenght = 8;     //用户ID数据长度

        #region Connection

        /// <summary>
        /// Creates the communication object that every helper below sends and receives through.
        /// Open hands it the Device before the session starts.
        /// </summary>
        public Zd3000Connection()
            : base()
        { 
            DeviceComm = new Zd3000DeviceComm();
        }
        /// <summary>
        /// 打开串口
        /// </summary>
        /// <returns></returns>
        public override int Open()
        {
            // DeviceComm needs the Device before StartComm. StartComm returns a model number, and
            // the family flags below are derived from that number.
            DeviceComm.Device = Device;
            int model = DeviceComm.StartComm();
            ZD2910 = (model == (int)SB300DeviceModel.ZD2910);
            ZD2912 = (model == (int)SB300DeviceModel.ZD2912);
            // Returns 2910 for either 29XX model, 3000 for any other positive model, and 0 when
            // the model is 0 or negative. Later calls read the flags set here to pick record
            // sizes, privilege and enable encoding, and the file-transfer path.
            if (ZD2910 || ZD2912) { ZD29XX = true; return 2910; }
            return model > 0 ? 3000 : 0;
        }
        /// <summary>
        /// 是否允许用户使用设备
        /// </summary>
        /// <param name="bEnable">是否允许</param>
        /// <returns>是否完成</returns>
        protected override bool EnableDevice(long bEnable)
        {
            // Only 0 and 1 are accepted. Any other value returns false without contacting the
            // device.
            if (bEnable != 0 && bEnable != 1)
                return false;
            byte[] bytes = BitConverter.GetBytes((int)bEnable);
            bool res = false;
            ulong lReturnCode = 0;
            // Handshake: command, acknowledge, the 4-byte value, acknowledge. The result is true
            // only when the last acknowledge is ResAck, and a failure at any earlier step leaves
            // it false.
            if (DeviceComm.SendCommand(ZdDeviceCommand.EnableDevice))
            {
                if (DeviceComm.ReceiveAck(ref lReturnCode) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (DeviceComm.SendData(ref bytes, 4) == 1)
                    {
                        res = DeviceComm.ReceiveAck(ref lReturnCode) == ZdDeviceCommBase.ResAckType.ResAck;
                    }
                }

            }
            return res;

        }
        /// <summary>
        /// 关闭通信端口
        /// </summary>
        public override void Close()
        {
            // Ends the session that Open started on DeviceComm.
            DeviceComm.ExitComm();
        }
        #endregion

        #region set Property
        /// <summary>
        /// 设置用户属性
        /// </summary>
        /// <param name="property"></param>
        /// <param name="extraProperty"></param>
        /// <param name="user"></param>
        /// <param name="extraData"></param>
        /// <returns></returns>
        public override bool SetProperty(UserProperty property, object extraProperty, User user, object extraData)
        {
            bool bResult = false;
            switch (property)
            {
                case UserProperty.UserName:
                    // The name is stored as UTF-16 in a fixed 24-byte field, so at most 12 UTF-16
                    // code units are kept. Longer names are cut off and shorter ones are
                    // zero-padded.
                    byte[] byName = new byte[24];
                    byte[] byInfo = Encoding.Unicode.GetBytes(user.UserName);
                    Array.Copy(byInfo, byName, byInfo.Length < byName.Length ? byInfo.Length : byName.Length);
                    bResult = SetUserInfo((ulong)user.DIN, Sb3000UserInfoType.Name, byName);
                    break;
                case UserProperty.Enroll:
                    // extraProperty true writes the first enroll to the device and false deletes
                    // it. A user with no enrolls sends nothing and returns false.
                    bool suc = (bool)extraProperty;
                    if (user.Enrolls.Count == 0)
                    {
                        break;
                    }
                    Enroll enroll = user.Enrolls[0];
                    byte[] EnrollData = null;
                    // The type code is the enroll type value plus one. For example, enroll type 0
                    // gives FP1 (1) and enroll type 9 gives FP10 (10).
                    Sb3000UserInfoType typeInfo = (Sb3000UserInfoType)((int)enroll.EnrollType + 1); //1:Sb3000:FP1:  2:FP2:  PW:  Card: 
                    if (!suc)
                    {
                        // The delete code also adds DEL_UINFO_ADD, so enroll type 0 gives 1001
                        // (DEL_FP_1). EnrollData stays null, so SetUserInfo sends only the header
                        // and no data block.
                        typeInfo = (Sb3000UserInfoType)(user == null ? -1 : ((int)enroll.EnrollType + DEL_UINFO_ADD + 1));
                    }
                    else
                    {
                        switch (enroll.EnrollType)
                        {
                            case EnrollType.Password:
                                EnrollData = new byte[USER_PWD_LEN];
                                // Password text is encoded as ASCII and copied into a 6-byte
                                // zero-filled block. Longer passwords are cut, so "12345678" is
                                // sent as "123456".
                                byte[] bPwd = Encoding.ASCII.GetBytes(enroll.Password);
                                Array.Copy(bPwd, EnrollData, bPwd.Length < EnrollData.Length ? bPwd.Length : EnrollData.Length);
                                break;
                            case EnrollType.Card:
                                // CardID text has to parse as a 32-bit unsigned number, and its 4
                                // bytes in machine order are sent. Text that is not numeric makes
                                // Convert throw.
                                EnrollData = BitConverter.GetBytes(Convert.ToUInt32(enroll.CardID));
                                break;
                            // Enroll type All leaves EnrollData null, so only the header goes out.
                            case EnrollType.All:
                                break;
                            default:
                                // Enroll types 0–9 are fingerprints, and their template bytes are
                                // sent as held by the enroll. Other unmatched types also leave
                                // EnrollData null.
                                if ((int)enroll.EnrollType >= 0 && (int)enroll.EnrollType <= 9)
                                    EnrollData = enroll.Fingerprint;
                                break;

                        }
                    }
                    bResult = SetUserInfo((ulong)enroll.DIN, typeInfo, EnrollData);
                    break;
                case UserProperty.UserExtInfo:
                    if (user.Enrolls.Count > 0)
                    {
                        byte[] userExtEnrollData = null;
                        // Chooses a remote insert code from the first enroll's type value: below
                        // 10 gives fingerprint, 10 gives password and anything higher gives card.
                        // userExtEnrollData stays null, so SetUserInfo ends after the header
                        // acknowledge.
                        int ietype = (int)user.Enrolls[0].EnrollType;
                        if (ietype < 10)
                        {
                            bResult = SetUserInfo((ulong)user.DIN, Sb3000UserInfoType.UINFO_REMOTE_FP, userExtEnrollData);
                        }
                        else if (ietype == 10)
                        {
                            bResult = SetUserInfo((ulong)user.DIN, Sb3000UserInfoType.UINFO_REMOTE_PWD, userExtEnrollData);
                        }
                        else
                        {
                            bResult = SetUserInfo((ulong)user.DIN, Sb3000UserInfoType.UINFO_REMOTE_CARD, userExtEnrollData);
                        }
                    }
                    break;
                case UserProperty.Privilege:
                    // Non-29XX devices store privilege shifted: 0 is stored as 1 and any other n
                    // as n+5, so 2 is stored as 7. GetProperty and GetAllUserID undo this, and
                    // 29XX values are sent unchanged.
                    int n = user.Privilege;
                    if (!ZD29XX)
                        n = (n == 0) ? 1 : n + 5;
                    byte[] byTemp = BitConverter.GetBytes(n);
                    bResult = SetUserInfo((ulong)user.DIN, Sb3000UserInfoType.Privilege, byTemp);   //Security
                    break;
            }
            return bResult;
        }
        /// <summary>
        /// 获取用户属性
        /// </summary>
        /// <param name="property"></param>
        /// <param name="extraProperty"></param>
        /// <param name="user"></param>
        /// <param name="extraData"></param>
        /// <returns></returns>
        public override bool GetProperty(UserProperty property, object extraProperty, ref User user, ref object extraData)
        {
            bool bResult = false;
            switch (property)
            {
                case UserProperty.UserName:
                    // Reads the 24-byte UTF-16 name field. NULs are removed and surrounding
                    // whitespace trimmed before the result is stored in UserName.
                    byte[] info = new byte[24];
                    bResult = GetUserInfo(Sb3000UserInfoType.Name, (ulong)user.DIN, ref info);
                    user.UserName = Encoding.Unicode.GetString(info).Replace("\0", "").Trim();
                    break;
                case UserProperty.Enroll:
                    if (user.Enrolls.Count == 0)
                    {
                        break;
                    }
                    Enroll enroll = user.Enrolls[0];

                    // Same mapping as SetProperty: the enroll type value plus one selects
                    // FP1..FP10, PW or Card.
                    Sb3000UserInfoType eisbType = (Sb3000UserInfoType)((int)enroll.EnrollType + 1); //1:Sb3000:FP1:  2:FP2:  PW:  Card: 
                    byte[] EnrollData = null;
                    switch (eisbType)
                    {
                        case Sb3000UserInfoType.PW:
                            // Reads the fixed 6-byte password block. The text is taken only when
                            // the read succeeded.
                            EnrollData = new byte[USER_PWD_LEN];
                            bResult = GetUserInfo(eisbType, (ulong)user.DIN, ref EnrollData);
                            if (bResult)
                                enroll.Password = Encoding.ASCII.GetString(EnrollData, 0, USER_PWD_LEN).Replace("\0", "");
                            break;
                        case Sb3000UserInfoType.Card:
                            // EnrollData is null here, so GetUserInfo returns the acknowledge's
                            // return code as 4 bytes. The card number therefore travels in the
                            // acknowledge, not in a data block.
                            bResult = GetUserInfo(eisbType, (ulong)user.DIN, ref EnrollData);
                            if (bResult)
                                enroll.CardID = BitConverter.ToUInt32(EnrollData, 0).ToString();
                            break;
                        default:
                            // Fingerprint codes 1–10 read FPINFO_SIZE (1404) bytes. The buffer is
                            // stored on the enroll whether or not the read succeeded.
                            if ((int)eisbType >= 1 && (int)eisbType <= 10)
                            {
                                EnrollData = new byte[FPINFO_SIZE];
                                bResult = GetUserInfo(eisbType, (ulong)user.DIN, ref EnrollData);
                                enroll.Fingerprint = EnrollData;
                            }
                            break;
                    }
                    // Puts the enroll back into the list, so the list holds the updated item the
                    // caller reads.
                    user.Enrolls[0] = enroll;
                    break;
                case UserProperty.Privilege:
                    // Requires at least one enroll, otherwise the method returns false without a
                    // request.
                    if (user.Enrolls.Count == 0)
                    {
                        break;
                    }
                    Enroll priiEnroll = user.Enrolls[0];
                    byte[] priBuffer = null;
                    // A null buffer makes GetUserInfo return the privilege from the acknowledge
                    // code as 4 bytes.
                    bResult = GetUserInfo(Sb3000UserInfoType.Privilege, (ulong)user.DIN, ref priBuffer);
                    if (bResult)
                    {
                        int n = BitConverter.ToInt32(priBuffer, 0);
                        // Reverses the non-29XX shift: a stored 1 gives 0 and a stored 7 gives 2.
                        // 29XX values pass through unchanged.
                        user.Privilege = ZD29XX ? n : (n == 1) ? 0 : n - 5;
                    }
                    break;
            }
            return bResult;
        }
        /// <summary>
        /// 设置设备属性
        /// </summary>
        /// <param name="property"></param>
        /// <param name="extraProperty"></param>
        /// <param name="device"></param>
        /// <param name="extraData"></param>
        /// <returns></returns>
        public override bool SetProperty(DeviceProperty property, object extraProperty, Device device, object extraData)
        {
            bool bResult = false;
            switch (property)
            {
                case DeviceProperty.FirmwareVersion:
                    break;
                case DeviceProperty.FirmwareUpgrade:
                    // extraData holds the whole firmware image. FirmwareUpgrade checks its leading
                    // marker and size before anything is sent.
                    byte[] firmware = (byte[])extraData;
                    bResult = FirmwareUpgrade(firmware, firmware.Length);
                    break;
                case DeviceProperty.Bell:
                    // The bell table goes to SetDeviceInfo unchanged. Its first 4 bytes become the
                    // header value, and the whole array follows as data when it is longer than 4
                    // bytes.
                    bResult = SetDeviceInfo(DeviceInfoType.Bell, (byte[])extraData);
                    break;
                case DeviceProperty.DoorControl:
                    DoorStatus doorStatus = (DoorStatus)extraData;
                    switch (doorStatus)
                    {
                        case DoorStatus.ForceOpen:
                        case DoorStatus.ForceClose:
                            // The DoorStatus value itself is sent as the 4-byte door sensor
                            // setting, so that enum's numbers must match what the device expects.
                            byte[] sensorData = BitConverter.GetBytes((int)doorStatus);
                            bResult = SetDeviceInfo(DeviceInfoType.DoorSensor, sensorData);
                            break;
                        case DoorStatus.ProgramOpen:
                        case DoorStatus.AutoRecover:
                            byte[] lockData = BitConverter.GetBytes((int)doorStatus);
                            // ProgramOpen and AutoRecover go to the lock operating setting, again
                            // as the raw DoorStatus value.
                            bResult = SetDeviceInfo(DeviceInfoType.LockOperating, lockData);
                            break;
                        case DoorStatus.ReStart:
                            bResult = PowerOfDevice(PowerControl.RESTART);
                            break;
                        case DoorStatus.CancelAlarm:
                        case DoorStatus.Alarm:
                            // CancelAlarm sends 0 and Alarm sends 1. SetDeviceInfo accepts a zero
                            // value only for AlarmStatus and Time, which is why cancelling is not
                            // refused there.
                            byte[] alarmData = doorStatus == DoorStatus.CancelAlarm ? BitConverter.GetBytes(0) : BitConverter.GetBytes(1);
                            bResult = SetDeviceInfo(DeviceInfoType.AlarmStatus, alarmData);
                            break;
                    }
                    break;
                case DeviceProperty.AccessControlSettings:
                    // extraProperty selects which access table to write, and extraData is passed
                    // to SetDeviceInfo unchanged.
                    switch ((AccessContorlCommand)extraProperty)
                    {
                        case AccessContorlCommand.PassTime:
                            bResult = SetDeviceInfo(DeviceInfoType.PASS_TZ, (byte[])extraData);
                            break;
                        case AccessContorlCommand.GroupTime:
                            bResult = SetDeviceInfo(DeviceInfoType.GROUP_TZ, (byte[])extraData);
                            break;
                        case AccessContorlCommand.TimeZone:
                            bResult = SetDeviceInfo(DeviceInfoType.TIME_TZ, (byte[])extraData);
                            break;
                        case AccessContorlCommand.LockGroup:
                            bResult = SetDeviceInfo(DeviceInfoType.UserGroup, (byte[])extraData);
                            break;
                    }
                    break;
                case DeviceProperty.WelcomeTitle:
                    break;
                case DeviceProperty.InitSettings:
                    // extraProperty is the settings block size, and any bytes in extraData beyond
                    // it are treated as a boot splash image. For example, size 512 with 2560 bytes
                    // gives 512 settings bytes and a 2048-byte splash.
                    int settingsSize = (int)extraProperty;
                    byte[] settings = (byte[])extraData;
                    byte[] splashData = null;
                    if (settings.Length > settingsSize)
                    {
                        splashData = new byte[settings.Length - settingsSize];
                        Array.Copy(settings, settingsSize, splashData, 0, splashData.Length);
                        byte[] settingsHead = new byte[settingsSize];
                        Array.Copy(settings, settingsHead, settingsSize);
                        settings = settingsHead;
                    }
                    bResult = InitSettings(ref settings, true, splashData);
                    break;
                case DeviceProperty.PowerOff:
                    // extraData must be a PowerControl value. POWER_ON only calls
                    // DeviceComm.ComWakeUp and returns true.
                    bResult = PowerOfDevice((PowerControl)extraData);
                    break;
                case DeviceProperty.DeviceTime:
                    // Sends the host's local clock, converted to the device's seconds format by
                    // DateTimeToSecondByte.
                    DateTime now = DateTime.Now;
                    byte[] timeData = DateTimeToSecondByte(now);
                    bResult = SetDeviceInfo(DeviceInfoType.Time, timeData);
                    break;
                case DeviceProperty.ScreenBrightness:
                    break;
                case DeviceProperty.ManagementRecords:
                    // The three record and enroll properties clear data on the device when set,
                    // each through one EmptyData flag.
                    bResult = EmptyData(EmptySlog);
                    break;
                case DeviceProperty.AttRecords:
                    bResult = EmptyData(EmptyGlog);
                    break;
                case DeviceProperty.Enrolls:
                    bResult = EmptyData(EmptyEnrolls);
                    break;
                case DeviceProperty.Message:
                    byte[] message = (byte[])extraData;
                    bResult = SetDeviceInfo(DeviceInfoType.Message, message);
                    break;
                case DeviceProperty.Enable:
                    // extraData is parsed from its string form, so 1 and "1" both work.
                    // EnableDevice then refuses anything but 0 and 1.
                    long enable = Convert.ToInt64(extraData.ToString());
                    bResult = EnableDevice(enable);
                    break;
                case DeviceProperty.DataFile:
                    byte[] fileData = (byte[])extraData;
                    // extraProperty has the form "type;name": the numeric DataFileType, then the
                    // file name. Without a ';' nothing is sent and false is returned.
                    string[] fileArgs = extraProperty.ToString().Split(';');
                    if (fileArgs.Length > 1)
                        bResult = SetDataFile((DataFileType)Convert.ToUInt32(fileArgs[0]), fileArgs[1], fileData);
                    break;
            }
            return bResult;
        }
        /// <summary>
        /// 获取设备属性
        /// </summary>
        /// <param name="property"></param>
        /// <param name="extraProperty"></param>
        /// <param name="device"></param>
        /// <param name="extraData"></param>
        /// <returns></returns>
        public override bool GetProperty(DeviceProperty property, object extraProperty, ref Device device, ref object extraData)
        {
            bool bResult = false;
            switch (property)
            {
                case DeviceProperty.FirmwareVersion:
                    // GetDeviceStatus replaces this buffer, so its starting size does not matter.
                    // The reply is decoded with Encoding.Default and trailing NULs are trimmed.
                    byte[] version = new byte[1];
                    bResult = GetDeviceStatus(DeviceZD3000Status.FirmwareVersion, ref version);
                    if (bResult)
                        extraData = Encoding.Default.GetString(version).TrimEnd('\0');
                    break;
                case DeviceProperty.FirmwareUpgrade:
                    break;
                case DeviceProperty.Bell:
                    // Ten 6-byte bell entries, 60 bytes in all, read in one block.
                    byte[] bell = new byte[BELL_INFO_LENGHT * BELL_INFO_COUNT];
                    bResult = GetDeviceInfo(DeviceInfoType.Bell, ref bell);
                    extraData = bell;
                    break;
                case DeviceProperty.DoorControl:
                    DoorStatus doorStatus = (DoorStatus)extraProperty;
                    // doorData stays null, so GetDeviceInfo returns the value carried in the
                    // acknowledge, which is then read back as a DoorStatus.
                    byte[] doorData = null;
                    switch (doorStatus)
                    {
                        case DoorStatus.ForceOpen:
                        case DoorStatus.ForceClose:
                            bResult = GetDeviceInfo(DeviceInfoType.DoorSensor, ref doorData);
                            break;
                        case DoorStatus.ProgramOpen:
                        case DoorStatus.AutoRecover:
                            bResult = GetDeviceInfo(DeviceInfoType.LockOperating, ref doorData);
                            break;
                        // ReStart restarts the device even on this get path. doorData stays null,
                        // so extraData is not changed.
                        case DoorStatus.ReStart:
                            bResult = PowerOfDevice(PowerControl.RESTART);
                            break;
                    }
                    if (bResult && doorData != null)
                        extraData = (DoorStatus)BitConverter.ToInt32(doorData, 0);
                    break;
                case DeviceProperty.AccessControlSettings:
                    switch ((AccessContorlCommand)extraProperty)
                    {
                        case AccessContorlCommand.PassTime:
                            List<DateTime> passTimes = new List<DateTime>();
                            // 128 bytes hold 64 (minute, hour) pairs, and each pair becomes a
                            // DateTime on a fixed base date. For example, bytes 30 and 8 give
                            // 08:30. The list is built even when the read failed.
                            int passLength = 128;
                            byte[] passData = new byte[passLength];
                            bResult = GetDeviceInfo(DeviceInfoType.PASS_TZ, ref passData);
                            for (int i = 0; i < passLength; i++)
                            {
                                // (i+1) % 2 == 0 selects odd i, so byte i-1 is the minutes and
                                // byte i the hours of one entry.
                                if ((i + 1) % 2 == 0)
                                {
                                    DateTime passTime = DateTime.Parse("2011-03-09 0:0:0");
                                    passTime = passTime.AddMinutes(passData[i - 1]);
                                    passTime = passTime.AddHours(passData[i]);
                                    passTimes.Add(passTime);
                                }
                            }
                            extraData = passTimes;
                            break;
                        case AccessContorlCommand.GroupTime:
                            // These fixed buffer sizes decide how many bytes each table read
                            // receives, and the raw bytes are returned to the caller unparsed.
                            byte[] groupData = new byte[320];
                            bResult = GetDeviceInfo(DeviceInfoType.GROUP_TZ, ref groupData);
                            extraData = groupData;
                            break;
                        case AccessContorlCommand.TimeZone:
                            byte[] zoneData = new byte[224];
                            bResult = GetDeviceInfo(DeviceInfoType.TIME_TZ, ref zoneData);
                            extraData = zoneData;
                            break;
                        case AccessContorlCommand.LockGroup:
                            byte[] lockGroup = new byte[20];
                            bResult = GetDeviceInfo(DeviceInfoType.UserGroup, ref lockGroup);
                            extraData = lockGroup;
                            break;
                    }
                    break;
                case DeviceProperty.WelcomeTitle:
                    break;
                case DeviceProperty.InitSettings:
                    // Reads a settings block of the size given in extraProperty. No splash data is
                    // fetched on the get path.
                    int settingsSize = (int)extraProperty;
                    byte[] splashData = null;
                    byte[] settings = new byte[settingsSize];
                    bResult = InitSettings(ref settings, false, splashData);
                    extraData = settings;
                    break;
                case DeviceProperty.Status:
                    // Numeric statuses come back as 4 bytes from the acknowledge and string
                    // statuses as a 32-byte block. GetDeviceStatus decides which applies.
                    byte[] statusData = new byte[1];
                    bResult = GetDeviceStatus((DeviceZD3000Status)extraProperty, ref statusData);
                    extraData = statusData;
                    break;
                case DeviceProperty.PowerOff:
                    break;
                case DeviceProperty.DeviceTime:
                    // A null buffer makes GetDeviceInfo return the seconds value from the
                    // acknowledge. If any step fails, extraData still receives the host's current
                    // time while false is returned.
                    byte[] timeData = null;
                    bResult = GetDeviceInfo(DeviceInfoType.Time, ref timeData);
                    DateTime deviceTime = DateTime.Now;
                    if (bResult)
                        bResult = SecondByteToDateTime(timeData, ref deviceTime);
                    extraData = deviceTime;
                    break;
                case DeviceProperty.ManagementRecords:
                    List<Record> superLogs = new List<Record>();
                    // extraProperty true asks only for records counted as new; false asks for all
                    // stored records.
                    bool newSuperLog = (bool)extraProperty;
                    bResult = GetSuperLog(newSuperLog, ref superLogs);
                    extraData = superLogs;
                    break;
                case DeviceProperty.AttRecords:
                    bool newAttRecord = (bool)extraProperty;
                    List<Record> attRecords = new List<Record>();
                    bResult = GetAttRecord(newAttRecord, ref attRecords);
                    extraData = attRecords;
                    break;
                case DeviceProperty.Enrolls:
                    // Returns one User per DIN, with one Enroll per flagged bit, as decoded by
                    // GetAllUserID.
                    List<User> users = new List<User>();
                    bResult = GetAllUserID(ref users);
                    extraData = users;
                    break;
                case DeviceProperty.Message:
                    // The message table is read as one fixed block of MessageLenght × MessageCount
                    // bytes.
                    byte[] message = new byte[MessageLenght * MessageCount];
                    bResult = GetDeviceInfo(DeviceInfoType.Message, ref message);
                    extraData = message;
                    break;
                case DeviceProperty.ManagementRecordsCount:
                    // Packs two 32-bit ints: bytes 0–3 hold the value GetRecordCount reports as
                    // new and bytes 4–7 the total.
                    ulong superNew = 0;
                    ulong superTotal = 0;
                    bResult = GetRecordCount(RecordType.ManagementLog, ref superNew, ref superTotal);
                    byte[] superCount = new byte[8];
                    Array.Copy(BitConverter.GetBytes((int)superNew), superCount, 4);
                    Array.Copy(BitConverter.GetBytes((int)superTotal), 0, superCount, 4, 4);
                    extraData = superCount;
                    break;
                case DeviceProperty.AttRecordsCount:
                    ulong attNew = 0;
                    ulong attTotal = 0;
                    bResult = GetRecordCount(RecordType.AttRecordLog, ref attNew, ref attTotal);
                    byte[] attCount = new byte[8];
                    Array.Copy(BitConverter.GetBytes((int)attNew), attCount, 4);
                    Array.Copy(BitConverter.GetBytes((int)attTotal), 0, attCount, 4, 4);
                    extraData = attCount;
                    break;
                case DeviceProperty.DataFile:
                    // Any exception from parsing extraProperty or from the transfer is swallowed.
                    // The result is then false, and extraData keeps its previous value.
                    try
                    {
                        byte[] fileData = new byte[1];
                        string[] fileArgs = extraProperty.ToString().Split(';');
                        if (fileArgs.Length > 1)
                        {
                            bResult = GetDataFile((DataFileType)Convert.ToUInt32(fileArgs[0]), fileArgs[1], ref fileData);
                            extraData = fileData;
                        }
                    }
                    catch
                    {
                    }
                    break;
                case DeviceProperty.PhotoList:
                    // extraProperty holds 8 bytes: a start position, then a count. A count of 0
                    // asks only for the number of photos, which is returned as an int instead of a
                    // byte array.
                    byte[] photoData = (byte[])extraProperty;
                    int startPos = BitConverter.ToInt32(photoData, 0);
                    int photoCount = BitConverter.ToInt32(photoData, 4);
                    bool countOnly = photoCount == 0;
                    bResult = GetPhotoList(startPos, ref photoCount, ref photoData);
                    if (countOnly)
                        extraData = photoCount;
                    else
                        extraData = photoData;
                    break;
            }
            return bResult;
        }
          /// <summary>
        /// 获取用户信息 命令0080
        /// </summary>
        /// <param name="infoType"></param>
        /// <param name="DIN"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        protected bool GetUserInfo(Sb3000UserInfoType infoType, UInt64 DIN, ref byte[] data)
        {
            // Parameter block: bytes 0–3 hold DIN cut to 32 bits and bytes 4–7 the info type code.
            byte[] bytes = new byte[8];
            ulong bRec = 0;

            byte[] uDIN = BitConverter.GetBytes((int)DIN);
            byte[] infoData = BitConverter.GetBytes((int)infoType);

            Array.Copy(uDIN, bytes, 4);
            Array.Copy(infoData, 0, bytes, 4, 4);
            if (DeviceComm.SendCommand(ZdDeviceCommand.GetUserInfo))
            {
                if (DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (DeviceComm.SendData(ref bytes, bytes.Length) == 1)
                    {
                        if (DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck)
                        {
                            // With a caller buffer, exactly data.Length bytes are received. With
                            // null, the result is the second acknowledge's return code packed into
                            // 4 bytes, which is how card numbers and privilege are read.
                            if (data != null)
                                return DeviceComm.RecData(ref data, data.Length) == 1;
                            else
                            {
                                data = BitConverter.GetBytes((int)bRec);
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 设置用户信息 命令0081
        /// </summary>
        /// <param name="typeInfo">用户信息</param>
        /// <param name="userDate">数据buff指针</param>
        /// <returns></returns>
        protected bool SetUserInfo(UInt64 DIN, Sb3000UserInfoType typeInfo, byte[] userDate)
        {
            byte[] bytes = new byte[8];
            ulong bRec = 0;
            bool bRes = false;

            // On 29XX devices the enable value is inverted and shrunk to one byte: 0 becomes 1 and
            // any non-zero value becomes 0.
            if (ZD29XX)
            {
                if (typeInfo == Sb3000UserInfoType.Enable)
                {
                    byte[] data = new byte[1];
                    data[0] = (byte)(userDate[0] == 0 ? 1 : 0);
                    userDate = data;
                }
            }

            // Header: DIN cut to 32 bits, then the type code, 4 bytes each. Delete codes such as
            // 1001 travel the same way.
            byte[] uDIN = BitConverter.GetBytes((int)DIN);
            byte[] infoData = BitConverter.GetBytes((int)typeInfo);

            Array.Copy(uDIN, bytes, 4);
            Array.Copy(infoData, 0, bytes, 4, 4);
            if (DeviceComm.SendCommand(ZdDeviceCommand.SetUserInfo))
            {
                if (DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (DeviceComm.SendData(ref bytes, bytes.Length) == 1)
                    {
                        // Remote insert codes get a wait argument of 30000 for the second
                        // acknowledge; every other code uses ReceiveAck's default.
                        switch (typeInfo)
                        {
                            case Sb3000UserInfoType.UINFO_REMOTE_FP:
                            case Sb3000UserInfoType.UINFO_REMOTE_PWD:
                            case Sb3000UserInfoType.UINFO_REMOTE_CARD:
                                bRes = false;
                                break;
                            default:
                                bRes = true;
                                break;
                        }

                        if (bRes)
                            bRes = DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck;
                        else
                            bRes = DeviceComm.ReceiveAck(ref bRec, 30000) == ZdDeviceCommBase.ResAckType.ResAck;

                        // A data block follows only when the caller supplied data. Deletes and
                        // remote codes stop after the header and return that acknowledge's result.
                        if (bRes && userDate != null) //设置相关的数据
                        {

                            bRes = false;
                            if (DeviceComm.SendData(ref userDate, userDate.Length) == 1)
                            {
                                if (DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck)
                                {
                                    bRes = true;
                                }
                            }
                        }
                    }
                }
            }
            return bRes;
        }

        /// <summary>
        /// 关闭电源 命令0083
        /// </summary>
        /// <param name="powerKind">操作类型（0：关闭；1：打开；2：重启）</param>
        /// <returns></returns>
        private bool PowerOfDevice(PowerControl powerKind)
        {
            bool bRes = false;
            ulong bRec = 0;
            byte[] powerData = BitConverter.GetBytes((int)powerKind);

            // POWER_ON is handled on the host by waking DeviceComm. Power off and restart send the
            // kind as a 4-byte int.
            if (powerKind == PowerControl.POWER_ON)
            {
                DeviceComm.ComWakeUp();
                return true;
            }
            if (DeviceComm.SendCommand(ZdDeviceCommand.PowerControl))
            {
                if (DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (DeviceComm.SendData(ref powerData, powerData.Length) == 1)
                    {
                        bRes = DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck;
                    }
                }
            }

            return bRes;
        }
        #endregion SetPropery

        #region GetProperty
        #region General
        /// <summary>
        /// 获取通用的数据信息
        /// </summary>
        /// <param name="status">通用数据信息类型</param>
        /// <param name="extraData">通用数据信息返回</param>
        /// <returns></returns>
        private bool GetDeviceStatus(DeviceZD3000Status status, ref byte[] extraData)
        {
            ulong bRet = 0;
            bool bRes = false;
            // Receives only string-valued statuses, which arrive as a fixed 32-byte block.
            byte[] byData = new byte[GeneralStringLen];
            byte[] bPara = BitConverter.GetBytes((int)status);
            if (DeviceComm.SendCommand(ZdDeviceCommand.GetDeviceStatus))
            {
                if (DeviceComm.ReceiveAck(ref bRet) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (DeviceComm.SendData(ref bPara, 4) == 1)
                    {
                        bRet = (uint)status;
                        if (DeviceComm.ReceiveAck(ref bRet) == ZdDeviceCommBase.ResAckType.ResAck)
                        {
                            // Statuses 1–11 and DoorSensor return their value in the acknowledge
                            // code, packed into 4 bytes with no data block. Every other status is
                            // followed by a 32-byte block that is received here.
                            if (((int)status >= 1 && (int)status <= 11) || status == DeviceZD3000Status.DoorSensor)
                            {
                                extraData = BitConverter.GetBytes((int)bRet);
                                bRes = true;
                            }
                            else
                            {
                                bRes = DeviceComm.RecData(ref byData, GeneralStringLen) == 1;
                                extraData = byData;
                            }
                        }
                    }
                }
            }
            return bRes;
        }
        /// <summary>
        /// 获取设备的某些参数信息
        /// </summary>
        /// <param name="dwInfo">类型</param>
        /// <param name="dataByte">数据</param>
        /// <returns></returns>
        private bool GetDeviceInfo(DeviceInfoType dwInfo, ref byte[] dataByte)
        {
            // The parameter is the 4-byte info code alone.
            byte[] bPara = BitConverter.GetBytes((int)dwInfo);
            ulong bRec = 0;
            if (DeviceComm.SendCommand(ZdDeviceCommand.GetDeviceInfo))
            {
                if (DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (DeviceComm.SendData(ref bPara, 4) == 1)
                    {
                        if (DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck)
                        {
                            // Same rule as GetUserInfo: a buffer is filled to its full length,
                            // while null returns the acknowledge code as 4 bytes.
                            if (dataByte != null)
                                return DeviceComm.RecData(ref dataByte, dataByte.Length) == 1;
                            else
                            {
                                dataByte = BitConverter.GetBytes((int)bRec);
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 设置设备的某些参数信息
        /// </summary>
        /// <param name="dwInfo">类型</param>
        /// <param name="pData">数据参数</param>
        /// <returns></returns>
        private bool SetDeviceInfo(DeviceInfoType dwInfo, byte[] pData)
        {
            byte[] bytes = new byte[8];
            // The first 4 bytes of pData are read as a 32-bit value and sent in the header next to
            // the info code. A pData shorter than 4 bytes throws from BitConverter.
            UInt32 len = BitConverter.ToUInt32(pData, 0);
            bool bRes = false;
            // Codes outside 1–74 are refused, and so is a zero header value, except for Time and
            // AlarmStatus, where 0 is allowed (for example, cancelling the alarm).
            if (dwInfo < DeviceInfoType.DateFormat || dwInfo > DeviceInfoType.DI_END ||
                (dwInfo != DeviceInfoType.Time && dwInfo != DeviceInfoType.AlarmStatus && len == 0))
            {
                return bRes;
            }
            byte[] infoData = BitConverter.GetBytes((int)dwInfo);
            byte[] uData = BitConverter.GetBytes((int)len);
            Array.Copy(infoData, bytes, 4);
            Array.Copy(uData, 0, bytes, 4, 4);
            ulong bRec = 0;
            if (DeviceComm.SendCommand(ZdDeviceCommand.SetDeviceInfo))
            {
                if (DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (DeviceComm.SendData(ref bytes, 8) == 1)
                    {
                        bRes = DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck;
                    }
                }
            }
            // A pData longer than 4 bytes is sent whole, its first 4 bytes included, as a
            // following data block. A 4-byte pData travels only in the header: AlarmStatus 1 sends
            // header [50, 1] and nothing more.
            if (bRes && pData.Length > 4)
            {
                bRes = false;
                if (DeviceComm.SendData(ref pData, pData.Length) == 1)
                {
                    bRes = DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck;
                }
            }
            return bRes;
        }

        #endregion General
        #region DataFile
        /// <summary>
        /// -2910专用。
        /// 获得文件的长度.
        /// 获得数据文件长度 0x60000005
        /// </summary>
        /// <param name="fileType"></param>
        /// <param name="dataName"></param>
        /// <param name="lenght"></param>
        /// <param name="getFile"></param>
        /// <returns></returns>
        private int Get2910DataFileLenght(DataFileType fileType, string dataName, int lenght, bool getFile)
        {
            int iRes = 0;
            // Only enroll data, the management log and the general log map to device codes 0, 1
            // and 2. Any other type returns -1 before anything is sent.
            if (fileType == DataFileType.EnrollData)
                iRes = 0;
            else if (fileType == DataFileType.ManagementLog)
                iRes = 1;
            else if (fileType == DataFileType.GeneralLog)
                iRes = 2;
            else
            {
                return -1;
            }

            byte[] param1 = BitConverter.GetBytes(iRes);
            // The second parameter gives the direction: 0 when reading a file from the device, 1
            // when writing one.
            int j = getFile ? 0 : 1;
            byte[] param2 = BitConverter.GetBytes(j);
            ulong k = 0;
            int len = 0;
            if (DeviceComm.SendCommand(ZdDeviceCommand.GetDataFile))
            {

                if (DeviceComm.ReceiveAck(ref k) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (DeviceComm.SendData(ref param1, param1.Length) == 1)
                    {
                        if (DeviceComm.ReceiveAck(ref k) == ZdDeviceCommBase.ResAckType.ResAck)
                        {

                            if (DeviceComm.SendData(ref param2, param2.Length) == 1)
                            {
                                if (DeviceComm.ReceiveAck(ref k) == ZdDeviceCommBase.ResAckType.ResAck)
                                {
                                    // The device replies with its file size, received into param2.
                                    // The host confirms with SendAck(1) before answering.
                                    if (DeviceComm.RecData(ref param2, param2.Length) == 1)
                                    {
                                        if (DeviceComm.SendAck(1))
                                        {
                                            int bRes;
                                            // The host's answer is a 4-byte int. With lenght 0 the
                                            // call is a size query: it sends 1 and returns size+4.
                                            // A lenght below size+4 sends 1 and returns -1.
                                            // Otherwise it sends 0 and returns 0. For example,
                                            // with size 1000 the first call returns 1004, and a
                                            // call with 1004 returns 0.
                                            if (lenght == 0)
                                            {
                                                len = BitConverter.ToInt32(param2, 0) + 4;
                                                bRes = 1;
                                            }
                                            else if (lenght < (BitConverter.ToInt32(param2, 0) + 4))
                                            {
                                                len = -1;
                                                bRes = 1;
                                            }
                                            else bRes = 0;


                                            byte[] p = BitConverter.GetBytes(bRes);

                                            if (DeviceComm.SendData(ref p, p.Length) == 1)
                                            {
                                                if (DeviceComm.ReceiveAck(ref k) == ZdDeviceCommBase.ResAckType.ResAck)
                                                {
                                                    return len;
                                                }
                                            }

                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
            // -1 marks any failed step in the exchange.
            return -1;
        }
        /// <summary>
        /// 获得文件的长度 
        /// 获得数据文件长度 0x60000006
        /// </summary>
        /// <param name="fileType"></param>
        /// <param name="dataName"></param>
        /// <param name="lenght"></param>
        /// <returns></returns>
        private int GetDataFileLenght(DataFileType fileType, string dataName, int lenght)
        {
            // 32-byte parameter: type, requested length (-1 when lenght is 0 or less), and the
            // ASCII name from byte 8. Names that pass CheckDataFileName fit in the 24 bytes left.
            byte[] param = new byte[32];
            byte[] type = BitConverter.GetBytes((int)fileType);
            byte[] len = BitConverter.GetBytes(lenght > 0 ? lenght : -1);
            byte[] name = Encoding.ASCII.GetBytes(dataName);
            Array.Copy(type, param, 4);
            Array.Copy(len, 0, param, 4, 4);
            Array.Copy(name, 0, param, 8, name.Length);
            ulong lRes = 0;
            int nSize = -1;
            if (DeviceComm.SendCommand(ZdDeviceCommand.GetDataFile))
            {

                if (DeviceComm.ReceiveAck(ref lRes) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (DeviceComm.SendData(ref param, 32) == 1)
                    {
                        if (DeviceComm.ReceiveAck(ref lRes) == ZdDeviceCommBase.ResAckType.ResAck)
                        {
                            // The acknowledge's return code is the file size; -1 remains when any
                            // step fails.
                            nSize = (int)lRes;
                        }
                    }
                }
            }
            return nSize;
        }
    
        private bool CheckDataFileName(DataFileType fileType, ref string dataName)
        {
            // Names longer than 24 characters are refused before any type-specific rewrite.
            if (dataName.Length > 24)
                return false;
            bool res = true;
            uint p;
            switch (fileType)
            {
                // These types ignore the given name and use a fixed one; the ref parameter returns
                // it to the caller.
                case DataFileType.ScreenWave:
                    dataName = "screensaver";
                    break;
                case DataFileType.SystemWave:
                    try
                    {
                        // The name must parse as an unsigned number from 0 to 49. Text that does
                        // not parse, or a negative number, raises an exception that is caught here
                        // and gives false.
                        p = Convert.ToUInt32(dataName);
                        res = p >= 0 && p <= 49;
                    }
                    catch
                    {
                        res = false;
                    }
                    break;
                case DataFileType.EnrollVoice:
                    try
                    {
                        p = Convert.ToUInt32(dataName);
                        res = p >= 0 && p <= 999999999;
                        // Numeric names are left-padded to 9 digits, so "42" becomes "000000042".
                        dataName = dataName.PadLeft(9, '0');
                    }
                    catch
                    {
                        res = false;
                    }
                    break;
                case DataFileType.EnrollPhoto:
                    try
                    {
                        p = Convert.ToUInt32(dataName);
                        res = p >= 0 && p <= 999999999;
                        dataName = dataName.PadLeft(9, '0');
                    }
                    catch
                    {
                        res = false;
                    }
                    break;
                case DataFileType.LogPhoto:
                    // Log photo names are used as given but must be exactly 23 characters. Types
                    // not listed in this switch pass through unchanged and valid.
                    res = dataName.Length == 23;
                    break;
                case DataFileType.Setting:
                    dataName = "part";
                    break;
                case DataFileType.EnrollData:
                    dataName = "ENROLLDB";
                    break;
                case DataFileType.ManagementLog:
                    dataName = "SLOG";
                    break;
                case DataFileType.GeneralLog:
                    dataName = "GLOG";
                    break;
            }
            return res;
        }
        /// <summary>
        /// 读取数据文件
        /// 获得数据文件 0x60000001
        /// </summary>
        /// <param name="fileType"></param>
        /// <param name="dataName"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool GetDataFile(DataFileType fileType, string dataName, ref byte[] data)
        {
            bool iRes = CheckDataFileName(fileType, ref dataName);
            if (!iRes)
                return false;
            // Non-29XX devices: the first call with length 0 asks for the size, and the second
            // repeats the request with that size. The file bytes follow that second exchange and
            // are received here.
            if (!ZD29XX)
            {
                int nSize = GetDataFileLenght(fileType, dataName, 0);
                if (nSize > 0)
                {
                    data = new byte[nSize];
                    if (GetDataFileLenght(fileType, dataName, nSize) > -1)
                    {
                        return DeviceComm.RecData(ref data, nSize) == 1;
                    }
                }
            }
            else
            {
                // 29XX devices: the same two-step negotiation through Get2910DataFileLenght. The
                // first call returns size+4, the second answers 0 for that length, then nSize
                // bytes are received with a wait of 30000.
                int nSize = Get2910DataFileLenght(fileType, dataName, 0, true);
                if (nSize > 0)
                {
                    data = new byte[nSize];
                    if (Get2910DataFileLenght(fileType, dataName, nSize, true) > -1)
                    {

                        return DeviceComm.RecData(ref data, nSize, 30000) == 1;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 下载文件到设备 传入每次数据数组的长度必须小于或等于4096 0x60000002
        /// </summary>
        /// <param name="dwfiletype"></param>
        /// <param name="pfilename"></param>
        /// <param name="pData"></param>
        /// <returns></returns>
        private bool SetDataFile(DataFileType dwfiletype, string pfilename, byte[] pData)
        {
            bool res = CheckDataFileName(dwfiletype, ref pfilename);
            // After the name check, negative types, LogPhoto and any type value above GeneralLog
            // are refused without contacting the device.
            if (!res || (int)dwfiletype < 0 || dwfiletype == DataFileType.LogPhoto || dwfiletype > DataFileType.GeneralLog)
            {
                return false;
            }
            ulong lRes = 0;
            if (!ZD29XX)
            {
                byte[] bPara = new byte[32];
                byte[] bFileType = BitConverter.GetBytes((int)dwfiletype);
                // The header size is the data length, or -1 when pData is null. With null, the
                // call ends successfully after the header acknowledge.
                byte[] bSize = BitConverter.GetBytes(pData != null ? pData.Length : -1);
                byte[] bFileName = Encoding.ASCII.GetBytes(pfilename);
                Array.Copy(bFileType, bPara, 4);
                Array.Copy(bSize, 0, bPara, 4, 4);
                Array.Copy(bFileName, 0, bPara, 8, bFileName.Length);
                if (DeviceComm.SendCommand(ZdDeviceCommand.SetDataFile))
                {
                    if (DeviceComm.ReceiveAck(ref lRes) == ZdDeviceCommBase.ResAckType.ResAck)
                    {
                        if (DeviceComm.SendData(ref bPara, bPara.Length) == 1)
                        {

                            if (DeviceComm.ReceiveAck(ref lRes) == ZdDeviceCommBase.ResAckType.ResAck)
                            {
                                if (pData == null)
                                    return true;
                                if (pData != null)
                                {
                                    if (DeviceComm.SendData(ref pData, pData.Length) == 1)
                                    {
                                        // After the data block the thread sleeps 15 seconds, then
                                        // allows a wait of 30000 for the acknowledge.
                                        Thread.Sleep(15000);
                                        return DeviceComm.ReceiveAck(ref lRes, 30000) == ZdDeviceCommBase.ResAckType.ResAck;
                                    }
                                }
                            }
                        }
                    }
                }
                return false;
            }
            else
            {
                res = false;
                // 29XX devices accept only the three database types for upload.
                if (dwfiletype == DataFileType.EnrollData || dwfiletype == DataFileType.ManagementLog || dwfiletype == DataFileType.GeneralLog)
                {
                    res = true;
                }
                if (!res)
                    return false;
                // Size negotiation in the write direction. If the device's size exceeds
                // pData.Length - 4, the result is -1 and the upload stops.
                int len = Get2910DataFileLenght(dwfiletype, pfilename, pData.Length, false);
                if (len < 0)
                    return false;
                if (dwfiletype == DataFileType.EnrollData)
                {
                    // Enroll data skips the first 4 bytes of pData and goes in one block. ZD2910
                    // gets a wait of 30000 and other 29XX models 15000.
                    byte[] buffer = new byte[pData.Length - 4];
                    Array.Copy(pData, 4, buffer, 0, pData.Length - 4);
                    if (DeviceComm.SendData(ref buffer, buffer.Length) == 1)
                    {
                        int timeout = ZD2910 ? 30000 : 15000;
                        return DeviceComm.ReceiveAck(ref lRes, timeout) == ZdDeviceCommBase.ResAckType.ResAck;
                    }
                }
                else
                {
                    // Logs skip the first 4 bytes and go in chunks of at most 4096 bytes, each of
                    // which must be acknowledged. For example, a pData of 10004 bytes is sent as
                    // 4096, 4096 and 1808.
                    int m = 0;
                    for (int k = 0; k < pData.Length - 4; k += m)
                    {
                        m = pData.Length - k - 4;
                        if (m > 4096)
                            m = 4096;
                        byte[] buffer = new byte[m];
                        Array.Copy(pData, 4 + k, buffer, 0, m);
                        if (DeviceComm.SendData(ref buffer, buffer.Length) != 1
                            || DeviceComm.ReceiveAck(ref lRes, 30000) != ZdDeviceCommBase.ResAckType.ResAck)
                        {
                            return false;
                        }
                    }
                    return true;
                }

                return false;
            }
        }
        /// <summary>
        /// 获得考勤照片信息
        /// </summary>
        /// <param name="dwStartPos"></param>
        /// <param name="dwCount"></param>
        /// <param name="pData"></param>
        /// <returns></returns>
        private bool GetPhotoList(int dwStartPos, ref int dwCount, ref byte[] pData)
        {
            // Not available on 29XX devices. The start must be non-negative and the count between
            // 0 and 1024.
            if (ZD29XX || dwStartPos < 0 || dwCount < 0 || dwCount > 1024)
            {
                return false;
            }

            // Parameter block: start position, then requested count, 4 bytes each.
            byte[] bytes = new byte[8];

            byte[] bStartPos = BitConverter.GetBytes(dwStartPos);
            byte[] bCount = BitConverter.GetBytes(dwCount);

            Array.Copy(bStartPos, bytes, 4);
            Array.Copy(bCount, 0, bytes, 4, 4);

            ulong bRec = 0;
            if (DeviceComm.SendCommand(ZdDeviceCommand.GetPhotoList))
            {
                if (DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (DeviceComm.SendData(ref bytes, bytes.Length) == 1)
                    {
                        if (DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck)
                        {
                            // The acknowledge code is the number of entries. With a positive
                            // requested count and entries present, 24 bytes per entry are received
                            // into a new pData; otherwise only dwCount is set to that number.
                            if (dwCount > 0 && bRec != 0)
                            {
                                pData = new byte[bRec * 24];
                                return DeviceComm.RecData(ref pData, pData.Length) == 1;
                            }
                            else
                            {
                                dwCount = (int)bRec;
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        #endregion DataFile

        #region Records
        /// <summary>
        /// 获取管理或考情记录数量
        /// </summary>
        /// <param name="dwLogType">请求记录类型</param>
        /// <param name="newCount">新记录数量</param>
        /// <param name="totalCount">新记录总量</param>
        /// <returns></returns>
        private bool GetRecordCount(RecordType dwLogType, ref ulong newCount, ref ulong totalCount)
        {
            byte[] bytes = new byte[8];
            ulong bRec = 0;
            byte[] type = BitConverter.GetBytes((int)dwLogType);
            // There is no second acknowledge here: the 8-byte answer follows the type parameter
            // directly.
            if (DeviceComm.SendCommand(ZdDeviceCommand.GetLogCount))
            {
                if (DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (DeviceComm.SendData(ref type, type.Length) == 1)
                    {
                        if (DeviceComm.RecData(ref bytes, bytes.Length) == 1)
                        {
                            // The first int becomes totalCount, and newCount is totalCount minus
                            // the second int, so 120 and 20 give 120 and 100. The ulong
                            // subtraction wraps if the second int is larger.
                            totalCount = (ulong)BitConverter.ToInt32(bytes, 0);
                            newCount = totalCount - (ulong)BitConverter.ToInt32(bytes, 4);
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 获取管理记录
        /// </summary>
        /// <param name="getNewRecord">是否仅新记录</param>
        /// <param name="records">管理记录</param>
        /// <returns></returns>
        protected virtual bool GetSuperLog(bool getNewRecord, ref List<Record> records)
        {
            byte[] param = null;
            bool res = MadeRecordData(RecordType.ManagementLog, getNewRecord, ref param);
            // Stops on a failed count, or returns true with no records when there is nothing to
            // request.
            if (!res || param == null) return res;
            ulong bRec = 0;
            //请求管理记录
            ulong lReturnCode = 0;
            res = false;
            if (DeviceComm.SendCommand(ZdDeviceCommand.GetManagementLog))
            {
                if (DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (DeviceComm.SendData(ref param, param.Length) == 1)
                    {
                        // The acknowledge's return code is the number of records that follow.
                        res = DeviceComm.ReceiveAck(ref lReturnCode) == ZdDeviceCommBase.ResAckType.ResAck;
                    }
                }
            }
            if (res && lReturnCode != 0) //请求成功后并有数据时,接收数据
            {
                res = false;
                // 12 bytes per record on 29XX devices and 24 otherwise, so 5 records from a
                // non-29XX device mean 120 bytes.
                int size = (ZD29XX ? M2910logLenght : MlogLenght);
                int Total = size * (int)lReturnCode;
                byte[] bytes = new byte[Total];
                if (DeviceComm.RecData(ref bytes, Total) == 1)
                {
                    // The host confirms receipt with SendAck(0) before parsing. If that
                    // confirmation fails, the result is false and no records are added.
                    if (DeviceComm.SendAck(0))
                    {
                        res = true;
                        //记录数据以十二个字节一组. 每组是一条记录. 言下之意，记录的偏移地址 
                        //必须是12的倍数 记录的尺寸必须是12的倍数
                        for (int i = 0; i < Total; i++)
                        {
                            // Only offsets that are multiples of size start a record, so each
                            // record is parsed exactly once.
                            if (i % size == 0)
                            {
                                byte[] slogGuide = new byte[size];
                                System.Array.Copy(bytes, i, slogGuide, 0, size);
                                Record record = new Record();
                                // Each record is stamped with the connected device's DN.
                                record.DN = DeviceComm.Device.DN;
                                DateTime p;
                                p = default(DateTime);
                                // ZD2910 and ZD2912 use separate layouts. Both shift action codes
                                // above 13 up by 7, so 14 becomes 21, while non-29XX actions pass
                                // through unchanged.
                                if (ZD2910)
                                {
                                    SLOG_INFO_EXT_2910 s = Utils.BytesToStruct<SLOG_INFO_EXT_2910>(slogGuide, 0, size);
                                    // The seconds count is repacked into 4 bytes and converted by
                                    // SecondByteToDateTime into p, which starts as
                                    // default(DateTime).
                                    SecondByteToDateTime(BitConverter.GetBytes((int)s.dwSeconds), ref p);
                                    record.MDIN = s.nManagerID;
                                    record.DIN = s.nUserID;
                                    record.Action = s.byAction;
                                    if (s.byAction > 13) record.Action = s.byAction + 7;
                                }
                                else if (ZD2912)
                                {
                                    SLOG_INFO_EXT_SB2910_v2 s = Utils.BytesToStruct<SLOG_INFO_EXT_SB2910_v2>(slogGuide, 0, size);
                                    SecondByteToDateTime(BitConverter.GetBytes((int)s.dwSeconds), ref p);
                                    record.MDIN = s.nManagerID;
                                    record.DIN = s.nUserID;
                                    record.Action = s.byAction;
                                    if (s.byAction > 13) record.Action = s.byAction + 7;
                                }
                                else
                                {
                                    MLOG_INFO_EXT s = Utils.BytesToStruct<MLOG_INFO_EXT>(slogGuide, 0, size);
                                    SecondByteToDateTime(BitConverter.GetBytes((int)s.dwSeconds), ref p);
                                    record.MDIN = s.nManagerID;
                                    record.DIN = s.nUserID;
                                    record.Action = s.byAction;
                                }
                                record.Clock = p;
                                records.Add(record);
                            }
                        }
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// 制作记录请求数据
        /// </summary>
        /// <param name="type">记录类型</param>
        /// <param name="newRecord">是否仅新记录</param>
        /// <param name="param">所请求的记录数据</param>
        protected bool MadeRecordData(RecordType type, bool newRecord, ref byte[] param)
        {
            param = null;
            ulong totalCount = 0, oldCount = 0, startPos = 1, tempCount = 0;//总数量,旧记录数量,起始位置,临时记录数量
            // GetRecordCount's new-count result lands in oldCount here. With reported ints A and
            // B, oldCount is A - B and totalCount is A.
            bool res = this.GetRecordCount(type, ref oldCount, ref totalCount);
            // With newRecord set, newCount = A - (A - B) = B and tempCount = A - B. Without it,
            // newCount is 0 and tempCount is A. For example, A 100 and B 30 with newRecord give 30
            // and 70.
            ulong newCount = (newRecord ? totalCount - oldCount : 0);
            tempCount = totalCount - newCount;
            // A wrapped subtraction makes tempCount exceed totalCount, and 0 means there is
            // nothing to request. Both cases return with param null, which the callers treat as no
            // records.
            if (tempCount > totalCount || tempCount < 1) return res;
            // Request block: newCount, tempCount and start position 1, 4 bytes each in that order.
            param = new byte[12];
            byte[] byCount = BitConverter.GetBytes((int)newCount);
            byte[] byTotal = BitConverter.GetBytes((int)tempCount);
            byte[] byStart = BitConverter.GetBytes((int)startPos);
            Array.Copy(byCount, param, 4);
            Array.Copy(byTotal, 0, param, 4, 4);
            Array.Copy(byStart, 0, param, 8, 4);
            return res;
        }
        /// <summary>
        /// 获取考勤记录
        /// </summary>
        /// <param name="getNewRecord">是否仅新记录</param>
        /// <param name="records">考勤记录</param>
        /// <returns></returns>
        protected virtual bool GetAttRecord(bool getNewRecord, ref List<Record> records)
        {
            byte[] param = null;
            bool res = MadeRecordData(RecordType.AttRecordLog, getNewRecord, ref param);
            // Stops on a failed count, or returns true with no records when there is nothing to
            // request.
            if (!res || param == null) return res;
            ulong bRec = 0;
            //请求考勤记录
            ulong lReturnCode = 0;
            res = false;
            if (DeviceComm.SendCommand(ZdDeviceCommand.GetRecordLog))
            {
                if (DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (DeviceComm.SendData(ref param, param.Length) == 1)
                    {
                        res = DeviceComm.ReceiveAck(ref lReturnCode) == ZdDeviceCommBase.ResAckType.ResAck;
                    }
                }
            }
            if (res && lReturnCode != 0) //请求成功后并有数据时,接收数据
            {
                res = false;
                // 8 bytes per record on 29XX devices and 16 otherwise, so 10 non-29XX records mean
                // 160 bytes.
                int size = ZD29XX ? G2910logLenght : GlogLenght;
                int Total = size * (int)lReturnCode;
                byte[] bytes = new byte[Total];
                if (DeviceComm.RecData(ref bytes, Total) == 1)
                {
                    if (DeviceComm.SendAck(0))
                    {
                        res = true;
                        //记录数据以16个字节一组. 每组是一条记录. 言下之意，记录的偏移地址 
                        //必须是16的倍数 记录的尺寸必须是16的倍数
                        for (int i = 0; i < Total; i++)
                        {
                            if (i % size == 0)
                            {
                                byte[] aLogGuide = new byte[size];
                                System.Array.Copy(bytes, i, aLogGuide, 0, size);
                                Record record = new Record();
                                record.DN = DeviceComm.Device.DN;
                                DateTime time;
                                time = default(DateTime);
                                // 29XX records put byAction into Verify and set no Action.
                                // Non-29XX records put byAction into Action and res[0] into
                                // Verify.
                                if (ZD29XX)
                                {
                                    GLOG_INFO_EXT_2910 gLog = Utils.BytesToStruct<GLOG_INFO_EXT_2910>(aLogGuide, 0, size);
                                    SecondByteToDateTime(BitConverter.GetBytes((int)gLog.dwSeconds), ref time);
                                    record.DIN = gLog.nID;
                                    record.Verify = gLog.byAction;
                                }
                                else
                                {
                                    GLOG_INFO_EXT aLog = Utils.BytesToStruct<GLOG_INFO_EXT>(aLogGuide, 0, size);
                                    SecondByteToDateTime(BitConverter.GetBytes(aLog.dwSeconds), ref time);
                                    record.Action = aLog.byAction;
                                    record.Verify = aLog.res[0];
                                    record.DIN = aLog.nID;
                                }
                                record.Clock = time;
                                records.Add(record);
                            }
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// 清空所有考勤和管理记录或者清空所有指纹登记信息 命令0086
        /// </summary>
        /// <param name="dwDataKind">数据类型，0x00000001：指纹登记信息；0x00000002管理记录信息；0x00000004考勤记录信息</param>
        /// <returns></returns>
        private bool EmptyData(long dwDataKind)
        {
            // Only the low three flag bits are kept: 2 clears management records and 7 clears all
            // three kinds. The resulting int goes out after the command acknowledge.
            ulong bRec = 0;
            //清空记录命令
            byte[] byType = BitConverter.GetBytes((int)dwDataKind & DATA_MASK_ALL);
            if (DeviceComm.SendCommand(ZdDeviceCommand.EmptyData))
            {
                if (DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (DeviceComm.SendData(ref byType, byType.Length) == 1)
                    {
                        return DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck;
                    }
                }
            }
            return false;
        }
        #endregion Recores
        /// <summary>
        /// 获取注册的用户(指纹) 命令0088
        /// </summary>
        /// <param name="users">注册列表列表</param>
        /// <returns></returns>
        protected virtual bool GetAllUserID(ref List<User> users)
        {
            bool bRes = false;
            ulong bRec = 0;
            ulong lReturnCode = 0;
            // Two acknowledges follow the command, and the second one's return code is the number
            // of users.
            if (DeviceComm.SendCommand(ZdDeviceCommand.GetAllID))
            {
                if (DeviceComm.ReceiveAck(ref lReturnCode) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    bRes = DeviceComm.ReceiveAck(ref bRec) == ZdDeviceCommBase.ResAckType.ResAck;
                }
            }
            if (bRes && bRec != 0) //请求成功后并有数据时,接收数据
            {
                // Counts above MAX_ENROLL_COUNT are cut to 10000, and only that many 8-byte
                // entries are received.
                if (bRec > MAX_ENROLL_COUNT)
                    bRec = MAX_ENROLL_COUNT;
                int dwLength = (int)bRec * UserInfoLenght;
                byte[] bytes = new byte[dwLength];
                bRes = false;
                if (DeviceComm.RecData(ref bytes, dwLength) == 1)
                {
                    bRes = true;
                    //指纹ID数据以8个字节一组. 每组是一条记录. 
                    for (int i = 0; i < dwLength; i++)
                    {
                        if (i % UserInfoLenght == 0)
                        {
                            byte[] pLoginfo = new byte[UserInfoLenght];
                            Array.Copy(bytes, i, pLoginfo, 0, UserInfoLenght);
                            USER_INFO_EXT userInfo = Utils.BytesToStruct<USER_INFO_EXT>(pLoginfo, 0, UserInfoLenght);
                            // Bits 0–23 of data mark enrolls. Non-29XX devices use only even bits,
                            // with enroll type j/2 (bit 4 gives type 2). 29XX devices use every
                            // bit, with type j.
                            for (int j = 0; j < 24; j++)
                            {
                                if (j % 2 == 0 || ZD29XX)
                                {
                                    if (((userInfo.data >> j) & 1) != 0)
                                    {
                                        User existsUser = null;
                                        // Entries with the same DIN are merged into one User by a
                                        // linear search, so each later bit just adds another
                                        // Enroll.
                                        foreach (User user in users)
                                        {
                                            if (user.DIN == userInfo.dwID)
                                            {
                                                existsUser = user;
                                                break;
                                            }
                                        }
                                        if (existsUser == null)
                                        {
                                            User newUser = new User();
                                            newUser.DIN = userInfo.dwID;
                                            // Privilege is bits 28–30, shifted back on non-29XX
                                            // devices. For example, data 0x60000005 gives stored
                                            // 6, so privilege 1, and bits 0 and 2 give enroll
                                            // types 0 and 1.
                                            newUser.Privilege = (int)userInfo.data >> 28 & 7;
                                            if (!ZD29XX)
                                                newUser.Privilege = newUser.Privilege == 1 ? 0 : newUser.Privilege - 5;
                                            newUser.DIN = userInfo.dwID;
                                            // Bit 31 is the enable flag with opposite meanings: 0
                                            // means enabled on non-29XX devices and 1 means
                                            // enabled on 29XX devices. 0x60000005 is therefore
                                            // enabled on a non-29XX device.
                                            newUser.Enable = ((userInfo.data >> 31) & 1) == 0;
                                            if (ZD29XX)
                                                newUser.Enable = (((userInfo.data >> 31) & 1) != 0);
                                            // Bits 24 and 25 are read as single-bit time zone and
                                            // group values.
                                            newUser.AccessTimeZone = (int)userInfo.data >> 24 & 1;
                                            newUser.UserGroup = (int)userInfo.data >> 25 & 1;
                                            users.Add(newUser);
                                            existsUser = newUser;
                                        }
                                        Enroll enroll = new Enroll();//EnrollType
                                        enroll.EnrollType = (EnrollType)(j / 2);
                                        if (ZD29XX)
                                            enroll.EnrollType = (EnrollType)j;
                                        existsUser.Enrolls.Add(enroll);
                                    }
                                }
                            }
                        }

                    }
                }
                return bRes;
            }
            return bRes;
        }
        /// <summary>
        /// 固件升级,升级将明文进行，不带数字签名
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="nSize">大小</param>
        /// <returns></returns>
        protected virtual bool FirmwareUpgrade(byte[] data, int nSize)
        {
            ulong lRes = 0;
            ulong nGot = 0;
            long type = 0;
            // The first 4 bytes choose the transfer: MAGIC_DOWNLOADER gives one block (type 1, up
            // to ROM_IMAGE_SIZE) and MAGIC_DOWNLOADER1 gives chunks (type 2). Anything else is
            // refused.
            if (BitConverter.ToUInt32(data, 0) == MAGIC_DOWNLOADER)
                type = 1;
            else if (BitConverter.ToUInt32(data, 0) == MAGIC_DOWNLOADER1)
                type = 2;
            if (type == 0 || (type == 1 && nSize > ROM_IMAGE_SIZE))
            {
                return false;
            }
            if (type == 2)
            {
                // Chunked mode strips the 4 marker bytes and allows at most ROM_IMAGE_SIZE1 bytes
                // after them.
                nSize -= 4;
                if (nSize > ROM_IMAGE_SIZE1)
                    return false;
                byte[] arr = new byte[nSize];
                Array.Copy(data, 4, arr, 0, nSize);
                data = arr;
            }
            // A zero size is replaced by ROM_IMAGE_SIZE in the length header.
            if (nSize == 0)
                nSize = ROM_IMAGE_SIZE;
            ulong nStat = 0;
            bool bRes = false;
            if (DeviceComm.SendCommand(ZdDeviceCommand.FirmwareUpgrade))
            {

                if (DeviceComm.ReceiveAck(ref lRes) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    byte[] byLen = BitConverter.GetBytes((uint)nSize);
                    if (DeviceComm.SendData(ref byLen, byLen.Length) == 1)
                    {
                        // This acknowledge's return code, nStat, becomes the chunk size for
                        // chunked mode.
                        bRes = DeviceComm.ReceiveAck(ref nStat) == ZdDeviceCommBase.ResAckType.ResAck;
                    }
                }
            }
            if (!bRes)
                return bRes;
            if (type == 1)
            {
                // Single-block mode sends the whole data and waits with an argument of 50000 for
                // the acknowledge.
                if (DeviceComm.SendData(ref data, data.Length) == 1)
                    bRes = DeviceComm.ReceiveAck(ref lRes, 50000) == ZdDeviceCommBase.ResAckType.ResAck;
            }
            else if (type == 2)
            {
                // Sends chunks of nStat bytes, the last trimmed to the remainder, and each must be
                // acknowledged. For example, 10000 bytes with nStat 4096 go as 4096, 4096 and
                // 1808. A 15-second pause follows the last chunk.
                while (nGot < (ulong)nSize)
                {
                    if ((nGot + nStat) > ((ulong)nSize))
                        nStat = ((ulong)(nSize)) - nGot;
                    byte[] buffer = new byte[nStat];
                    Array.Copy(data, (int)nGot, buffer, 0, (int)nStat);
                    if (DeviceComm.SendData(ref buffer, buffer.Length) != 1) return false;
                    if (DeviceComm.ReceiveAck(ref lRes) != ZdDeviceCommBase.ResAckType.ResAck) return false;
                    nGot += nStat;
                }
                Thread.Sleep(15000);
            }
            return bRes;
        }

        /// <summary>
        /// 初始化设备设置
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        protected virtual bool InitSettings(ref byte[] settings, bool setInit, byte[] splashData)
        {
            bool bRes = false;
            ulong lReturnCode;
            byte[] byDat = null;
            // The init command code is cast into ZdDeviceCommand: INIT_SET when setInit is true,
            // INIT_GET otherwise.
            if (DeviceComm.SendCommand((ZdDeviceCommand)(setInit ? Sb300InitialCommand.CMD_DOWN_INIT_SET : Sb300InitialCommand.CMD_DOWN_INIT_GET)))
            {
                lReturnCode = 0;
                if (DeviceComm.ReceiveAck(ref lReturnCode) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (setInit)
                    {
                        // Setting sends a 4-byte zero block, then the settings, then waits for one
                        // acknowledge.
                        byDat = new byte[4];
                        if (DeviceComm.SendData(ref byDat, 4) == 1 && DeviceComm.SendData(ref settings, settings.Length) == 1)
                        {
                            bRes = DeviceComm.ReceiveAck(ref lReturnCode) == ZdDeviceCommBase.ResAckType.ResAck;
                        }
                    }
                    else
                    {
                        // Getting receives exactly settings.Length bytes into the caller's buffer.
                        bRes = DeviceComm.RecData(ref settings, settings.Length) == 1;
                    }
                }
            }
            // The splash image goes only after a successful settings step: command, acknowledge,
            // 4-byte length, acknowledge, image, acknowledge.
            if (bRes && splashData != null)
            {
                bool bSpanres = false;
                if (DeviceComm.SendCommand((ZdDeviceCommand)Sb300InitialCommand.CMD_DOWN_BOOTSPLASH))
                {
                    lReturnCode = 0;
                    if (DeviceComm.ReceiveAck(ref lReturnCode) == ZdDeviceCommBase.ResAckType.ResAck)
                    {
                        byDat = BitConverter.GetBytes(splashData.Length);
                        if (DeviceComm.SendData(ref byDat, 4) == 1)
                        {

                            if (DeviceComm.ReceiveAck(ref lReturnCode) == ZdDeviceCommBase.ResAckType.ResAck)
                            {
                                if (DeviceComm.SendData(ref splashData, splashData.Length) == 1)
                                {
                                    bSpanres = DeviceComm.ReceiveAck(ref lReturnCode) == ZdDeviceCommBase.ResAckType.ResAck;
                                }
                            }
                        }
                    }
                }
                // A failed splash transfer returns false and sets settings to null, even though
                // the settings step itself succeeded.
                if (!bSpanres) settings = null;
                bRes = bSpanres;
            }
            return bRes;
        }

        #endregion GetProperty
    }
}
