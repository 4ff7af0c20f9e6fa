/*
 * Adapts the 3000-series connection to a 2910/2912 device: it reads and writes user names and
 * privileges, lists user IDs with their enrollments, downloads attendance records, uploads
 * firmware, writes door-key settings and restarts the device. Every exchange goes through
 * DeviceComm as a fixed sequence: send a command, wait for an ACK, optionally send a data block
 * with its checksum, then read an ACK whose value often carries a count. Bulk results arrive as
 * fixed-size structs that are split and unpacked into User, Enroll and Record objects. Properties
 * this class does not handle are passed to the base connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace Velnoro.Devices
{
    /// <summary>
    /// ZDC2911的连接类
    /// </summary>
    internal class Zd2910Connection : Zd3000Connection
    {
        #region 连接类指令命令字
        /// <summary>
        /// Raw command codes outside the ZdDeviceCommand enum; FirmwareUpgrade and DeviceRestart
        /// cast them to that enum when sending.
        /// </summary>
        private const Int32 CMD_DOWN_ROM_WRITE = 1543;
        private const Int32 CMD_DOWN_RESTART = 1537;
        private const Int32 CMD_DOWN_MAC_WRITE = 1545;

        #endregion
        /// <summary>
        /// 申明连接类
        /// </summary>
        public Zd2910Connection()
        {
            // 申明通讯类
            DeviceComm = new Zd2910DeviceComm();
        }
        /// <summary>
        /// 设置用户属性
        /// </summary>
        /// <param name="property">属性</param>
        /// <param name="extraProperty">额外的属性</param>
        /// <param name="user">用户类</param>
        /// <param name="extraData">额外的数据</param>
        /// <returns>是否设置成功</returns>
        public override bool SetProperty(UserProperty property, object extraProperty, User user, object extraData)
        {
            bool res = false;
            switch (property)
            {
                case UserProperty.UserName:
                    // 用户姓名信息的结构体
                    DeviceConnection.SB2912_NAME_INFO Name = new DeviceConnection.SB2912_NAME_INFO();
                    // The device field is 16 bits wide, so a DIN above 65535 keeps only its low 16
                    // bits under C#'s default unchecked conversion.
                    Name.wId = (UInt16)user.DIN;
                    Name.NameW = new UInt16[26];
                    Name.Data = new Byte[SB2910_v2_NAME_DATA_BYTES];
                    Byte[] nameByte = new byte[26];
                    // EncodeName fills both nameByte and Name.Data from the user name with a limit
                    // of 24, and its return value becomes space_flag.
                    Name.space_flag = EncodeName(user.UserName, ref nameByte, ref Name.Data, 24);

                    for (Int32 i = 0; i < 24; i++)
                        Name.NameW[i] = nameByte[i];
                    // The 25th wide slot packs two encoded bytes, with nameByte[23] as the high
                    // byte and nameByte[24] as the low byte; for example 0x12 and 0x34 give
                    // 0x1234.
                    Name.NameW[24] = (UInt16)((nameByte[23] << 8) | nameByte[24]);
                    // Any space_flag below 100, including a negative one, is replaced with -100
                    // before sending.
                    if (Name.space_flag < 100)
                        Name.space_flag = -100;

                    // The struct is serialized at its marshalled size and written as the Name
                    // user-info type for this DIN.
                    byte[] structData = Utils.StructToBytes(Name, Marshal.SizeOf(typeof(DeviceConnection.SB2912_NAME_INFO)));
                    res = SetUserInfo(user.DIN, Zd3000Connection.Sb3000UserInfoType.Name, structData);
                    break;
                case UserProperty.Privilege:
                    Int32 Privilege = user.Privilege;
                    // The privilege goes to the device as the four bytes of an Int32 in host byte
                    // order.
                    byte[] retBuffer = BitConverter.GetBytes(Privilege);
                    res = SetUserInfo(user.DIN, Zd3000Connection.Sb3000UserInfoType.Privilege, retBuffer);
                    break;
                default:
                    res = base.SetProperty(property, extraProperty, user, extraData);
                    break;
            }
            return res;
        }


      

        /// <summary>
        /// 查询用户属性
        /// </summary>
        /// <param name="property">属性</param>
        /// <param name="extraProperty">额外的属性</param>
        /// <param name="user">用户</param>
        /// <param name="extraData">额外的数据</param>
        /// <returns>是否查询成功</returns>
        public override bool GetProperty(UserProperty property, object extraProperty, ref User user, ref object extraData)
        {
            bool res = false;
            switch (property)
            {
                case UserProperty.UserName:
                    // 新版ZD2910的用户名是通过新的办法获取的
                    // 新的办法是依赖编码之后的用户姓名，而不是编码之前用户姓名
                    if (ZD2912)
                    {
                        // A 50-byte buffer is offered to GetUserInfo, but the lengths below are
                        // taken from res2 as it is returned, not from the fixed 50.
                        byte[] res2 = new byte[50];
                        res = GetUserInfo(Zd3000Connection.Sb3000UserInfoType.Name, user.DIN, ref res2);
                        byte[] names_org = new byte[res2.Length / 2];
                        Int32 halfFlag = 0;
                        // Only the even-indexed bytes are kept; with 50 bytes, names_org gets
                        // res2[0], res2[2], …, res2[48] (25 bytes).
                        for (Int32 i = 0; i < res2.Length; i++)
                        {
                            if ((i % 2) == 0)
                            {
                                names_org[halfFlag] = res2[i];
                                halfFlag++;
                            }
                        }
                        // The last two bytes of the reply hold the encoded name length and the
                        // decode flag. With a 50-byte reply and res2[48] = 6, the name is
                        // names_org[0..5]; a length larger than names_org makes Array.Copy throw.
                        byte nameLen = (byte)(res2[res2.Length - 2] & 0xFF);
                        int flag = res2[res2.Length - 1];

                        byte[] names = new byte[nameLen];
                        Array.Copy(names_org, names, nameLen);

                        user.UserName = GetDecodeName(names, flag);
                    }
                    else
                        res = base.GetProperty(property, extraProperty, ref user, ref extraData);

                    break;
                case UserProperty.Privilege:
                    // A user with no enrollments returns false without contacting the device.
                    if (user.Enrolls.Count == 0)
                        break;
                    Enroll enroll = user.Enrolls[0];
                    Byte[] buffer1 = null;
                    // buffer1 starts as null and must be filled by GetUserInfo; the privilege is
                    // read from its first four bytes only when the call reports success.
                    res = GetUserInfo(Zd3000Connection.Sb3000UserInfoType.Privilege, user.DIN, ref buffer1);
                    if (res) user.Privilege = BitConverter.ToInt32(buffer1, 0);
                    break;
                default:
                    res = base.GetProperty(property, extraProperty, ref user, ref extraData);
                    break;
            }
            return res;
        }







        public override bool SetProperty(DeviceProperty property, object extraProperty, Device device, Object extraData)
        {
            bool res = false;
            switch (property)
            {
                case DeviceProperty.DoorControl:
                    // Unboxing throws when extraData is null or is not a DoorStatus. Only ReStart
                    // does anything; any other status returns false.
                    DoorStatus doorStatus = (DoorStatus)extraData;
                    if (doorStatus == DoorStatus.ReStart)
                        res = DeviceRestart();
                    break;
                default:
                    res = base.SetProperty(property, extraProperty, device, extraData);
                    break;
            }

            return res;
        }












        #region 方法


        /// <summary>
        /// 查询所有用户的节点
        /// </summary>
        /// <param name="users">用户列表缓冲区</param>
        /// <returns>是否查询成功</returns>
        protected override bool GetAllUserID(ref List<User> users)
        {
            // res becomes true only when the command is sent and both ACKs come back as ResAck.
            // The first ACK's value is ignored, and the second ACK carries the number of user
            // records that follow.
            bool res = false;
            UInt64 count = 0;
            UInt64 ret = 0;
            // *** 通讯流程开始 ***

            if (DeviceComm.SendCommand(ZdDeviceCommand.GetAllID))
                if (DeviceComm.ReceiveAck(ref ret) == ZdDeviceCommBase.ResAckType.ResAck)
                    res = DeviceComm.ReceiveAck(ref count) == ZdDeviceCommBase.ResAckType.ResAck;



            if (res && count != 0)
            {
                // The count is clamped so the receive buffer and the parsing loop stay bounded.
                if (count > MAX_ENROLL_COUNT)  //ZD2000系列一个设备的用户数肯定是小于6400的
                    count = MAX_ENROLL_COUNT;  //如果count大于10000则图像显示会造成很大的时延，影响操作，应限制 

                // The whole reply is read in one block of count fixed-size records; for example,
                // 10 users need 10 × UserInfoLenght bytes.
                Int32 recBuffer_len = UserInfoLenght * (Int32)count;
                byte[] recBuffer = new byte[recBuffer_len];

                if (DeviceComm.RecData(ref recBuffer, recBuffer_len) == 1)
                {
                    res = true;
                    // The loop visits every byte but acts only at record boundaries, so it
                    // effectively steps through the buffer one record at a time.
                    for (Int32 i = 0; i < recBuffer_len; i++)
                    {
                        //2912
                        if (i % UserInfoLenght == 0)
                        {
                            byte[] userInfoArray = new byte[UserInfoLenght];
                            Array.Copy(recBuffer, i, userInfoArray, 0, UserInfoLenght);
                            Zd3000Connection.USER_INFO_EXT newInfo = Utils.BytesToStruct<Zd3000Connection.USER_INFO_EXT>(userInfoArray, 0, UserInfoLenght);
                            // Bits 0–23 of data each flag one enrollment, and the bit index j
                            // becomes the EnrollType; a record with none of these bits set adds no
                            // user.
                            for (Int32 j = 0; j < 24; j++)
                                if ((newInfo.data & (1 << j)) != 0)
                                {
                                    User user = null;
                                    // A linear search by DIN means that a DIN already in the list,
                                    // whether passed in or found earlier, gets the new enrollments
                                    // merged in instead of a second User.
                                    foreach (User userTmp in users)
                                    {
                                        if (userTmp.DIN == newInfo.dwID)
                                        {
                                            user = userTmp;
                                            break;
                                        }
                                    }

                                    if (user == null)
                                    {
                                        User user1 = new User();

                                        user1.DIN = newInfo.dwID; //标识     
                                        // The user attributes come from the upper bits of data:
                                        // bit 24 is AccessTimeZone, bit 25 is UserGroup, bits
                                        // 28–30 are Privilege and bit 31 is Enable. For example,
                                        // data = 0x90000003 gives Privilege 1, Enable true and
                                        // enroll types 0 and 1.
                                        user1.Privilege = Convert.ToInt32(((int)(newInfo.data >> 28) & 7));
                                        user1.DIN = newInfo.dwID;
                                        user1.Enable = ((newInfo.data >> 31) & 1) != 0;
                                        user1.AccessTimeZone = Convert.ToInt32(((int)(newInfo.data >> 24) & 1));
                                        user1.UserGroup = Convert.ToInt32(((int)(newInfo.data >> 25) & 1));

                                        users.Add(user1);
                                        user = user1;
                                    }

                                    // One Enroll is added for each set bit, including for users
                                    // that were already in the list.
                                    Enroll enroll = new Enroll();
                                    enroll.EnrollType = (EnrollType)j;
                                    user.Enrolls.Add(enroll);
                                }
                        }
                    }
                }
            }
            return res;
        }


        /// <summary>
        /// 查询记录数据
        /// </summary>
        /// <param name="getNewRecord">是否查询新记录</param>
        /// <param name="records">记录数据缓冲区</param>
        /// <returns>是否查询成功</returns>
        protected override bool GetAttRecord(bool getNewRecord, ref List<Record> records)
        {
            byte[] sendBuffer = null;
            // MadeRecordData builds the request block for new or all attendance records; when it
            // fails or yields no buffer, the method stops before any communication.
            bool res = MadeRecordData(RecordType.AttRecordLog, getNewRecord, ref sendBuffer);
            if (!res || null == sendBuffer)
                return res;
            //*** 通讯流程开始 ***
            UInt64 ret = 0;
            UInt64 count = 0;
            // The handshake is: command, ACK, request block with checksum, then an ACK whose value
            // is the record count.
            res = false;
            // *** 通讯流程开始 ***
            if (DeviceComm.SendCommand(ZdDeviceCommand.GetRecordLog))
            {
                if (DeviceComm.ReceiveAck(ref ret) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    if (DeviceComm.SendData(ref sendBuffer, sendBuffer.Length) == 1)
                    {
                        res = DeviceComm.ReceiveAck(ref count) == ZdDeviceCommBase.ResAckType.ResAck;
                    }
                }
            }
            if (res && count != 0)
            {
                res = false;
                // 每个记录的字节大小8byte
                Int32 lineSize = G2910logLenght;
                // For example, 3 records need 3 × G2910logLenght bytes, and each slice is unpacked
                // as one GLOG_INFO_EXT_2910.
                Int32 recBuffer_len = lineSize * (Int32)count;
                byte[] recBuffer = new byte[recBuffer_len];
                if (DeviceComm.RecData(ref recBuffer, recBuffer_len) == 1)
                {
                    // ACK 0 is sent after the full block arrives and before parsing; if the block
                    // or the ACK fails, res stays false and records are left unchanged.
                    if (DeviceComm.SendAck(0))
                    {
                        res = true;
                        for (Int32 i = 0; i < recBuffer_len; i++)
                            if (i % lineSize == 0)
                            {
                                // lineSize为结构体DeviceConnection.GLOG_INFO_EXT_2910的字节数
                                byte[] logRecord = new byte[lineSize];
                                Array.Copy(recBuffer, i, logRecord, 0, lineSize);

                                Record rec = new Record();
                                rec.DN = this.DeviceComm.Device.DN;
                                DateTime recordTime = new DateTime();
                                DeviceConnection.GLOG_INFO_EXT_2910 log = Utils.BytesToStruct<DeviceConnection.GLOG_INFO_EXT_2910>(logRecord, 0, lineSize);
                                // dwSeconds is narrowed to int, and its bytes are turned into the
                                // record time by SecondByteToDateTime.
                                SecondByteToDateTime(BitConverter.GetBytes((int)log.dwSeconds), ref recordTime);
                                rec.DIN = log.nID;
                                // The log's byAction byte is stored as the record's Verify value.
                                rec.Verify = log.byAction;
                                rec.Clock = recordTime;
                                records.Add(rec);
                            }
                    }
                }
            }
            return res;
        }


        /// <summary>
        /// 固件升级
        /// </summary>
        /// <param name="data">数据块</param>
        /// <param name="nSize">数据块的大小</param>
        /// <returns>成功返回true，失败返回false</returns>
        protected override bool FirmwareUpgrade(byte[] data, int nSize)
        {

            UInt64 ack = 0;
            UInt64 result = 0;
            if (nSize <= 0)
                return false;
            // The image must start with the 2910 firmware magic in its first four bytes; data
            // shorter than four bytes makes ToUInt32 throw.
            if (BitConverter.ToUInt32(data, 0) != MAGIC_FIRMWARE_2910)
                return false;

            UInt64 res = 0;
            bool returnRes = false;
            // *** 通讯流程开始 ***
            if (DeviceComm.SendCommand((ZdDeviceCommand)CMD_DOWN_ROM_WRITE))
                if (DeviceComm.ReceiveAck(ref res) == ZdDeviceCommBase.ResAckType.ResAck)
                {
                    // The device is told the total image size as a 4-byte unsigned value before
                    // any blocks are sent.
                    byte[] buffer = BitConverter.GetBytes((UInt32)nSize);
                    if (DeviceComm.SendData(ref buffer, buffer.Length) == 1)
                        returnRes = DeviceComm.ReceiveAck(ref result) == ZdDeviceCommBase.ResAckType.ResAck;
                }
            if (!returnRes)
                return returnRes;

            // *** 通讯流程结束 ***

            // 上传固件数据
            for (Int32 i = 0; i < nSize; )
            {
                // xx is the number of real bytes in this block, at most 0x1000. For nSize = 5000,
                // the first block carries 4096 bytes and the second carries 904 bytes plus 3192
                // bytes of 0xFF padding.
                Int32 xx = nSize - i;
                if (xx > 0x1000) xx = 0x1000;
                byte[] temp = new byte[0x1000];
                for (Int32 j = 0; j < 0x1000; j++)
                    temp[j] = (byte)((j >= xx) ? 0xFF : data[i + j]);
                if (DeviceComm.SendData(ref temp, temp.Length) != 1) return false;
                // Each block must be ACKed before the next is sent. Any failure returns false
                // partway through, with no resume point.
                if (DeviceComm.ReceiveAck(ref res) != ZdDeviceCommBase.ResAckType.ResAck) return false;
                i += xx;
            }
            return true;
        }
        /// <summary>
        /// 初始化2910设备
        /// </summary>
        /// <param name="settings">初始化设置</param>
        /// <param name="setInit">设置还是获取</param>
        /// <param name="splashData">传递参数(此处无任何意义)</param>
        /// <returns>成功返回true，失败返回false</returns>
        protected override bool InitSettings(ref byte[] settings, bool setInit, byte[] splashData)
        {
            // Only the write direction is handled: command, ACK, settings with checksum, ACK. A
            // read request (setInit false) returns false.
            if (setInit)
            {
                if (DeviceComm.SendCommand(ZdDeviceCommand.CMD_DOOR_KEY_SET))
                {
                    UInt64 res = 0;
                    if (DeviceComm.ReceiveAck(ref res) == ZdDeviceCommBase.ResAckType.ResAck)
                    {
                        if (DeviceComm.SendData(ref settings, settings.Length) == 1)
                            return DeviceComm.ReceiveAck(ref res) == ZdDeviceCommBase.ResAckType.ResAck;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the raw restart command and reports whether the device ACKs it.
        /// </summary>
        protected bool DeviceRestart()
        {
            UInt64 res = 0;
            if (DeviceComm.SendCommand((ZdDeviceCommand)CMD_DOWN_RESTART))
                return DeviceComm.ReceiveAck(ref res) == ZdDeviceCommBase.ResAckType.ResAck;
            else
                return false;
        }

        #endregion
    }
}
