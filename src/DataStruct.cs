/*
 * Declares plain structs laid out for interop marshaling, plus the enums for command codes, result
 * codes, user properties and link settings used around them. None of the structs has a
 * StructLayout attribute, so C# lays them out sequentially and field order is buffer order. Each
 * MarshalAs ByValArray fixes an inline array length. Nested structs, such as PASSTIME inside
 * PASSCTRLTIME and ThemesInfo inside ProductInfo, are embedded inline, so resizing an inner struct
 * resizes the outer one.
 */
using System;

namespace Velnoro.Devices
{
    public struct FPINFO
    {
        /// <summary>
        /// The three one-byte fields and the 1397-byte Reserved array follow this field, so the
        /// struct marshals to 4 + 3 + 1397 = 1404 bytes. That is already a multiple of this
        /// UInt32's 4-byte alignment, so no tail padding is added.
        /// </summary>
        public UInt32 ID;
        public byte Valid;
        public byte Manager;
        public byte FingerNum;

        /// <summary>
        /// Reserved has no named content; its fixed length is what gives FPINFO its size. As a
        /// struct field, the array is null until it is assigned or the marshaller fills it.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 1397)]
        public byte[] Reserved;
    }

    struct GROUPMATCHINFO
    {
        /// <summary>
        /// Ten Int16 entries take 20 bytes inline.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 10)]
        public Int16[] GroupMatch;
    }

    struct GROUPPASSINFO
    {
        /// <summary>
        /// Three bytes sit inline with no padding, since every element is a byte.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] GroupPassID;
    }

    /// <summary>
    /// 数字类型定义
    /// </summary>
    public enum NumberType
    {
        /// <summary>
        /// 无符号16位整型
        /// </summary>
        UInt16Bit=0,
        /// <summary>
        /// 有符号16位整型
        /// </summary>
        Int16Bit=1,
        /// <summary>
        /// 无符号32位整型
        /// </summary>
        UInt32Bit=2,
        /// <summary>
        /// 有符号32位整型
        /// </summary>
        Int32Bit=3,
        /// <summary>
        /// 无符号64位整型
        /// </summary>
        UInt64Bit=4,
        /// <summary>
        /// 有符号64位整型
        /// </summary>
        Int64Bit=5
    }

    struct PASSCTRLTIME
    {
        /// <summary>
        /// Seven 4-byte PASSTIME elements are marshaled inline, 28 bytes in all, and array index
        /// order is buffer order.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 7)]
        public PASSTIME[] PassCtrlTime;
    }

    struct PASSTIME
    {
        /// <summary>
        /// Each entry is four bytes in start-then-end order. Nothing here checks that hours are
        /// below 24 or that the end comes after the start.
        /// </summary>
        public byte StartHour;
        public byte StartMinute;
        public byte EndHour;
        public byte EndMinute;
    }

    public struct ProductInfo
    {
        /// <summary>
        /// Every multi-byte field in this struct falls on its natural boundary: Mark at 0, SerialNo
        /// at 12, Language at 60, MaxUserCount at 72, MaxGLogCount at 84 and themes at 120. The
        /// struct ends after res2 at byte 167, for 168 bytes with no padding. Adding or removing
        /// one byte field shifts all later offsets and can bring in padding.
        /// </summary>
        public UInt32 Mark;
        public UInt32 CheckSum;
        public byte DeviceType;
        public byte MadeYear;
        public byte MadeMonth;
        public byte MadeDay;
        public UInt32 SerialNo;

        /// <summary>
        /// No CharSet is given, so these chars marshal as one-byte ANSI characters under the
        /// default. The field is therefore 28 bytes, spanning offsets 16 to 43.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 28)]
        public char[] CompanyName;

        public byte P2p;
        public byte HardwareVersion;
        public byte ExtFeatures0;
        public byte ExtFeatures;

        public byte UseUSB;
        public byte UseEthernet;
        public byte UseRS485;
        public byte AccessControl;

        public byte WiegandOut;
        public byte WiegandIn;
        public byte RFID;
        public byte EncodeLogDownload;

