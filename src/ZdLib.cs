/*
 * Declares the enums and the bell struct shared by the device code: data file kinds, status
 * selectors for two device families, connection models, enroll types, communication types,
 * connection states, command codes, device properties and door states.
 */
using System;

namespace Velnoro.Devices
{
    /// <summary>
    /// Members take the implicit values 0 to 9.
    /// </summary>
    enum DataFileType
    {
        ScreenImage,
        ScreenWave,
        SystemWave,
        EnrollVoice,
        EnrollPhoto,
        LogPhoto,
        Setting,
        EnrollData,
        ManagementLog,
        GeneralLog
    }
    /// <summary>
    /// Starts at 1, so later members run from Users = 2 to AllManagement = 9.
    /// </summary>
    enum DeviceZD100Status
    {
        Managers = 1,
        Users,
        Fingerprints,
        Passwords,
        NewlyManagement,
        NewlyAttendance,
        Cards,
        AllAttendance,
        AllManagement
    }
    /// <summary>
    /// Likewise numbered 1 to 19, ending with DoorSensor = 19.
    /// </summary>
    enum DeviceZD3000Status
    {
        MaxEnroll = 1,
        MaxManagementLog,
        MaxRecordLog,
        FlashSize,
        UserCount,
        ManagerCount,
        SuperManagerCount,
        FingerprintCount,
        PasswordCount,
        CardCount,
        FlashFreeSpace,
        ReleaseDate,
        SerialNumber,
        Manufacturer,
        ProductName,
        ProductCode,
        EngineVersion,
        FirmwareVersion,
        DoorSensor
    }
    enum ConnectionModel
    {
        Unknown,
        Zd100,
        Zd101,
        Zd2910,
        Zd3000,
        Zd2911,
        F5YOA
    }

    /// <summary>
    /// Finger0 to Finger9 take 0 to 9 implicitly, so a finger index maps straight to its member; 12
    /// and 13 have no name.
    /// </summary>
    public enum EnrollType
    {
        Finger0,
        Finger1,
        Finger2,
        Finger3,
        Finger4,
        Finger5,
        Finger6,
        Finger7,
        Finger8,
        Finger9,
        Password = 10,
        Card = 11,
        AllFinger = 14,
        All = 15
    }
    /// <summary>
    /// Written in hex so each value reads as its model number.
    /// </summary>
    enum SB300DeviceModel
    {
        ZD2910 = 0x2910,
        ZD2912 = 0x2912
    }
    public enum CommunicationType
    {
        Serial,
        Tcp,
        Usb,
        P2P,
        Udp
    }
    public enum ConnectionState
    {
        Closed,
        Open,
        Connecting,
        Executing,
        Fetching,
        Broken
    }
    public enum AccessContorlCommand
    {
        PassTime = 1,
        GroupTime =2,
        TimeZone =3,
        LockGroup =4,
        DoorKey =5,
        LogWatch =6,
        UserAccessCtrl =7,
        UserPeriod =8
    }
    public enum AttendanceCommand
    {
        TimeSegment = 1,
        TimeZone = 2,
        Holiday = 3,
        LogTime=4
    }
    public enum DeviceProperty
    {
        FirmwareVersion,
        FirmwareUpgrade,
        Bell,
        DoorControl,
        AccessControlSettings,
        WelcomeTitle,
        StandbyTitle,
        InitSettings,
        Status,
        PowerOff,
        DeviceTime,
        ScreenBrightness,
        ManagementRecords,
        AttRecords,
        Enrolls,
        Message,
        Enable,
        AttRecordsCount,
        ManagementRecordsCount,
        DataFile,
        PhotoList,
        PowerOnOffTime,
        MacAddress,
        UserNameData,
        Attendance,
        Model,
        SysParam,
        UploadSound,
        SerialNo,
        PassSegment,
        PassGroup,
        PassZone,
        MultOpenGroup,
        BinFileRecord,
        AttExRecordsCount,
        AttExRecords,
        AdminPassword,
        Resource
    }
    public enum DoorStatus {
        Unidefind,
        ForceOpen,
        ForceClose,
        ProgramOpen,
        AutoRecover,
        ReStart,
        CancelAlarm,
        Alarm
    }
    /// <summary>
    /// Three parallel 24-element arrays marshalled inline as 72 bytes; entry i of mValid, mHour and
    /// mMinute together describe one bell time.
    /// </summary>
    internal struct BELLINFO
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 24)]
        public byte[] mValid;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 24)]
        public byte[] mHour;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 24)]
        public byte[] mMinute;
    }
}
