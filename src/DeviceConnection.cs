/*
 * Defines the common base for device connections: a factory maps a device's connection model to a
 * concrete connection class, and each connection keeps its Device and lazily gets a communication
 * object. Shared helpers convert the device's 4-byte count of seconds since 2000-01-01 to DateTime
 * and back. User names become a byte field plus a type code (ContainFixChar, StringToByte) and a
 * 16-row monochrome bitmap drawn with GDI+ (GetStringFont, GetImagePixe, GetCharChImage), and
 * GetDecodeName reverses the byte encoding. The model flags ZD2910, ZD2912 and ZDS300 choose the
 * layout, so they must be set before encoding or decoding. The Ext methods turn byte-array
 * arguments into typed objects for the abstract SetProperty and GetProperty calls and pack their
 * results back into bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing.Text;

namespace Velnoro.Devices
{
    /// <summary>
    /// Base class for device-specific connections; it owns the Device being talked to and a lazily
    /// created communication object, and holds the shared time, name and byte-conversion helpers
    /// that subclasses call.
    /// </summary>
    public abstract class DeviceConnection
    {
        #region Member variables

        internal const int FingerSize = 1416;  //定义指纹模板大小
        internal const int GEN_STR_LEN = 32;    //定义普通字符长度

        internal const int FpTypeLShift = 28;      //定义指纹定义类型左移位数
        internal const int PrivilegeLShift = 4;      //定义指纹权限左移位数

        /// <summary>
        /// 4194304 bytes is 4 MB, that is 1024 sectors of 4096 bytes.
        /// </summary>
        internal const uint FLASH_SECTOR_SIZE_2910 = 4096;  //2910有4K大小的FLASH扇区
        internal const uint FLASH_SIZE_2910 = 4194304;  //2910的flash大小是4MB
        internal const uint MAGIC_FIRMWARE_2910 = 0xe59ff018;  //2910的固件文件ID
        internal const uint MAGIC_ENROLLDB_2910 = 0x52454744;  //刷新2910数据库的ID
        internal const uint MAGIC_SLOG_2910 = 0x534c4f47;    //2910普通日志ID
        internal const uint MAGIC_GLOG_2910 = 0x474c4f47;    //2910管理日志ID

        //定义操作成功状态
        internal const int OperateSuccess = 1;
        internal const int OperateFailed = -1;
        /// <summary>
        /// Model flags, all false by default; the name routines below branch on ZD2910, ZD2912 and
        /// ZDS300, so the right one must be set before EncodeName or GetDecodeName runs.
        /// </summary>
        internal bool ZD2910 = false;
        internal bool ZD2912 = false;
        internal bool ZDS300 = false;
        internal bool ZD29XX = false;
        internal bool ZD2911 = false;
        /// <summary>
        /// Month lengths for a common year; SecondByteToDateTime adds the leap day to February
        /// itself.
        /// </summary>
        private int[] rtcDaysPerMonth = new int[] { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
        const int ThaiMinUnicode = 3584;
        const int ThaiMaxUnicode = 3839;

        /// <summary>
        /// The 16 rows are split into two 8-row bands when the name bitmap is packed, with one byte
        /// per column per band.
        /// </summary>
        internal const int CharImageHieght = 16;      //定义中英文混合字体的总高度
        internal const int CharImageWidth = 8;      //定义中英文混合字体的字符宽度，包括汉字和字母
        /// <summary>
        /// Also caps the byte count that the ZD2912 branch of EncodeName writes into nameInfo.
        /// </summary>
        internal const int NAME_MAX_LEN = 24;      //姓名的最大值为12+12=24
        //设备支持的姓名最大长度
        internal const int SB2910_v2_NAME_DATA_BYTES = 384;//2910v2只是个数据范围，并没有实际位置(不用加2)

        /// <summary>
        /// Marshalled with inline fixed-size arrays: NameW holds NAME_MAX_LEN + 2 = 26 UInt16
        /// values and Data holds 384 bytes, the size GetCharChImage would read as a 192-pixel-wide,
        /// two-band bitmap.
        /// </summary>
        internal struct SB2912_NAME_INFO
        {
            public UInt16 wId;                      //Id
            public Int32 char_flag;               //单中文或者中英文混合
            public Int32 space_flag;                //是空
            [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = NAME_MAX_LEN + 2)]
            public UInt16[] NameW;                  // name data
            //资料文件
            [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = SB2910_v2_NAME_DATA_BYTES)]
            public Byte[] Data;
        };

        //2962用户名数据
        internal struct SB2962_NAME_INFO
        {
            /// <summary>
            /// Same shape as SB2912_NAME_INFO, but with a 32-bit Id and a 26-byte name array
            /// instead of 26 UInt16 values.
            /// </summary>
            public UInt32 wId;                      //Id
            public Int32 char_flag;               //单中文或者中英文混合
            public Int32 space_flag;                //是空
            [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = NAME_MAX_LEN + 2)]
            public Byte[] NameW;                    // name data
            //姓名文件
            [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = SB2910_v2_NAME_DATA_BYTES)]
            public Byte[] Data;
        };

        //姓名编码类型
        internal enum NameCharType
        {
            /// <summary>
            /// SingleChar and UnicodeChar are the codes ContainFixChar returns for names made of
            /// one kind of character; mixed names get computed codes that are kept away from 1 and
            /// 2.
            /// </summary>
            Unkown = 0,
            SingleChar = 1,
            UnicodeChar = 2,
            MixChar = 3
        }

        //单字节姓名的个数
        const int SingleCharNumber = 127;

        //姓名区最大宽度
        internal const int NameMaxWidth = 104;

        /// <summary>
        /// Matches T_SLOG_TYPE.SLOG_END, which also works out to 27.
        /// </summary>
        internal const int SLOG_END = 27;

        /// <summary>
        /// 定义Zd2910事件类型内部枚举
        /// </summary>
        ///
        internal enum T_SLOG_TYPE
        {			
		    /// <summary>
		    /// SLOG_START and SLOG_TURNON share 0, and the members after them count up from there,
		    /// ending at SLOG_ACCESSTIMESET_SET = 27.
		    /// </summary>
		    SLOG_START		=	0,	
		    SLOG_TURNON		=	0,	
		    SLOG_TURNOFF,			
		    SLOG_ILLEGALVERIFY_ALARM,	
		    SLOG_TAMPER_ALARM,		
		    SLOG_ENTERMENU,		
		    SLOG_SETTINGCHANGED,	
		    SLOG_BACKUPENROLL_FP,	
		    SLOG_SETPASSWORD,		
		    SLOG_ENROLL_CARD, 
		
		    SLOG_DELETE_USER,
		    SLOG_DELETE_FP,
		    SLOG_DELETE_PASSWORD,
		    SLOG_DELETE_CARD,
		    SLOG_DELETE_ALL,
		
		    SLOG_SETTIME,			
		    SLOG_RESTORE,			
		    SLOG_DELETE_ALL_LOG,
		    SLOG_REMOVE_MANAGERPRIV,
		    SLOG_TIMEGROUP_SET,		
		    SLOG_USERTZ_SET,		
		    SLOG_TIMEZONE_SET,		
		    SLOG_LOCKGROUP_SET,		
		    SLOG_DOOROPEN,		
		    SLOG_ENROLL_USER,
		    SLOG_NOCLOSE_ALARM,		
		    SLOG_ILGOPEN_ALARM,		
		    SLOG_DURESS_ALARM,		
		    SLOG_ACCESSTIMESET_SET,		
		
		    SLOG_END				=	SLOG_ACCESSTIMESET_SET
	    };

        /// <summary>
        /// No StructLayout attribute is given, so fields keep their declared order with default
        /// sequential layout and natural alignment when marshalled.
        /// </summary>
        internal struct SLOG_INFO_EXT_2910
        {
            public uint dwSeconds;			/* Seconds since 2000-01-01 */
            public ushort nManagerID;		
            public byte byAction;
            public ushort nUserID;
            public byte byResult;
            public ushort dwReserved;
        };

        /// <summary>
        /// Same fields as SLOG_INFO_EXT_2910, but byResult sits right after byAction, before
        /// nUserID.
        /// </summary>
        internal struct SLOG_INFO_EXT_SB2910_v2
        {
            public uint dwSeconds;			/* Seconds since 2000-01-01 */
            public ushort nManagerID;		
            public byte byAction;
            public byte byResult;			/* Alarm Types, Tmpper:1, Duress:2, Illegal verify:4, Illegal Open:8 */
            public ushort nUserID;
            public ushort dwReserved;
        };

        /// <summary>
        /// 定义2910管理记录扩展
        /// </summary>
        internal const int GeneralLogDataSize = 8;


        /// <summary>
        /// General log entry using the same seconds-since-2000 time base that SecondByteToDateTime
        /// decodes.
        /// </summary>
        internal struct GLOG_INFO_EXT_2910
        {
            public uint dwSeconds;				/* Seconds since 2000-01-01 */
            public ushort nID;						/* User ID */
            public byte byTrStatus;				/* This field will record that wether this user has been transfered to manager */
            public byte byAction;					/* operation against time group/UTZ/time zone/lock group/admin group and so on */
            public byte bAntipassOut;			/* Antipass Out flag */
        };

        #endregion

        /// <summary>
        /// Starts as a fresh Device from the constructor and is replaced with the caller's device
        /// by CreateConnection.
        /// </summary>
        private Device _device;
        private ZdDeviceCommBase _deviceComm;
        #region Virtual Function Definition

        //打开设备
        public abstract int Open();
        //关闭设备
        public abstract void Close();
        //设置对象属性接口
        public abstract bool SetProperty(UserProperty property, object extraProperty, User user, object extraData);
        //获取对象属性接口
        public abstract bool GetProperty(UserProperty property, object extraProperty, ref User user, ref object extraData);
        //设置对象属性接口
        public abstract bool SetProperty(DeviceProperty property, object extraProperty, Device device, object extraData);
        //获取对象属性接口
        public abstract bool GetProperty(DeviceProperty property, object extraProperty, ref Device device, ref object extraData);
        //是否启用设备
        protected abstract bool EnableDevice(long bEnable);

        #endregion

        //DeviceConnection构造函数定义
        public DeviceConnection()
        {
            _device = new Device();
        }

        //设备成员
        internal Device Device
        {
            get { return _device; }
            set { _device = value; }
        }

        //设备通信接口成员
        internal virtual ZdDeviceCommBase DeviceComm
        {
            get
            {
                // Created on first read as a Zd100DeviceComm unless a value was set or a subclass
                // overrides the property; later reads return the same object.
                if (_deviceComm == null)
                {
                    _deviceComm = new Zd100DeviceComm();
                }
                return _deviceComm;
            }
            set { _deviceComm = value; }
        }

        #region 接口设备通信选项
        //设置设备通信选项
        public virtual void SetCommOption(object opt)
        {
        }

        //获取设备通信选项
        public virtual object GetCommOption(object opt)
        {
            return null;
        }
        #endregion

        #region  Class Static Method

        /// <summary>    
        ///  根据子对象类型创建DeviceConnection子对象。    
        /// </summary>   
        /// <param name="device">设备</param>
        /// <returns>返回创建的DeviceConnection子对象</returns>
        public static DeviceConnection CreateConnection(ref Device device)
        {
            DeviceConnection conn = null;

            // Unknown, Zd100 and Zd101 all share Zd100Connection; any model not listed leaves conn
            // null, so callers must check the result.
            switch ((ConnectionModel)device.ConnectionModel)
            {
                case ConnectionModel.Unknown:
                case ConnectionModel.Zd100:
                case ConnectionModel.Zd101:
                    conn = new Zd100Connection();
                    conn.Device = device;
                    break;

                case ConnectionModel.Zd2910:
                    conn = new Zd2910Connection();
                    conn.Device = device;
                    break;
                case ConnectionModel.Zd3000:
                    conn = new Zd3000Connection();
                    conn.Device = device;
                    break;
                case ConnectionModel.Zd2911:
                    conn = new Zd2911Connection();
                    conn.Device = device;
                    break;
                default:
                    break;
            }

            return conn;
        }
        #endregion

        #region 转换方法
        /// <summary>  
        /// 2910秒数转DateTime  
        /// </summary>  
        /// <param name="secondValue">秒数</param>  
        /// <param name="time">日期</param>  
        /// <returns>是否转换成功</returns>  
        internal bool SecondByteToDateTime(byte[] secondValue, ref DateTime time)
        {
            // Reads the first four bytes as a little-endian count of seconds since 2000-01-01
            // 00:00:00 and rebuilds the date by hand instead of adding seconds to a DateTime; the
            // array needs at least four bytes.
            ulong second = (ulong)(secondValue[3] << 24
                                 | secondValue[2] << 16
                                 | secondValue[1] << 8
                                 | secondValue[0]);

            ulong remain = second % 86400;//求余，用来计算时间  
            int hour = (int)remain / 3600;//一天24小时  
            remain = remain % 3600;
            int minute = (int)remain / 60;//小时  
            int sec = (int)remain % 60;//分钟  

            // Whole elapsed days plus one, so after the loops days is the 1-based day of the
            // month. Example: 90061 seconds gives remain 3661, so 01:01:01, and days = 1 + 1 = 2;
            // 2000 has 366 days and January 31, so both loops stop at once and the result is
            // 2000-01-02 01:01:01.
            int days = (int)second / 3600 / 24 + 1;//求出2000年到现在共有几天，正常情况DateTime类能监测闰年，但是设备不能  
            int dayCount;
            int iYear = 0;
            int iMonth = 1;
            //数据时从2000-1-1 0:0:0开始的，设备缺少一个句点表示滴答数，需要要加1，如果不加，那么最大的时间为2099-12-31 23:59:59  
            while (true)
            {
                //判断是否闰年  
                dayCount = 365;
                // Any year offset divisible by 4 counts as a leap year; with the base at 2000 this
                // agrees with the Gregorian calendar through 2099.
                if (0 == iYear % 4) dayCount++;
                if (days <= dayCount) break;//小于365天，说明还在同一年  
                days -= dayCount;
                iYear++;
            }
            iYear += 2000;
            while (true)
            {
                // Subtracts whole months until days fits, adding February's leap day under the
                // same divisible-by-4 rule.
                dayCount = rtcDaysPerMonth[iMonth - 1];
                //判断是否闰年  
                if (2 == iMonth)
                    if (0 == iYear % 4) dayCount++;
                if (days <= dayCount) break;
                days -= dayCount;
                iMonth++;
            }
            //以上写法，防止设备数据时间格式化出错  
            bool result = true;
            // Only the DateTime constructor is guarded, so impossible values give a false return
            // and leave time as it was instead of throwing.
            try
            {
                time = new DateTime(iYear, iMonth, days, hour, minute, sec);
            }
            catch
            {
                result = false;
            }
            return result;
        }


        /// <summary>  
        /// 获取当前机器时间戳  
        /// </summary>  
        /// <returns>字节（长度为4）</returns>  
        internal byte[] DateTimeToSecondByte(DateTime time)
        {
            // The reference is one second past midnight and one second is added back, so the
            // result is whole seconds since 2000-01-01 00:00:00; 2000-01-01 00:01:00 gives 59 + 1
            // = 60, stored as {0x3C, 0, 0, 0}. The int cast drops fractional seconds, and the
            // bytes are little-endian to match SecondByteToDateTime.
            DateTime d1 = new DateTime(2000, 1, 1, 0, 0, 1);
            TimeSpan d2 = time - d1;
            int total_seconds = (int)d2.TotalSeconds + 1;
            byte[] value = new byte[4];
            value[0] = (byte)(total_seconds & 0xff);
            value[1] = (byte)((total_seconds >> 8) & 0xff);
            value[2] = (byte)((total_seconds >> 16) & 0xff);
            value[3] = (byte)((total_seconds) >> 24);
            return value;
        }
        #endregion

        #region 姓名处理方法

        /// <summary>
        /// 姓名TO位图成功
        /// </summary>
        /// <param name="bmp">原始位图</param>
        /// <param name="mode">0：转换成灰度模式，否则反之</param>
        /// <returns></returns>
        private unsafe Bitmap ToGray(Bitmap bmp, int mode)
        {
            // Grays the bitmap in place through a locked 24-bit buffer and returns the same
            // instance, or null for a null bitmap or any exception; mode 0 uses luma weights, any
            // other mode the plain average of the three channels.
            if (bmp == null)
            {
                return null;
            }
            int width = bmp.Width, height = bmp.Height;
            try
            {
                byte result = 0;
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                byte* pPixel = (byte*)data.Scan0.ToPointer();
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        if (mode == 0)
                        {
                            // In Format24bppRgb memory a pixel's bytes are blue, green, red, so B
                            // gets .114, G .587 and R .299; a pure red pixel (0, 0, 255 in memory)
                            // becomes 76.
                            result = (byte)(*pPixel * .114f + *(pPixel + 1) * .587f + *(pPixel + 2) * .299f);
                        }
                        else
                        {
                            result = (byte)((*pPixel + *(pPixel + 1) + *(pPixel + 2)) / 3.0f);
                        }

                        *pPixel = result;
                        *(pPixel + 1) = result;
                        *(pPixel + 2) = result;
                        pPixel += 3;
                    }
                    // Each row in memory is Stride bytes, which can be more than width * 3 because
                    // of padding; skipping the rest puts pPixel at the start of the next row.
                    pPixel += data.Stride - (width * 3);
                }
                bmp.UnlockBits(data);
                return bmp;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns true at the first character whose code exceeds 127; an empty string gives false.
        /// </summary>
        protected bool ContainUnicodeChar(string charString)
        {
            bool bResult = false;

            for (int i = 0; i < charString.Length; i++)
            {
                if (Convert.ToUInt32(charString[i]) > SingleCharNumber)
                {
                    bResult = true;
                    break;
                }
            }

            return bResult;
        }

        /// <summary>
        ///   参考Zdc中的算法 查找CharString中是否包含单字符和Unicode字符
        ///   此函数不能与ContainUnicodeChar混淆
        /// </summary>
        /// <param name="charString">Zd_Name</param>
        /// <returns>用于编码姓名的类型，其值和zd7160中相应的值是相同的</returns>
        private int ContainFixChar(string charString)
        {
            // Classifies the name: 1 when every character is 127 or below, 2 when every character
            // is above 127 or the string is empty, otherwise a packed code saying which kind leads
            // and how long the leading run is.
            bool isUnicodeFlag = false;//是否包含Unicode字符
            bool isSingleFlag = false;//是否包含单字符

            bool mainCharType = false;

            int i = 0;

            for (i = 0; i < charString.Length; ++i)
            {
                if (!isUnicodeFlag)
                {
                    if (Convert.ToUInt32(charString[i]) > SingleCharNumber)
                    {
                        isUnicodeFlag = true;
                    }
                }

                if (!isSingleFlag)
                {
                    if (Convert.ToUInt32(charString[i]) <= SingleCharNumber)
                    {
                        if (isUnicodeFlag == false)
                        {
                            // mainCharType ends up true exactly when the first character is 127 or
                            // below, because a single-byte hit counts as leading only while no
                            // Unicode character has been seen.
                            mainCharType = true;
                        }

                        isSingleFlag = true;
                    }
                }

                if (isSingleFlag && isUnicodeFlag)
                {
                    break;
                }
            }

            if (isSingleFlag && isUnicodeFlag)
            {
                // meetFlag is 1 when the name starts with a Unicode character and 0 when it starts
                // with a single-byte one; the loop below counts the length of that leading run.
                int meetFlag = ((mainCharType == false) ? 1 : 0);
                int nameCount = 0;
                for (i = 0; i < charString.Length; ++i)
                {
                    if (mainCharType)
                    {
                        if (Convert.ToUInt32(charString[i]) > SingleCharNumber)
                        {
                            break;
                        }
                    }
                    else
                    {
                        if (Convert.ToUInt32(charString[i]) < SingleCharNumber)
                        {
                            break;
                        }
                    }

                    nameCount++;
                }

                int result = 0;
                // ZD2912 puts the flag at bit 7 and other models at bit 3, with the run length in
                // the low bits; "A张" gives flag 0, run 1, result 1, while "张A" gives 8 | 1 = 9, or
                // 128 | 1 = 129 on ZD2912.
                if (ZD2912)
                {   
                    result = (meetFlag << 7) | nameCount;                
                }
                else
                {
                    result = (meetFlag << 3) | nameCount;
                }

                // Results 1 and 2 would clash with the SingleChar and UnicodeChar codes, so they
                // become 4 and 8; "A张" thus returns 4, which EncodeName later remaps.
                if (1 == result || 2 == result)
                    result <<= 2;

                return result;
            }
            else
                return isSingleFlag ? (int)NameCharType.SingleChar : (int)NameCharType.UnicodeChar;
        }

        /// <summary>
        /// 根据字符类型来转换相应的编码字符
        /// </summary>
        /// <param name="charString">Zd_Name</param>
        /// <param name="charType">类型</param>
        private byte[] StringToByte(string charString, int charType)
        {
            // Turns the name into bytes for a type code from ContainFixChar: 1 uses
            // Encoding.Default, 2 uses UTF-16 little-endian with two bytes per character, and any
            // other value builds the mixed form below.
            byte[] validData = null;
            switch (charType)
            {
                case (int)NameCharType.SingleChar:
                    validData = Encoding.Default.GetBytes(charString);

                    break;

                case (int)NameCharType.UnicodeChar:
                    validData = Encoding.Unicode.GetBytes(charString);
                    break;

                default:
                    //处理中英文混合时，转换参数                    

                    List<byte> byteList = new List<byte>();
                    //处理中英文混合时，转换为脱机考勤机姓名所需的编码类型
                    for (int i = 0; i < charString.Length; i++)
                    {
                        // In the mixed form a character above 127 contributes the two low bytes of
                        // its code in BitConverter order (low byte first on little-endian hosts)
                        // and any other character one byte; "A张" (U+0041, U+5F20) gives {0x41,
                        // 0x20, 0x5F}.
                        if (Convert.ToUInt32(charString[i]) > SingleCharNumber)
                        {
                            byte[] validByte = BitConverter.GetBytes(Convert.ToUInt32(charString[i]));

                            byteList.Add(validByte[0]);
                            byteList.Add(validByte[1]);
                        }
                        else
                        {
                            byteList.Add(BitConverter.GetBytes(Convert.ToUInt32(charString[i]))[0]);
                        }
                    }
                    validData = byteList.ToArray();
                    // Zero bytes in the mixed form become 0xFF, so U+0100 is stored as {0xFF,
                    // 0x01}; the single and Unicode forms keep their zero bytes.
                    for (int i = 0; i < validData.Length; i++)
                    {
                        if (validData[i] == 0)
                            validData[i] = 0xff;
                    }
                    break;
            }

            return validData;
        }
        /// <summary>
        /// 设置字体大小，使图形化后在姓名区正好显示
        /// </summary>
        /// <param name="info"></param>
        /// <param name="single"></param>
        /// <returns></returns>
        private Font GetStringFont(string info, float single)
        {
            //是Unicode字符，4个英文则用中文的字体，如果是中英文混合，则都用中文字体，单字符用Calibri，要不看上去太大；
            bool containUnicodeChar = ContainUnicodeChar(info);
            // Size and family are picked from the first character alone plus whether any character
            // is above 127; an empty name counts as code 0 and takes the English branch.
            uint charOne = info.Length > 0 ? Convert.ToUInt32(info[0]) : 0;
            FontFamily fontFamily = FontFamily.GenericSansSerif;
            InstalledFontCollection installedFont = new InstalledFontCollection();

            // A first character in CJK Unified Ideographs, a high surrogate or 0x30A0–0x312F adds
            // 2 points on ZD2912; other models keep the base size and the generic sans-serif
            // family.
            if ((0x4E00 <= charOne && charOne <= 0x9FBF) || (0xD800 <= charOne && charOne <= 0xDBFF) || (0x30A0 <= charOne && charOne <= 0x312F))//中文字符
            {
                if (ZD2912)
                {
                    single += 2;
                }
            }
            else if (charOne < SingleCharNumber)//英文字符
            {
                // Only names made entirely of characters up to 127 get the larger size and
                // Calibri; a mixed name that starts with ASCII keeps the base size and the generic
                // family.
                if (containUnicodeChar == false)
                {
                    if (ZD2912)
                    {
                        single += 4;
                    }
                    else
                    {
                        // With the base size 8 from EncodeName, "Tom" (3 characters) is drawn at
                        // 10 points on models other than ZD2912, a 7-character name stays at 8,
                        // and ZD2912 uses 12 for these pure-ASCII names.
                        single = info.Length > 6 ? single : single + 2;
                    }

                    // Looks for an exact family name among installed fonts; when Calibri is not
                    // installed, fontFamily stays GenericSansSerif.
                    foreach (FontFamily family in installedFont.Families)
                    {
                        if (family.Name == "Calibri")
                        {
                            fontFamily = family;
                            break;
                        }
                    }
                }
            }

            else if (ThaiMinUnicode <= charOne && charOne <= ThaiMaxUnicode)
            {
                // Names starting in the 3584–3839 code range get +4 points on ZD2912; other models
                // add 2 for names longer than 8 characters and 4 otherwise, and Cordia New is used
                // when installed.
                if (ZD2912)
                {
                    single += 4;
                }
               else
                {
                    single = info.Length > 8 ? single + 2 : single + 4;
                }

                foreach (FontFamily family in installedFont.Families)
                {
                    if (family.Name == "Cordia New")
                    {
                        fontFamily = family;
                        break;
                    }
                }
            }
            
            // The caller owns the returned Font; GetCharChImage disposes it after drawing.
            return new Font(fontFamily, single, FontStyle.Regular);
        }
        /// <summary>
        /// 获取颜色的灰度值
        /// </summary>
        /// <param name="codecolor"></param>
        /// <returns></returns>
        private int GetGrayNumColor(Color codecolor)
        {
            // Fixed-point luma: the three weights add up to 65536, so shifting right by 16 divides
            // by 65536 and keeps the result in 0–255; white (255, 255, 255) gives 255.
            return (codecolor.R * 19595 + codecolor.G * 38469 + codecolor.B * 7472) >> 16;
        }
        /// <summary>
        /// 返回位图的姓名信息
        /// </summary>
        /// <param name="info"></param>
        /// <param name="font"></param>
        /// <param name="imageWidth"></param>
        /// <param name="imageHieght"></param>
        /// <returns></returns>
        private byte[] GetImagePixe(string info, Font font, int imageWidth, int imageHieght)
        {
            // Draws the text black on white at the given size, grays it with ToGray, then packs
            // one byte per column for each 8-row band. The result is imageWidth * 2 bytes, which
            // is filled exactly when the height is 16, as each call in this class passes
            // CharImageHieght.
            using (Bitmap bmpImage = new Bitmap(imageWidth, imageHieght))
            using (Graphics g = Graphics.FromImage(bmpImage))
            {
                Brush fontColor = Brushes.Black;
                MemoryStream stream = new MemoryStream();

                g.FillRectangle(Brushes.White, 0, 0, imageWidth, imageHieght);

                // Drawing starts 2 pixels left of the edge, so the text is shifted left and the
                // first two pixel columns of its layout fall outside the bitmap.
                g.DrawString(info, font, fontColor, -2, 0);
                bmpImage.Save(stream, ImageFormat.Bmp);
                Bitmap grayBitmap = this.ToGray(bmpImage, 0);

                byte[] tmpchar = new byte[imageWidth * 2];
                int fontCount = 0;
                for (int j = 0; j < imageHieght / 8; j++)
                {
                    for (int x = 0; x < imageWidth; x++)
                    {
                        byte tmpValue = 0;
                        for (int y = 0; y < 8; y++)
                        {
                            // A pixel with red above 200 is background (0), otherwise ink (1). The
                            // band's bottom row is read first and shifted left seven more times,
                            // so the bottom row lands in bit 7 and the top row in bit 0; a column
                            // dark only in its top row gives 0x01.
                            int colorValue = grayBitmap.GetPixel(x, j * 8 + 7 - y).R > 200 ? 0 : 1;

                            tmpValue = (byte)((tmpValue << 1) + colorValue);
                        }
                        tmpchar[fontCount] = tmpValue;
                        fontCount++;
                    }
                }
                return tmpchar;
            }
        }


        /// <summary>  
        /// 从传过来的数组中查找字符与姓名区宽度做比较，先分割比较长的字符  
        /// 把分割好的字符传给获取单字符图像的方法  
        /// </summary>  
        /// <param name="info">名称</param>  
        /// <param name="charPixel">像素字节流</param>  
        /// <param name="single">单字体大小</param>  
        /// <returns>返回姓名的测量宽度</returns>
        private int GetCharChImage(string info, ref byte[] charPixel, float single)
        {
            // The buffer holds two bands, so half its length is the image width; a 384-byte buffer
            // gives a 192 × 16 image. A split fills the ref buffer in place, otherwise it is
            // replaced by a new array of the same length.
            int charPixelLength = charPixel.Length / 2;
            using (Bitmap bmpImage = new Bitmap(charPixelLength, CharImageHieght))
            using (Graphics g = Graphics.FromImage(bmpImage))
            {
                MemoryStream stream = new MemoryStream();

                //根据传过来的名称确定字体大小  
                Font font = this.GetStringFont(info, single);

                //测量姓名的宽度  
                SizeF stringWidth = g.MeasureString(info, font);

                // This truncated measured width is what the method returns, whether or not the
                // name is split.
                int validLenght = (int)stringWidth.Width;//名称的实际长度  

                //处理多字符时的姓名区  
                StringBuilder sbmeasure = new StringBuilder();

                // Only ZD2912 names wider than 104 pixels are split into two separately drawn
                // parts; everything else is drawn once and simply cut off at the image width.
                if (ZD2912 && validLenght > NameMaxWidth)//2910的姓名区最大宽度  
                {
                    int infoLength = info.Length;

                    string measureString = string.Empty;
                    // Grows the prefix one character at a time; at the first character that pushes
                    // the width past 104, measureString becomes everything before that character.
                    for (int i = 0; i < infoLength; i++)
                    {
                        sbmeasure.Append(info[i]);
                        stringWidth = g.MeasureString(sbmeasure.ToString(), font);
                        if (stringWidth.Width > NameMaxWidth)
                        {
                            measureString = info.Substring(0, i);
                            break;
                        }
                    }

                    int lastWidth = NameMaxWidth;//宽度  
                    // The second part gets the remaining width, so this branch needs a buffer
                    // longer than 208 bytes; with 384 bytes it is 192 − 104 = 88 pixels.
                    int newWidth = charPixelLength - NameMaxWidth;//新的宽度  

                    //获取图像资料  
                    byte[] firstPixel = GetImagePixe(measureString, font, lastWidth, CharImageHieght);
                    string newMeasureString = info.Substring(measureString.Length, infoLength - measureString.Length);
                    byte[] newPixel = GetImagePixe(newMeasureString, font, newWidth, CharImageHieght);

                    //加入姓名区，两个  
                    Array.Copy(firstPixel, 0, charPixel, 0, lastWidth);
                    Array.Copy(newPixel, 0, charPixel, lastWidth, newWidth);
                    Array.Copy(firstPixel, lastWidth, charPixel, lastWidth + newWidth, lastWidth);//由于2910的姓名有特性，将第一个加到姓名区尾  
                    Array.Copy(newPixel, newWidth, charPixel, 2 * lastWidth + newWidth, newWidth);//同上  
                }
                else
                {
                    // Names up to 104 pixels wide, and all names on models other than ZD2912, are
                    // drawn in one piece across the full width.
                    charPixel = GetImagePixe(info, font, charPixelLength, CharImageHieght);//姓名短的使用这个处理  

                }

                font.Dispose();
                return validLenght;
            }
        }

        /// <summary>  
        /// 解码姓名  
        /// </summary>  
        /// <param name="validData">有效数据组的值</param>  
        /// <param name="charType">类型值</param>  
        /// <returns>解码后的字符</returns>  
        ///<remarks>  
        /// 驱动层拿到的数据是通过设备返回的数据进行  
        /// 校正后返回的。我们先拿到ZDC层传过来的数据，根据CharType类型判断使用什么编码  
        /// 1. typeData == 1 使用ASCII编码  
        /// 2. typeData == 2 使用Unicode编码  
        /// 3. 其他情况2910,2912体制  
        /// </remarks>
        protected string GetDecodeName(byte[] validData, int charType)
        {
            // Reverses StringToByte with the type code read back from the device: 1 and 2 decode
            // the whole buffer with one encoding, and any other value splits it into a leading run
            // and a remainder, each decoded with its own encoding.
            string resultString = string.Empty;
            switch (charType)
            {
                case (int)NameCharType.UnicodeChar:
                    resultString = Encoding.Unicode.GetString(validData);
                    break;

                case (int)NameCharType.SingleChar:
                    resultString = Encoding.Default.GetString(validData);
                    break;

                default:
                    int codeLenght = 0, unChangeLenght = 0;//用UNICODE编横和未编码过的数据 
                    bool doChange = false;

                    //解码2912的数据，包括2910的数据解码也放到这里
                    if (ZD2912 || ZDS300)
                    {
                        //单三字节FF FE,FF，另外的从结构得出，0字节或者为FF FF，0x80为单字节中英文混合，四字节为Unicode
                        if (charType > 150 || ((charType >> 7) == 0))
                        {
                            // On ZD2912 and ZDS300 a code above 150 is stored as 255 minus the
                            // real code, so 254 becomes 1; such codes and any code below 128 mean
                            // a leading single-byte run of (code & 0x7F) bytes followed by UTF-16.
                            if (charType > 150)
                                charType = 255 - charType;

                            codeLenght = (charType & 0x7F);
                            doChange = true;
                        }
                        else
                        {
                            // Codes 128–150 mean a leading Unicode run of (code & 0x7F)
                            // characters, two bytes each; 129 for "张A" takes 2 bytes as UTF-16 "张"
                            // and the rest as Encoding.Default "A".
                            codeLenght = ((charType & 0x7F) << 1);//如果为双字节则自己处理
                        }

                        unChangeLenght = validData.Length - codeLenght;
                    }
                    else
                    {
                        //typesData大于0X0B或typesData/8=0的才是U8和S8混合编码  
                        if (charType > 11 || ((charType >> 3) == 0))
                        {
                            // Other models keep the code in four bits: values above 11 are stored
                            // as 15 minus the real code and, like codes 0–7, mean a leading
                            // single-byte run of (code & 7) bytes; 14 becomes 1, so {0x41, 0x20,
                            // 0x5F} decodes to "A" plus "张".
                            if (charType > 11)
                                charType = 15 - charType;//将码率还原，取得原始中英数混合的码值  

                            codeLenght = (charType & 7);
                            doChange = true;
                        }
                        else
                        {
                            // Codes 8–11 mean a leading Unicode run of (code & 7) characters; 9
                            // takes 2 bytes as UTF-16 and the rest as Encoding.Default.
                            codeLenght = (charType & 7) << 1;//否则自己处理  
                        }
                        unChangeLenght = validData.Length - codeLenght;
                    }

                    byte[] unCodeValue = new byte[codeLenght];
                    byte[] codeValue = new byte[unChangeLenght];

                    Array.Copy(validData, unCodeValue, codeLenght);//将从头开始的数据复制出来  

                    Array.Copy(validData, codeLenght, codeValue, 0, unChangeLenght);//后面的编码复制出来  

                    if (doChange)
                    {
                        resultString = Encoding.Default.GetString(unCodeValue)
                                      + Encoding.Unicode.GetString(codeValue);//先U8/S8编码后UNICODE编码  
                    }
                    else
                    {
                        resultString = Encoding.Unicode.GetString(unCodeValue)
                                      + Encoding.Default.GetString(codeValue);//否则先UNICODE后U8/S8编码  
                    }
                    break;
            }

            return resultString;
        }

        /// <summary>
        /// 姓名编码
        /// </summary>
        /// <param name="name"></param>
        /// <param name="nameInfo"></param>
        /// <param name="nameData"></param>
        internal virtual int EncodeName(string name, ref byte[] nameInfo, ref byte[] nameData, int lenght)
        {
            // Fills nameInfo with the encoded name padded to lenght bytes, draws the name into
            // nameData as a bitmap and stores the type code and byte count where the model expects
            // them; returns the measured pixel width, or 0 on ZD2910.
            int charWidth = 0;//字素宽度  
            // ZD2910 always stores UTF-16 text, so no mixed-code classification is done for it.
            int charType = ZD2910 ? (int)NameCharType.UnicodeChar : ContainFixChar(name);//类型  

            byte[] validData = StringToByte(name, charType);//获取指定类型的数据  
            // codeLen is the number of encoded bytes kept, capped at lenght; "A张" has 3 bytes, so
            // with a lenght of 26 it is 3.
            int codeLen = validData.Length > lenght ? lenght : validData.Length;//如果编码数据字符最大个数超过24，将会刷新失败  

            if (!ZD2910)
            {
                // Positions past the encoded bytes are set to 0x20 (space), so nameInfo must hold
                // at least lenght bytes.
                for (int i = 0; i < lenght; i++)
                {
                    nameInfo[i] = i < codeLen ? validData[i] : (byte)' ';      //填充空格字符,使之与最大个数相同  
                }

                // Base font size of 8 points, which GetStringFont raises per script and model;
                // nameData must already be allocated because its length sets the bitmap width.
                float single = 8f;
                //获取图像位图像素和宽度  
                charWidth = GetCharChImage(name, ref nameData, single);
                //设置UnicodeString的对齐属性
                if (ZD2912)
                {
                    // The count is stored in one byte and limited to NAME_MAX_LEN (24) even when
                    // lenght allows more.
                    if (codeLen > NAME_MAX_LEN)
                        codeLen = NAME_MAX_LEN;

                    // Any code below 128 whose value divided by 4 is 1 or 2 (codes 4–11) becomes
                    // 255 minus that quotient; the shifted codes 4 and 8 become 254 and 253, which
                    // GetDecodeName reads back as runs of 1 and 2 single-byte characters.
                    if ((charType >> 7) == 0 && ((charType >> 2) == (int)NameCharType.SingleChar || (charType >> 2) == (int)NameCharType.UnicodeChar))
                        charType = 255 - (charType >> 2);

                    // The last two bytes of the lenght-byte field replace the padding: the
                    // second-to-last holds the type code and the last the byte count, so "A张" ends
                    // with 254, 3.
                    nameInfo[lenght - 1] = (byte)codeLen;
                    nameInfo[lenght - 2] = (byte)charType;
                }
                else if (ZDS300)
                {
                    // ZDS300 overwrites the start of nameInfo, up to its length minus 2, with the
                    // UTF-16 bytes of the name and stores no type code; positions past the UTF-16
                    // data keep the bytes written above.
                    byte[] Str_bytes = Encoding.Unicode.GetBytes(name);
                    for (int i = 0; i < nameInfo.Length - 2; i++)
                    {
                        if (i < Str_bytes.Length)
                            nameInfo[i] = Str_bytes[i];
                    }
                }
                else
                {
                    // On other models codes 4–7 (below 8, with value divided by 4 equal to 1)
                    // become 15 − 1 = 14, while larger codes pass through unchanged; "A张" turns 4
                    // into 14.
                    if ((charType >> 3) == 0 && ((charType >> 2) == (int)NameCharType.SingleChar || (charType >> 2) == (int)NameCharType.UnicodeChar))
                        charType = 15 - (charType >> 2);

                    // Packs the type code into the high nibble and the byte count into the low
                    // nibble at index lenght + 1, so nameInfo needs at least lenght + 2 bytes
                    // here; "A张" gives (14 << 4) | 3 = 0xE3.
                    nameInfo[lenght + 1] = (byte)((charType << 4) | codeLen);
                }
            }
            else
            {
                // ZD2910 writes the padded UTF-16 bytes into nameData instead and leaves nameInfo
                // untouched and draws no bitmap.
                for (int i = 0; i < lenght; i++)
                {
                    nameData[i] = i < codeLen ? validData[i] : (byte)' ';//填充空格字符,使之与最大个数相同  
                }
            }

            return charWidth;
        }

        #region COM接口(AXD2911Library)：byte[] 参数与 SetProperty/GetProperty 对象之间的转换
        // 数字: 小端 Int32（DIN 可为 8 字节）; 字符串: UTF-16; 时间: 6 字节(年-2000,月,日,时,分,秒);
        // 记录: 管理记录 28 字节、考勤/异常记录 16 字节; 用户: 12 字节(DIN, EnrollType, 权限, 保留)
        public bool SetPropertyExt(UserProperty property, byte[] extraProperty, UserExt user, byte[] extraData)
        {
            // The caller's UserExt is copied into a fresh User; the byte arrays are then turned
            // into the typed values each property expects, and properties not listed pass the raw
            // arrays through.
            User u = new User();
            Zd2911Utils.ConvertUserExtToUser(u, user);
            object ep = extraProperty, ed = extraData;
            switch (property)
            {
                case UserProperty.Enroll:
                case UserProperty.IcCard:
                    // A nonzero little-endian number means true; a null or all-zero array means
                    // false, so {1, 0, 0, 0} gives true.
                    ed = 0 != ExtNumber(extraData);
                    break;
                case UserProperty.OnlineEnroll:
                    // The byte cast keeps only the lowest byte of the number, so 0x0102 gives 2.
                    ep = (byte)ExtNumber(extraProperty);
                    break;
                case UserProperty.Attendance:
                    ed = (int)ExtNumber(extraData);
                    break;
                case UserProperty.UserEnroll:
                    ep = (UserEnrollCommand)ExtNumber(extraProperty);
                    break;
            }
            return SetProperty(property, ep, u, ed);
        }

        public bool GetPropertyExt(UserProperty property, byte[] extraProperty, ref UserExt user, ref byte[] extraData)
        {
            // Reads into a copy of the UserExt and, only on success, copies the result back into
            // the same UserExt instance and re-encodes the output value with ExtBytes; on failure
            // user and extraData stay as passed.
            User u = new User();
            Zd2911Utils.ConvertUserExtToUser(u, user);
            object ep = extraProperty, ed = extraData;
            if (UserProperty.UserEnroll == property)
                ep = (UserEnrollCommand)ExtNumber(extraProperty);
            bool result = GetProperty(property, ep, ref u, ref ed);
            if (result)
            {
                Zd2911Utils.ConvertUserToUserExt(user, u);
                extraData = ExtBytes(ed, false);
            }
            return result;
        }

        public bool SetPropertyExt(DeviceProperty property, byte[] extraProperty, Device device, byte[] extraData)
        {
            // Device properties are passed with the caller's Device; only the two byte arrays are
            // decoded per property before the abstract SetProperty call.
            object ep = extraProperty, ed = extraData;
            switch (property)
            {
                case DeviceProperty.Enable:
                    ed = (int)ExtNumber(extraData);
                    break;
                case DeviceProperty.DeviceTime:
                    // The six date bytes are decoded by Zd2911Utils.GetDateTime, starting from the
                    // current time.
                    ed = ExtTime(extraData);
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
                    // Text-valued settings take a number from extraProperty and their text as
                    // UTF-16 from extraData.
                    ep = (int)ExtNumber(extraProperty);
                    ed = Encoding.Unicode.GetString(extraData);
                    break;
                case DeviceProperty.Enrolls:
                    ed = (ulong)ExtNumber(extraData);
                    break;
                case DeviceProperty.Attendance:
                    ep = (AttendanceCommand)ExtNumber(extraProperty);
                    break;
                case DeviceProperty.UploadSound:
                    // The property bytes are cut into 4-byte pieces by Zd2911Utils.GetArrayList,
                    // and each piece is read as an Int32 (a UInt32 for Resource) in BitConverter
                    // order.
                    ep = Zd2911Utils.GetArrayList(extraProperty, 4).ConvertAll(b => BitConverter.ToInt32(b, 0));
                    break;
                case DeviceProperty.Resource:
                    ep = Zd2911Utils.GetArrayList(extraProperty, 4).ConvertAll(b => BitConverter.ToUInt32(b, 0));
                    break;
            }
            return SetProperty(property, ep, device, ed);
        }

        public bool GetPropertyExt(DeviceProperty property, byte[] extraProperty, ref Device device, ref byte[] extraData)
        {
            // Decodes the inputs per property, calls GetProperty and, on success, replaces
            // extraData with ExtBytes of the output; only ManagementRecords uses the management
            // record layout.
            object ep = extraProperty, ed = extraData;
            switch (property)
            {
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
                    ed = (int)ExtNumber(extraData);
                    break;
                case DeviceProperty.ManagementRecords:
                case DeviceProperty.AttRecords:
                case DeviceProperty.AttExRecords:
                    // Each byte of extraProperty becomes one flag (nonzero is true), and extraData
                    // is read as consecutive 6-byte times.
                    ep = new List<byte>(extraProperty).ConvertAll(b => 0 != b);
                    ed = ExtTimes(extraData);
                    break;
                case DeviceProperty.ManagementRecordsCount:
                case DeviceProperty.AttRecordsCount:
                case DeviceProperty.AttExRecordsCount:
                    // Count properties take a single flag from the whole extraProperty number and
                    // read the same 6-byte time list.
                    ep = 0 != ExtNumber(extraProperty);
                    ed = ExtTimes(extraData);
                    break;
                case DeviceProperty.BinFileRecord:
                    ep = Encoding.Unicode.GetString(extraProperty);
                    break;
                case DeviceProperty.Enrolls:
                    ep = (ulong)ExtNumber(extraProperty);
                    break;
                case DeviceProperty.Attendance:
                    ep = (AttendanceCommand)ExtNumber(extraProperty);
                    ed = (int)ExtNumber(extraData);
                    break;
            }
            bool result = GetProperty(property, ep, ref device, ref ed);
            if (result)
                extraData = ExtBytes(ed, DeviceProperty.ManagementRecords == property);
            return result;
        }

        // 小端字节(最多 8 个)转数字, null 为 0
        private static long ExtNumber(byte[] bytes)
        {
            // Walks from the highest used index down, shifting in one byte at a time, so index 0
            // is least significant; {0x34, 0x12} gives 0x1234 = 4660. Bytes past the eighth are
            // ignored, and a set top bit in the eighth byte gives a negative result.
            long number = 0;
            for (int i = Math.Min(null == bytes ? 0 : bytes.Length, 8) - 1; i >= 0; i--)
                number = (number << 8) | bytes[i];
            return number;
        }

        // 6 字节时间, 无效时为当前时间
        private static DateTime ExtTime(byte[] bytes)
        {
            DateTime time = DateTime.Now;
            Zd2911Utils.GetDateTime(bytes, 0, ref time);
            return time;
        }

        private static List<DateTime> ExtTimes(byte[] bytes)
        {
            // A null array is replaced by an empty one before it is split into 6-byte pieces, and
            // each piece is converted with ExtTime.
            return Zd2911Utils.GetArrayList(bytes ?? new byte[0], 6).ConvertAll(ExtTime);
        }

        // GetProperty 的结果转为字节
        private static byte[] ExtBytes(object data, bool management)
        {
            // Type checks run in order: byte arrays pass through, an int becomes 4 bytes, a string
            // UTF-16 and a DateTime goes through SetDateTime; null or any other type falls through
            // to an empty array.
            if (data is byte[]) return (byte[])data;
            if (data is int) return BitConverter.GetBytes((int)data);
            if (data is string) return Encoding.Unicode.GetBytes((string)data);
            if (data is DateTime) return Zd2911Utils.SetDateTime((DateTime)data);
            // A single User is wrapped so it is written like a one-element list.
            if (data is User) data = new List<User> { (User)data };
            List<byte> bytes = new List<byte>();
            if (data is uint[])
                foreach (uint number in (uint[])data)
                    bytes.AddRange(BitConverter.GetBytes(number));
            if (data is List<User>)
                foreach (User user in (List<User>)data)
                {
                    bytes.AddRange(BitConverter.GetBytes(user.DIN));
                    // Only the first enroll entry's type is written, so each user needs at least
                    // one entry in Enrolls; the privilege takes one byte followed by a zero byte.
                    bytes.AddRange(BitConverter.GetBytes((ushort)user.Enrolls[0].EnrollType));
                    bytes.AddRange(new byte[] { (byte)user.Privilege, 0 });
                }
            if (data is List<Record>)
                foreach (Record record in (List<Record>)data)
                {
                    bytes.AddRange(BitConverter.GetBytes(record.DIN));
                    DateTime t = record.Clock;
                    // Management records put MDIN, DN, the verify and action bytes and a 6-byte
                    // time after the DIN, then two zero bytes; other records use the GLog date,
                    // status and time packing from Zd2911Utils.
                    if (management)
                    {
                        bytes.AddRange(BitConverter.GetBytes(record.MDIN));
                        bytes.AddRange(BitConverter.GetBytes((ushort)record.DN));
                        bytes.AddRange(new byte[] { (byte)record.Verify, (byte)record.Action });
                        bytes.AddRange(Zd2911Utils.SetDateTime(t));
                        bytes.AddRange(new byte[2]);
                    }
                    else
                    {
                        bytes.AddRange(Zd2911Utils.SetGLogDate(t.Year, t.Month, t.Day));
                        bytes.AddRange(Zd2911Utils.SetGLogStatus(record.Action, record.Verify, record.JobCode));
                        bytes.AddRange(Zd2911Utils.SetGLogTime(record.Antipassback, record.DN, t.Hour, t.Minute, t.Second));
                    }
                }
            return bytes.ToArray();
        }
        #endregion

        #endregion
    }

}