        public byte AdvanceTR;
        public byte WIFI;
        public byte WebServer;
        public byte Camera; //Upper5400

        /// <summary>
        /// The sixteen one-byte fields from P2p to Camera fill offsets 44 to 59 exactly, so this
        /// UInt32 starts at 60 without padding.
        /// </summary>
        public UInt32 Language; //Upper5550
        public byte LunarDate;
        public byte AdvanceAC;
        public byte FpReader;
        public byte Message;

        public byte CmosFrequency; //IrisOnly: Upper 2.1.7.1
        public byte UserTheme;
        public byte UserSound;
        public byte MaxUserIDLength;
        /// <summary>
        /// This field sits at offset 72, after the eight one-byte fields from LunarDate to
        /// MaxUserIDLength at 64 to 71.
        /// </summary>
        public UInt32 MaxUserCount;
        public byte RealTimeUpload;
        public byte KeyType;
        public byte LcdType;
        public byte Locks;

        public byte CMOS;
        public byte IcFpReader;
        public byte CoupleUsb;
        public byte HidePartMenu;

        /// <summary>
        /// This field sits at offset 84, after the eight one-byte fields at 76 to 83.
        /// </summary>
        public UInt32 MaxGLogCount;

        /// <summary>
        /// SZSerialNo and Model are 16 one-byte chars each, at offsets 88 and 104.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 16)]
        public char[] SZSerialNo;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 16)]
        public char[] Model; // 机型名

        /// <summary>
        /// ThemesInfo is a struct, so its 40 bytes are embedded inline at offset 120 rather than
        /// referenced. Any change to ThemesInfo changes ProductInfo's size.
        /// </summary>
        public ThemesInfo themes;

        /// <summary>
        /// These six bytes at 160 to 165, then NotifySpan and res2, bring the total to 168, a
        /// multiple of the 4-byte alignment.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] IcFpAddr;

        public byte NotifySpan;
        public byte res2;
    }

    /// <summary>
    /// 接收数据所产生的事件
    /// </summary>
    /// <param name="sender">事件触发者</param>
    /// <param name="e">相关参数</param>
    public delegate void ReceiveHandler(object sender, ReceiveEventArg e);

    enum RecordType
    {
        ManagementLog = 0,
        /// <summary>
        /// The members after ManagementLog take implicit values, so AttRecordLog is 1 and
        /// AttExRecordLog is 2. Reordering them changes what they send.
        /// </summary>
        AttRecordLog,
        AttExRecordLog
    }

    /// <summary>
    /// 操作返回结果
    /// </summary>
    public enum ReturnValue : int
    {
        /// <summary>
        /// 成功
        /// </summary>
        SUCCESS = 0,
        /// <summary>
        /// Every failure code is negative and only SUCCESS is zero, so a sign test separates
        /// success from failure. There are no members for -5 or -10, so casting either from an int
        /// yields an unnamed value that Enum.IsDefined rejects.
        /// </summary>
        IMAGE_ERR = -1,
        FPDATA_ERR = -2,
        ID_ERR = -3,
        OVER_ERR = -4,
        /// <summary>
        /// 数据大小错误
        /// </summary>
        BUFFER_ERR = -6,
        SENSOR_ERR = -7,
        NTH_ERR = -8,
        MERGE_ERR = -9,
        NOT_FINGER = -11,

        /// <summary>
        /// 设备错误
        /// </summary>
        DEV_ERR = -100,
        SBSFE_ERR_CANNOT_OPEN_DB = -101,
        SBSFE_ERR_DOUBLED = -102,
        SBSFE_ERR_IDENTIFY = -103,
        SBSFE_ERR_VERIFY = -104
    }

    public struct ThemesInfo
    {
        /// <summary>
        /// The two leading bytes keep the eighteen UInt16 colour fields on even offsets 2 to 37.
        /// The two trailing bytes bring the total to 40. Because UInt16 aligns to 2, inserting a
        /// single byte anywhere would add padding.
        /// </summary>
        public byte Background;
        public byte TimeFont;
        public UInt16 MainTitleColor;
        public UInt16 HourMinuteColor;
        public UInt16 SecondColor;
        public UInt16 DateColor;
        public UInt16 WeekColor;
        public UInt16 LunarColor;
        public UInt16 MenuTitleColor;
        public UInt16 TitleBottomLineColor;
        public UInt16 MenuItemColor;
        public UInt16 MenuCheckedItemColor;
        public UInt16 VerifyIDColor;
        public UInt16 VerifyNameColor;
        public UInt16 VerifyMessageColor;
        public UInt16 StandbyBackgroundColor;
        public UInt16 StandbyFontColor;
        public UInt16 MainPanelColor;
        public UInt16 MenuBgColor;
        public UInt16 VerifyBgColor;
        public byte VerifyBgImage;
        public byte nRes1;
    }

    struct USERPASSINFO
    {
        /// <summary>
        /// This has the same three-byte inline shape as GROUPPASSINFO.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] UserPassID;
    }

    /// <summary>
    /// 关于终端用户注册/注销类型
    /// </summary>
    public enum UserEnrollCommand
    {
        /// <summary>
        /// 读指纹
        /// </summary>
        ReadFingerprint = 0,
        /// <summary>
        /// 写指纹
        /// </summary>
        WriteFingerprint = 1,
        /// <summary>
        /// 清除指纹
        /// </summary>
        ClearFingerprint = 2,
        
        /// <summary>
        /// 读取密码
        /// </summary>
        ReadPassword = 3,
        /// <summary>
        /// 写入密码
        /// </summary>
        WritePassword = 4,
        /// <summary>
        /// 清除密码
        /// </summary>
        ClearPassword = 5,

        /// <summary>
        /// 读取IC卡号
        /// </summary>
        ReadCard = 6,
        /// <summary>
        /// 写IC卡
        /// </summary>
        WriteCard = 7,
        /// <summary>
        /// 清除IC卡
        /// </summary>
        ClearCard = 8,

        /// <summary>
        /// 读取人脸数据
        /// </summary>
        ReadFace = 9,
        /// <summary>
        /// 写入人脸数据
        /// </summary>
        WriteFace = 10,
        /// <summary>
        /// 清除人脸数据
        /// </summary>
        ClearFace = 11,

        /// <summary>
        /// 读取照片
        /// </summary>
        ReadPhoto = 12,
        /// <summary>
        /// 写入照片
        /// </summary>
        WritePhoto = 13,
        /// <summary>
        /// 清除照片
        /// </summary>
        ClearPhoto = 14,
    }

    /// <summary>
    /// 终端用户属性
    /// </summary>
    public enum UserProperty
    {
        /// <summary>
        /// 终端用户基本资料属性
        /// </summary>
        UserName = 0,
        
        /// <summary>
        /// 终端用户注册/销除属性
        /// </summary>
        Enroll = 1,

        /// <summary>
        /// 终端用户扩展信息属性
        /// </summary>
        UserExtInfo = 2,

        /// <summary>
        /// 门禁设置属性
        /// </summary>
        AccessControlSettings = 3,

        /// <summary>
        /// 短消息属性
        /// </summary>
        Messages = 4,

        /// <summary>
        /// 终端用户权限
        /// </summary>
        Privilege = 5,

        /// <summary>
        /// 考勤控制
        /// </summary>
        Attendance = 6,

        /// <summary>
        /// 注册/删除终端用户数据是通过此接口操作
        /// </summary>
        UserEnroll = 7,

        /// <summary>
        /// 在线注册终端用户数据是通过此接口操作
        /// </summary>
        OnlineEnroll = 8,

        /// <summary>
        /// IImageFpEnroll接口：读取原始指纹图像
        /// </summary>
        ImageFpEnroll = 9,

        /// <summary>
        /// IC卡相关
        /// </summary>
        IcCard = 10,
    }

    enum ZdDeviceCommand
    {
        /// <summary>
        /// A member without an explicit value is its predecessor plus one: CMD_SET_ENROLL_DATA is
        /// 0x102 and CMD_BELLTIME_SET reaches 0x121. Inserting a member inside such a run renumbers
        /// every member after it.
        /// </summary>
        InternalCheckDeviceLive = 81, //x51 check device's alive
        InternalCheckDevicePassword = 82, //x52 check device's password

        CMD_GET_ENROLL_DATA = 0x101,
        CMD_SET_ENROLL_DATA,

        CMD_DELETE_ENROLL_DATA,

        CMD_SLOG_GET_COUNT,
        CMD_SLOG_GET,

        CMD_GLOG_GET_COUNT,
        CMD_GLOG_GET,

        CMD_DEVICE_STATUS_GET,
        CMD_DEVICE_INFO_GET,
        CMD_DEVICE_INFO_SET,
        CMD_DISABLE_DEVICE,
        CMD_ENABLE_DEVICE,

        CMD_ENABLE_USER,
        CMD_DEVICE_TIME_GET,
        CMD_DEVICE_TIME_SET,
        CMD_POWER_OFF,
        CMD_MODIFY_PRIVILIGE,
        CMD_READ_ALL_USERID,
        CMD_SERIAL_NUM_GET,
        CMD_CLEAR_KEEPER_DATA,
        CMD_BACKUP_NUM_GET,
        CMD_PRODUCT_CODE_GET,
        CMD_ENROLL_DATA_EMPTY,
        CMD_GLOG_EMPTY,
        CMD_SLOG_EMPTY,
        CMD_USER_NAME_GET,
        CMD_USER_NAME_SET,
        CMD_COMPANY_NAME_GET,
        CMD_COMPANY_NAME_SET,
        CMD_DOOR_STATUS_GET,
        CMD_DOOR_STATUS_SET,
        CMD_BELLTIME_GET,
        CMD_BELLTIME_SET,
        /// <summary>
        /// This value jumps to 0x123, so 0x122 has no name.
        /// </summary>
        CMD_GBK_SET = 0x0123,
        /// <summary>
        /// These aliases carry the same value as the member they name. Enum.ToString on that value
        /// may return either name, and a switch cannot have case labels for both.
        /// </summary>
        CMD_SLOG_COUNT_GET = CMD_SLOG_GET_COUNT,
        CMD_GLOG_COUNT_GET = CMD_GLOG_GET_COUNT,
        
        /// <summary>
        /// This run climbs from 0x501 to CMD_SB_IDENTIFY_ONE_IMAGE at 0x50D. CMD_INIT_GET and
        /// CMD_INIT_SET below alias 0x502 and 0x503.
        /// </summary>
        CMD_SB_FIRMWARE_WRITE = 0x501,
        CMD_SB_INIT_GET,
        CMD_SB_INIT_SET,
        CMD_SB_BIG_ENROLL,
        CMD_SB_BIG_SLOG,
        CMD_SB_BIG_GLOG,
        CMD_SB_ENROLL_ONE_FILE,
        CMD_SB_GET_IMAGE_TRIGGER,
        CMD_SB_GET_IMAGE_ORG,
        CMD_SB_GET_IMAGE,
        CMD_SB_SET_IMAGE,
        CMD_SB_ENROLL_ONE_IMAGE,
        CMD_SB_IDENTIFY_ONE_IMAGE,
        CMD_INIT_GET = CMD_SB_INIT_GET,
        CMD_INIT_SET = CMD_SB_INIT_SET,

        CMD_PASS_TIME_SET = 0x601,
        CMD_PASS_TIME_GET = 0x602,
        CMD_GROUP_SET = 0x603,
        CMD_GROUP_GET = 0x604,
        CMD_TIME_ZONE_SET = 0x605,
        CMD_TIME_ZONE_GET = 0x606,
        CMD_USER_CTRL_SET = 0x607,
        CMD_USER_CTRL_GET = 0x608,
        CMD_DOOR_KEY_SET = 0x609,
        CMD_DOOR_KEY_GET = 0x60A,
        CMD_LOG_WATCH = 0x60B,
        CMD_LOGTIME_SET = 0x60C,
        CMD_LOGTIME_GET = 0x60D,
        CMD_LOCKGROUP_SET = 0x60E,
        CMD_LOCKGROUP_GET = 0x60F,
        /// <summary>
        /// These aliases reuse 0x601 to 0x608. The V2 variants that follow take new values from
        /// 0x610 to 0x619.
        /// </summary>
        CMD_PASSTIME_SET = CMD_PASS_TIME_SET,
        CMD_PASSTIME_GET = CMD_PASS_TIME_GET,
        CMD_LOCKGRP_SET = CMD_GROUP_SET,
        CMD_LOCKGRP_GET = CMD_GROUP_GET,
        CMD_USER_DEFINE_SET = CMD_TIME_ZONE_SET,
        CMD_USER_DEFINE_GET = CMD_TIME_ZONE_GET,
        CMD_ACCESS_SET = CMD_USER_CTRL_SET,
        CMD_ACCESS_GET = CMD_USER_CTRL_GET,
        CMD_PASSTIME_V2_SET = 0x610,
        CMD_PASSTIME_V2_GET = 0x611,
        CMD_LOCKGRP_V2_SET = 0x612,
        CMD_LOCKGRP_V2_GET = 0x613,
        CMD_USER_DEFINE_V2_SET = 0x614,
        CMD_USER_DEFINE_V2_GET = 0x615,
        CMD_ACCESS_V2_SET = 0x616,
        CMD_ACCESS_V2_GET = 0x617,
        CMD_DOOR_KEY_V2_SET = 0x618,
        CMD_DOOR_KEY_V2_GET = 0x619,

        /// <summary>
        /// This is a separate block of explicit codes from 0x801 to 0x811.
        /// </summary>
        GetAllID = 0x801,
        GetOneID = 0x802,
        GetUserInfo = 0x803,
        SetUserInfo = 0x804,
        GetLogCount = 0x805,
        GetManagementLog = 0x806,
        GetRecordLog = 0x807,
        GetDeviceStatus = 0x808,
        GetDeviceInfo = 0x809,
        SetDeviceInfo = 0x80A,
        GetDataFile = 0x80B,
        SetDataFile = 0x80C,
        EnableDevice = 0x80D,
        PowerControl = 0x80E,
        EmptyData = 0x80F,
        FirmwareUpgrade = 0x810,
        GetPhotoList = 0x811,

        RSGetAllDINInfo = 0x0851,
        RSGetUserInfo = 0x0852,
        RSSetUserInfo = 0x0853,
        /// <summary>
        /// Zero is also the default value of any ZdDeviceCommand field or variable, so an unset one
        /// reads as this member.
        /// </summary>
        CMD2911_DISABLE_DEVICE_CODE = 0x0000,
        /// <summary>
        /// Each RCM2911 prefix is the byte-swapped form of the matching CMD2911 one: 0xAA55 against
        /// 0x55AA, and 0xA55A against 0x5AA5.
        /// </summary>
        CMD2911_PREFIX_CODE = 0xAA55,
        RCM2911_PREFIX_CODE = 0x55AA,
        CMD2911_DATA_PREFIX_CODE = 0xA55A,
        RCM2911_DATA_PREFIX_CODE = 0x5AA5,
        CMD2911_CLEAR_FP_CODE = 0x0201,
        CMD2911_CLEAR_PWD_CODE = 0x0202,
        CMD2911_CLEAR_USER_CODE = 0x0203,
        CMD2911_CLEAR_ALL_USER_CODE = 0x0204,
        CMD2911_GET_ENROLL_INFO_CODE  = 0x0205,
        CMD2911_READ_FP_DATA_CODE = 0x0206,
        CMD2911_WRITE_FP_DATA_CODE = 0x0207,
        CMD2911_WRITE_PWD_CODE = 0x0209,
        CMD2911_READ_PWD_CODE = 0x020A,
        CMD2911_UP_LOG_DATA_CODE = 0x020E,
        CMD2911_WRITE_CARD_ID_CODE = 0x0211,
        CMD2911_READ_CARD_ID_CODE = 0x0212,
        CMD2911_VERIFY_DEVPASS_CODE = 0x0215,
        CMD2911_GET_USER_INFO_BY_NO_CODE = 0x0216,
        CMD2911_INIT_DEVICE_CODE = 0x0217,
        CMD2911_SET_MAC_ADDRESS_CODE = 0x0218,
        CMD2911_GET_MAC_ADDRESS_CODE = 0x0219,
        CMD2911_CLEAR_CARD_CODE = 0x021A,
        CMD2911_CLEAR_GLOG_CODE = 0x021B,
        CMD2911_CLEAR_SLOG_CODE = 0x021C,
        CMD2911_GET_USER_INFO_BY_ID_CODE = 0x021D,
        CMD2911_SET_USER_AC_INFO_CODE = 0x021E,
        CMD2911_GET_USER_AC_INFO_CODE = 0x021F,
        CMD2911_SET_USER_NAME_CODE = 0x0220,
        CMD2911_GET_USER_NAME_CODE = 0x0221,
        CMD2911_SET_ALARM_INFO_CODE = 0x022A,
        CMD2911_GET_ALARM_INFO_CODE = 0x022B,
        CMD2911_SET_VALID_AT_TIME_CODE = 0x022C,
        CMD2911_GET_VALID_AT_TIME_CODE = 0x022D,
        CMD2911_SET_AC_INFO_CODE = 0x022E,
        CMD2911_GET_AC_INFO_CODE = 0x022F,
        CMD2911_SET_AT_TIME_ZONE_CODE = 0x0230,
        CMD2911_GET_AT_TIME_ZONE_CODE = 0x0231,
        CMD2911_SET_TIME_ZONE_CODE = 0x0232,
        CMD2911_GET_TIME_ZONE_CODE = 0x0233,
        CMD2911_SET_TIME_GROUP_CODE = 0x0234,
        CMD2911_GET_TIME_GROUP_CODE = 0x0235,
        CMD2911_SET_USER_AT_TYPE_CODE = 0x0236,
        CMD2911_GET_USER_AT_TYPE_CODE = 0x0237,
        CMD2911_SET_USER_PERIOD_CODE = 0x0238,
        CMD2911_GET_USER_PERIOD_CODE = 0x0239,
        CMD2911_SET_HOLIDAY_CODE = 0x023A, 
        CMD2911_GET_HOLIDAY_CODE = 0x023B, 
        CMD2911_GET_ALL_LOG_COUNT_CODE = 0x023C,
        CMD2911_GET_POWER_TIME_CODE = 0x023D,
        CMD2911_SET_POWER_TIME_CODE = 0x023E, 
        CMD2911_GET_NEW_LOG_POS_CODE = 0x023F, 
        CMD2911_GET_HIS_LOG_POS_CODE = 0x0240,
        CMD2911_ENABLE_DEVICE_CODE = 0x0241,
        CMD2911_GET_ALL_USER_ENROLL_INFO_CODE = 0x0242,
        CMD2911_DOWN_USER_INFO_CODE = 0x0245,
        CMD2911_DOWN_USER_FP_DATA_CODE = 0x0246,
        CMD2911_NET_DOWN_USER_FP_DATA_CODE = 0x0247,
        CMD2911_SET_USER_ROLE_CODE = 0x0248,
        CMD2911_GET_SYS_TIME_CODE = 0x0249,
        CMD2911_SET_SYS_TIME_CODE = 0x024A,
        CMD2911_SET_DEVICE_PARAM_CODE = 0x024B,
        CMD2911_GET_DEVICE_PARAM_CODE = 0x024C,
        CMD2911_GET_DEVICE_TYPE_CODE = 0x024D,
        CMD2911_TEST_CONNECTION_CODE = 0x0251,
        CMD2911_SET_DEVICE_STATUS_CODE = 0x0254,
        CMD2911_GET_USER_ENROLL_CODE = 0x0255,
        CMD2911_SET_USER_ENROLL_CODE = 0x0256,
        CMD2911_SEND_RS485_REALTIME_LOG_CODE = 0x0257,
        CMD2911_RECEIVE_PUSH_RESPONSE = 0x0258,
        CMD2911_ONLINE_ENROLL = 0x0259,
        CMD2911_IMAGE_FP_ENROLL = 0x025A,
        CMD2911_GET_USER_INFO_CODE = 0x025B,
        CMD2911_SET_USER_INFO_CODE = 0x025C,
        CMD2911_READ_IC_CARD_CODE = 0x025D,
        CMD2911_WRITE_IC_CARD_CODE = 0x025E,
        CMD2911_CLEAR_IC_CARD_CODE = 0x025F,
        CMD2911_SET_DEVICE_LONG_PARAM_CODE = 0x0300,
        CMD2911_GET_DEVICE_LONG_PARAM_CODE = 0x0301,
        CMD2911_SET_USER_EXT_INFO_CODE = 0x0302,
        CMD2911_GET_USER_EXT_INFO_CODE = 0x0303,
        CMD2911_SET_RESOURCE_CODE = 0x0310,
        /// <summary>
        /// CMD4900_SET_USER_FACE_CODE (0x0501) has the same value as CMD_SB_FIRMWARE_WRITE.
        /// CMD4900_CLEAR_USER_FACE_CODE (0x0502) has the same value as CMD_SB_INIT_GET and
        /// CMD_INIT_GET. A numeric value alone therefore does not tell which of these commands was
        /// meant.
        /// </summary>
        CMD4900_GET_USER_FACE_CODE = 0x0500,
        CMD4900_SET_USER_FACE_CODE = 0x0501,
        CMD4900_CLEAR_USER_FACE_CODE = 0x0502,
        CMD4900_GET_USER_PHOTO_CODE = 0x0510,
        CMD4900_SET_USER_PHOTO_CODE = 0x0511,
        CMD4900_CLEAR_USER_PHOTO_CODE = 0x0512,
    }

    /// <summary>
    /// 串口波特率
    /// </summary>
    public enum enumBaudrate : int
    {
        /// <summary>
        /// 9600波特率
        /// </summary>
        BPS_9600 = 0x3,
        /// <summary>
        /// The values are codes 3 to 7, not rates. Casting BPS_19200 to int gives 4, so the bit
        /// rate itself cannot be recovered by a cast.
        /// </summary>
        BPS_19200 = 0x4,
        BPS_38400 = 0x5,
        /// <summary>
        /// 57600波特率
        /// </summary>
        BPS_57600 = 0x6,
        /// <summary>
        /// 115200波特率
        /// </summary>
        BPS_115200 = 0x7
    }

    /// <summary>
    /// 门禁检测状态
    /// </summary>
    public enum enumDoorStatus:int
    {
        /// <summary>
        /// 未设置
        /// </summary>
        DOOR_CONROLRESET = 0,
        /// <summary>
        /// 门开启状态
        /// </summary>
        DOOR_OPEND = 1,
        /// <summary>
        /// 门禁关闭状态
        /// </summary>
        DOOR_CLOSED = 2,
        DOOR_COMMNAD = 3
    }

    /// <summary>
    /// 终端用户权限
    /// </summary>
    public enum enumMachinePrivilege :int
    {
        /// <summary>
        /// MP_NONE is zero, which is also the default of any unassigned enumMachinePrivilege field.
        /// </summary>
        MP_NONE = 0x0,
        MP_ALL = 0x1
    }

    /// <summary>
    /// 通讯协议类型
    /// </summary>
    public enum enumProtocolType :int
    {
        /// <summary>
        /// TCPIP协议
        /// </summary>
        PROTOCOL_TCPIP = 0x0,
        /// <summary>
        /// 广播协议
        /// </summary>
        PROTOCOL_UDP = 0x1
    }
}
