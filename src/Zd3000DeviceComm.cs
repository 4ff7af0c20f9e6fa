/*
 * Implements the framed protocol that runs over a serial, USB or network transport. Every command,
 * ACK and data checksum travels as a 12-byte Staff frame with two header bytes, the device number,
 * a 32-bit value and a 16-bit sum. Each frame and data block is XORed with a key derived from the
 * device password. StartComm picks and opens a transport and then runs the password handshake.
 * SendCommand reopens the link before every command, so each higher-level exchange begins with a
 * fresh handshake.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Net.Sockets;
using System.Media;
using System.Runtime.InteropServices;

namespace Velnoro.Devices
{
    /// <summary>
    /// ZD3000系类的设备通讯类(摈弃已经在3000硬编码的限制，)
    /// </summary>
    internal class Zd3000DeviceComm : ZdDeviceCommBase
    {

        #region 构造函数
        /// <summary>
        /// ZD3000DeviceComm类型的构造函数
        /// </summary>
        public Zd3000DeviceComm()
        {
        }
        #endregion 构造函数


        #region 变量

        /// <summary>
        /// One USB transport is shared by all instances; StartComm closes and reuses it rather than
        /// creating a second one.
        /// </summary>
        private static ZdCommBase UsbCom = null;

        /// <summary>
        /// 结构体Staff的字节大小
        /// </summary>
        protected static readonly Int32 StaffSize = Marshal.SizeOf(typeof(Staff));
        /// <summary>
        /// 通讯协议的常
        /// </summary>
        internal const Int32 CommunicationCompanyMark = 0x4F03;
        /// <summary>
        /// SendData、RecvData用到三种Staff中的一种
        /// </summary>
        protected enum StaffType
        {
            Cmd = 0, // 指令
            Ack = 1, // Ack或者nAck
            Sum = 2, // 传输数据校验和
            Res = 3, // 指令返回值和输出参数
            NAck = 4, // Nak校验
        }
        // 下位机开始识别之前的指令，如果上位机发送的指令不符合规定的命令规定，则下位机不会执行相应的操作，也不会返回任何反应，导致无限等待下去
        protected const byte STX1 = 0x55;
        protected const byte STX2 = 0xAA;
        protected const byte STX3 = 0x5A;
        protected const byte STX4 = 0xA5;
        #endregion 变量

        #region 类指令结构体
        /// <summary>
        /// 对指令的回复
        /// </summary>
        protected struct CommandAck
        {
            public byte Head1;
            public byte Head2;
            public UInt16 MachineID;
            public UInt16 Response;
            public UInt16 ChkSum;
        }

        /// <summary>
        /// 设备发送的响应
        /// </summary>
        protected struct CommandRes
        {
            public byte Head1;
            public byte Head2;
            public UInt16 MachineID;
            public UInt16 Reserved;
            public UInt16 Ret;
            public UInt32 OutParam;
            public UInt16 ChkSum;
        }
        #endregion

        #region 类指令结构体
        /// <summary>
        /// 结构体
        /// </summary>
        protected struct Staff
        {
            /// <summary>
            /// A frame is laid out as two header bytes, the device number, a 32-bit command, ACK
            /// value or checksum, two padding bytes, and a 16-bit sum of the preceding 10 bytes.
            /// </summary>
            public byte head1;
            public byte head2;
            public UInt16 dn;  //设备编号
            public UInt32 data;
            public UInt16 padding;
            public UInt16 sum; // Staff中除了sum域之外其他字节相加的值
        }
        #endregion

        /// <summary>
        /// 加密buffer
        /// </summary>
        /// <param name="buffer">将要加密或者解密的数据</param>
        internal void Crypt(ref byte[] buffer)
        {
            // The key is the numeric password plus CommunicationCompanyMark, and only its first
            // four bytes in host order are used.
            UInt64 nPwd = Utils.GetUPassword(Comm.Device.Password);
            int Len = buffer.Length; //加解密的数据长度

            //与密钥异或
            UInt64 nPos = (nPwd + CommunicationCompanyMark);
            byte[] pnPos = BitConverter.GetBytes(nPos);
            for (int i = 0; i < Len; i++)
                buffer[i] ^= pnPos[i % 4];
        }

        #region 通讯层相关函数
        /// <summary>
        /// 开始通讯
        /// </summary>
        /// <returns>返回返回0表示通讯失败，返回负数为设备返回的错误值,返回正数验证与不验证密码时的权限</returns>
        public override Int32 StartComm()
        {
            // 新建一个指向ZdCommBase的连接
            if (Comm == null)
            {
                switch (this.Device.CommunicationType)
                {
                    case CommunicationType.Serial:
                        Comm = new Zd3000CommSerial();
                        break;
                    case CommunicationType.Usb:
                        // If the shared USB transport already exists it is closed first, and
                        // StartComnX reopens it.
                        if (UsbCom != null)
                        {
                            Comm = UsbCom;
                            ExitComm();
                        }
                        else
                        {
                            UsbCom = new Zd3000CommUsb();
                            Comm = UsbCom;
                        }
                        Comm = UsbCom;
                        break;
                    case CommunicationType.Tcp:
                        Comm = new Zd3000CommTcp();
                        break;
                    default:
                        Comm = null;
                        break;
                }
            }
            else
            {
                ExitComm();
            }
            Int32 comnRes = StartComnX();
            // On a failed handshake the transport is closed and the handshake is tried once more.
            if (comnRes == 0)
            {
                if (Comm != null) ExitComm();
                comnRes = StartComnX();
            }
            return comnRes;
        }
        /// <summary>
        /// 开始通讯其他内部部分
        /// </summary>
        /// <returns>成功与否</returns>
        protected Int32 StartComnX()
        {
            // reslute of this function.
            Int32 reslute = 0;
            UInt64 ret = 0;

            // Open the connection.
            if (Comm != null)
            {
                // The device is assigned before Open because the transports read their port,
                // address and baud rate from it.
                Comm.Device = this.Device;
                if (Comm.Open())
                {
                    // Initialize the connection state.
                    if (SendDeviceCommand(ZdDeviceCommand.InternalCheckDevicePassword))
                    {
                        // The handshake sends the password-check command, waits for an ACK, sends
                        // the first four bytes of the password with a checksum frame, and waits
                        // for a final ACK; an ACK value of 0 is reported as 1.
                        if (ReceiveAck(ref ret) == ResAckType.ResAck)
                        {
                            // Response with the writer password.
                            byte[] sendBuffer = BitConverter.GetBytes(Utils.GetUPassword(this.Device.Password));
                            if (SendData(ref sendBuffer, 4) == 1)
                                // Receive the Ack.

                                if (ReceiveAck(ref ret) == ResAckType.ResAck)
                                    // Open communication is successful.
                                    // 设备返回0的时候也是通讯成功的返回值，此时返回权限取1
                                    return (Int32)(ret == 0 ? 1 : ret);
                        }
                    }
                    // Clear the state of the connection.
                    if (reslute == 0) ExitComm();
                }
            }
            // Every failure path reaches here after ExitComm and returns 0.
            return reslute;
        }

        /// <summary>
        /// 首先向下位机发送数据，接着发送Staff，通常在上位机向下位机发送数据后，都要求校验数据是否相同，如果相同则设备进行写入操作，否则不操作
        /// </summary>
        /// <param name="data">带发送数据的地址</param>
        /// <param name="size">发送数据的大小</param>
        /// <returns></returns>
        public override Int32 SendData(ref byte[] data, Int32 size)
        {

             Staff staff = new Staff();
             // The checksum is taken over the plain data before encryption; the receiver sums the
             // data after decrypting it.
             staff.data = SumData(data, size);
             MakeStaff(ref staff, StaffType.Sum);
             byte[] sum_staff = Utils.StructToBytes(staff, StaffSize);

             // Crypt works in place, so a copy is encrypted and the caller's array stays readable.
             byte[] buffer = (byte[])data.Clone();
             Crypt(ref buffer);

             // Returns 1 only when both the data and its checksum frame go out in full; otherwise
             // it returns -1.
             if (Comm.SendData(ref buffer, size) == size)
             {
                 Crypt(ref sum_staff);
                 if (Comm.SendData(ref sum_staff, StaffSize) == StaffSize)
                 {
                     return 1;
                 }
             }
             return -1;
        }


        /// <summary>
        /// Used for single frames: it returns 1 when the encrypted buffer is fully sent, with no
        /// checksum frame after it, and -1 otherwise.
        /// </summary>
        public Int32 SendDataX(ref byte[] data, Int32 size)
        {

            Staff staff = new Staff();
            staff.data = SumData(data, size);
            MakeStaff(ref staff, StaffType.Sum);
            byte[] sum_staff = Utils.StructToBytes(staff, StaffSize);


            byte[] buffer = (byte[])data.Clone();
            Crypt(ref buffer);


            if (Comm.SendData(ref buffer, size) != size)
            {
                Crypt(ref sum_staff);
                if (Comm.SendData(ref sum_staff, StaffSize) != StaffSize)
                {
                   return -1;
                }
                else
                {
                    return -1;
                }
            }
            else
                return 1;
        }

        /// <summary>
        /// 首先从下位机接收指定数据，检验数据是否按大小发送完成，并接收Staff,校验数据，最后发Ack
        /// </summary>
        /// <param name="data">接收数据缓冲的地址</param>
        /// <param name="size">接收数据的大小</param>
        /// <returns></returns>
        public override Int32 RecData(ref byte[] data, Int32 size)
        {
            return RecData(ref data, size, CommunicationTimeOut);
        }

        public override Int32 RecData(ref byte[] data, Int32 size, Int32 timeout)
        {
            // The data is decrypted and then followed by a checksum frame read with a 500 ms
            // limit. The method returns 1 only when that frame is a valid Sum frame whose value
            // equals the sum of the data.
            if (Comm.RecvData(ref data, size, CommunicationTimeOut) == size)
            {
                Crypt(ref data);
                byte[] byy = new byte[StaffSize];
                Comm.RecvData(ref byy, StaffSize, 500);
                Crypt(ref byy);
                Staff sumStaff = Utils.BytesToStruct<Staff>(byy, 0, StaffSize);
                if (CheckStaff(ref sumStaff, StaffType.Sum) && sumStaff.data == SumData(data, size))
                    return 1;
                return -1;
            }
            else
                return -1;
        }

        /// <summary>
        /// 关闭段口
        /// </summary>
        public override void ExitComm()
        {
            // Only the transport is closed, and Comm is kept so that a later StartComm can reopen
            // the same object.
            if (Comm != null) Comm.Close();
        }

        #endregion

        #region 类内部函数

        /// <summary>
        /// 初始化Staff结构体，在发送STaff之前，staff.data已经有值，但是还缺少sum校验，并且其他字段还没有值
        /// </summary>
        /// <param name="staff">待初始化的Staff</param>
        /// <param name="type">初始化类型</param>
        protected virtual void MakeStaff(ref Staff staff, StaffType type)
        {
            // Frame types map to header pairs as follows: Cmd is STX1 STX2, Ack is STX2 STX1, Sum
            // is STX3 STX4 and Res is STX4 STX3. Any other type keeps the Cmd pair.
            byte head1 = STX1, head2 = STX2;
            switch (type)
            {
                case StaffType.Cmd:
                    head1 = STX1; head2 = STX2;
                    break;
                case StaffType.Ack:
                    head1 = STX2; head2 = STX1;
                    break;
                case StaffType.Sum:
                    head1 = STX3; head2 = STX4;
                    break;
                case StaffType.Res:
                    head1 = STX4; head2 = STX3;
                    break;

            }
            staff.head1 = head1;
            staff.head2 = head2;

            // 初始化设备的id
            staff.dn = (UInt16)this.Device.DN;
            // 统计Staff中的校验和，但是不包括自身最后2字节
            staff.sum = SumData(staff, StaffSize - 2);
        }

        /// <summary>
        /// 发送设备指令
        /// </summary>
        /// <param name="cmd">指令</param>
        /// <returns>成功返回true，失败返回false</returns>
        protected bool SendDeviceCommand(ZdDeviceCommand cmd)
        {
            bool res = false;
            Staff cmdSatff = new Staff();
            // The command code travels in the frame's 32-bit value.
            cmdSatff.data = (UInt32)cmd;
            MakeStaff(ref cmdSatff, StaffType.Cmd);
            byte[] sendBuff = Utils.StructToBytes(cmdSatff, StaffSize);
            // A failed send of the command frame is repeated once.
            if (SendDataX(ref sendBuff, StaffSize) != 1)
            {
                res = SendDataX(ref sendBuff, StaffSize) == 1;
            }
            else
            {
                res = true;
            }
            return res;
        }

        /// <summary>
        /// 发送设备指令
        /// </summary>
        /// <param name="cmd">指令</param>
        /// <param name="timeout">超时</param>
        /// <returns>成功返回true，失败返回false</returns>
        public override bool SendCommand(ZdDeviceCommand cmd, Int32 timeout)
        {
            // 打开设备
            if (StartComm() == 0) return false;
            // 发送设备指令
            if (SendDeviceCommand(cmd)) return true;
            // 打开设备
            if (StartComm() == 0) return false;
            // 发送设备指令
            return SendDeviceCommand(cmd);
        }

        /// <summary>
        /// 发送设备指令
        /// </summary>
        /// <param name="cmd">指令</param>
        /// <returns>成功返回true，失败返回false</returns>
        public override bool SendCommand(ZdDeviceCommand cmd)
        {
            // Both overloads reopen the link through StartComm and repeat the reopen and the send
            // once if either fails, so every command begins with a fresh password handshake.
            return SendCommand(cmd, CommunicationTimeOut);
        }
        /// <summary>
        /// 发送ACK
        /// </summary>
        /// <param name="ack">Ack参数</param>
        /// <returns>成功返回true，失败返回false</returns>
        public override bool SendAck(UInt32 ack)
        {
            // An ACK frame carries its value in data, with header bytes STX2 STX1.
            Staff ackStaff = new Staff();
            ackStaff.data = ack;
            MakeStaff(ref ackStaff, StaffType.Ack);
            byte[] buffer = Utils.StructToBytes(ackStaff, StaffSize);
            return SendDataX(ref buffer, StaffSize) == 1;
        }

        /// <summary>
        /// 接受ACK
        /// </summary>
        /// <param name="data">ack内部额外参数</param>
        /// <returns>通讯状况，0为通讯失败，1为ACK通讯成功，2为NAK通讯成功</returns>
        public override ResAckType ReceiveAck(ref UInt64 data, Int32 timeout)
        {
            Staff ackStaff = new Staff();
            ResAckType ret = ResAckType.Undefined;
            byte[] buffer = new byte[StaffSize];

            // A short read returns Undefined and leaves data untouched.
            if (Comm.RecvData(ref buffer, StaffSize, timeout) != StaffSize)
            {
                return ret;
            }
            Crypt(ref buffer);
            ackStaff = Utils.BytesToStruct<Staff>(buffer, 0, StaffSize);

            // 验证Staff数据的有效性
            if (CheckStaff(ref ackStaff, StaffType.Ack))
            {
                // A frame is classed as an ACK or a NAK by its header pair; a frame that fails
                // both checks is Undefined.
                ret = ResAckType.ResAck;
            }
            else if (CheckStaff(ref ackStaff, StaffType.NAck))
            {
                ret = ResAckType.ResNAck;
            }
            else
            {
                ret = ResAckType.Undefined;
            }
            // The frame's value is copied out even when the frame is Undefined, so callers must
            // check the result first.
            data = ackStaff.data;
            return ret;
        }

        /// <summary>
        /// 匹配设备的下载速率，因为3000系类的设备支持多种波特率，但是默认的出厂波特率为115200
        /// </summary>
        public override bool SearchBaudrate()
        {
            // The rates are tried in ascending order, and the first one that completes a handshake
            // wins. If none does, Device.Baudrate is left at 115200.
            Int32[] baudrates = { 9600, 19200, 38400, 57600, 115200 };
            CommClose();
            for (Int32 i = 0; i < baudrates.Length; i++)
            {
                // 设置当前设备的波特率
                this.Device.Baudrate = baudrates[i];
                // Setting the type to Serial makes StartComm use the serial transport for each
                // attempt.
                this.Device.CommunicationType = CommunicationType.Serial;  //此处赋值，启用“设置为原来需要的通讯方式”函数，只是为了能重新调用“打开段口”而已
                if (StartComm() > 0)
                {
                    return true;
                }
            }
            return false;
        }

        protected bool Connected = false;

        #region 2912
        /// <summary>
        /// 检验Staff的的有效性，必须数据包标识符合，设备识别码符合，并且校验和相同
        /// </summary>
        /// <param name="staff">staff结构体</param>
        /// <param name="type">staff的类型</param>
        /// <returns>有效性通过为true，否则为false</returns>
        protected bool CheckStaff(ref Staff staff, StaffType type)
        {
            // Expected header pairs: Cmd is STX1 STX2, Ack is STX2 STX1, Sum is STX3 STX4 and NAck
            // is STX4 STX3, the same pair MakeStaff writes for Res. Any other type falls back to
            // the Cmd pair.
            byte head1 = STX1, head2 = STX2;
            switch (type)
            {
                case StaffType.Cmd:
                    head1 = STX1; head2 = STX2;
                    break;
                case StaffType.Ack:
                    head1 = STX2; head2 = STX1;
                    break;
                case StaffType.Sum:
                    head1 = STX3; head2 = STX4;
                    break;
                case StaffType.NAck:
                    head1 = STX4; head2 = STX3;
                    break;

            }
            // A frame is accepted only when its headers, its device number and its recomputed
            // 10-byte sum all match.
            if (staff.head1 != head1 || staff.head2 != head2 || staff.dn != (UInt16)this.Device.DN
                || staff.sum != this.SumData(staff, StaffSize - 2))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 统计结构体的校验和(staff.sum是最后两字节)
        /// </summary>
        /// <param name="staff">要算出校验和的staff结构体</param>
        /// <param name="size">大小</param>
        /// <returns>校验和</returns>
        protected UInt16 SumData(Staff staff, Int32 size)
        {
            // The struct is serialized at full size, and only its first size bytes are summed.
            byte[] newMap = Utils.StructToBytes(staff, StaffSize);
            return SumData(newMap, size);
        }

        /// <summary>
        /// 统计byte数组的校验和（staff.sum是最后两字节）
        /// </summary>
        /// <param name="buffer">要算出校验和的buffer</param>
        /// <param name="size">大小</param>
        /// <returns>校验和</returns>
        protected UInt16 SumData(byte[] buffer, Int32 size)
        {
            // The sum is unsigned 16-bit and wraps silently; for example, the header bytes 0x55
            // and 0xAA add up to 0x00FF, and totals above 65535 keep only their low 16 bits.
            UInt16 sum = 0;

            for (Int32 i = 0; i < size; i++)
            {
                sum += buffer[i];
            }
            return sum;
        }
        #endregion 2912

        #endregion 类内部函数
    }
}
