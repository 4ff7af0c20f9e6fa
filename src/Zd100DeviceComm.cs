using System;

namespace Velnoro.Devices
{
    /// <summary>
    /// ZD100系列(ZD100/ZD101及其V2型号ZD2910/ZD2912/ZDS300)的设备通讯类
    /// </summary>
    /// <remarks>
    /// The ZD100 protocol as Zd100Connection uses it (Staff conventions of Zd3000DeviceComm, no encryption).
    /// Every field is little-endian; DN = (UInt16)Device.DN; every packet ends with ChkSum = UInt16 sum of all
    /// the bytes before it (header and data alike).
    ///   Command (host -> device, 14 bytes): 55 AA | DN | u16 Command | u16 InParam | u32 Param | ChkSum
    ///   Ack     (8 bytes, CommandAck):      AA 55 | DN | u16 Response (0 = ACK, other = NAK) | ChkSum
    ///   Result  (device -> host, 14 bytes, CommandRes): A5 5A | DN | u16 Reserved (0) | u16 Ret | u32 OutParam | ChkSum
    ///   Data    (either way, 8 + n + 2 bytes): 5A A5 | DN | u32 n | n bytes | ChkSum
    /// SendCommand(cmd, a, b): a Command (InParam = a truncated to 16 bits, Param = b to 32 bits), answered by the
    ///   device's Ack; returns 1 on ACK. The device NAKs a packet with a bad head, DN or checksum, any command
    ///   before the login, and a command it does not know.
    /// RecExeResult(ret, out): one Result; ret = Ret (0 = failed), out = OutParam; returns 1.
    /// SendData / RecData(n): one Data frame of exactly n bytes, not answered (the Result that follows tells).
    /// SendBigData / RecBigData(n): n bytes in Data frames of ChunkSize bytes, the last one shorter (empty when n is
    ///   a multiple of ChunkSize); the receiver answers each frame with an Ack; a NAK ends the transfer at both
    ///   ends (the host NAKs a bad frame or one that does not fit n; the device then sends no Result).
    /// What follows a command (Results and Data frames, in which order) is each Zd100Connection call's own sequence.
    /// Login (StartComm): opens the transport of Device.CommunicationType (one connection from Open to Close), then
    ///   Command 0x52 InternalCheckDevicePassword with Param = low 32 bits of the password, Ack, then Result:
    ///   Ret 1 and OutParam = model code (StartComm returns it, 1 for 0), or Ret 0 for a wrong password (-1).
    /// Returns: 1 = done; 0 = no (or a short) answer within the timeout, -1 = a bad or refused answer.
    /// No method throws.
    /// </remarks>
    internal class Zd100DeviceComm : ZdDeviceCommBase
    {
        #region 变量
        /// <summary>
        /// 大数据每包的字节数
        /// </summary>
        internal const int ChunkSize = 4096;

        private const int CommandSize = 14;
        private const int AckSize = 8;
        private const int ResultSize = 14;
        private const int DataHeadSize = 8;
        #endregion

        #region 通讯层相关函数
        /// <summary>
        /// 打开通讯并用密码登录
        /// </summary>
        /// <returns>设备型号代码；0为通讯失败，负数为设备拒绝(密码错误)</returns>
        public override int StartComm()
        {
            // Comm is created only once. A later change of CommunicationType keeps the first
            // transport.
            if (Comm == null)
            {
                switch (Device.CommunicationType)
                {
                    case CommunicationType.Serial:
                        Comm = new Zd100CommSerial();
                        break;
                    case CommunicationType.Tcp:
                        Comm = new Zd100CommTcp();
                        break;
                    case CommunicationType.Usb:
                        Comm = new Zd100CommUsb();
                        break;
                    default:
                        // An unknown transport type fails with 0 without opening anything.
                        return 0;
                }
            }
            int res = 0;
            try
            {
                Comm.Device = Device;
                if (Comm.Open())
                {
                    ulong ret = 0, model = 0;
                    res = SendCommand(ZdDeviceCommand.InternalCheckDevicePassword, 0, Utils.GetUPassword(Device.Password));
                    if (res == 1) res = RecExeResult(ref ret, ref model);
                    // 设备返回0的时候也是通讯成功，此时取1
                    if (res == 1 && ret != 0) return model == 0 ? 1 : (int)model;
                }
            }
            catch (Exception)
            {
            }
            ExitComm();
            // Any non-zero res here, meaning a NAK or Ret 0 for a wrong password, becomes -1. The
            // transport is closed on every failed login.
            return res == 0 ? 0 : -1;
        }

        /// <summary>
        /// 关闭通讯
        /// </summary>
        public override void ExitComm()
        {
            try
            {
                if (Comm != null) Comm.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 匹配串口波特率：依次以各波特率登录
        /// </summary>
        public override bool SearchBaudrate()
        {
            foreach (int baudrate in new int[] { 9600, 19200, 38400, 57600, 115200 })
            {
                // Device.Baudrate is left at the last rate tried, so it stays 115200 when none
                // works. On success the connection stays open.
                Device.Baudrate = baudrate;
                // A refused login (-1) also moves on to the next rate.
                if (StartComm() > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// 发送指令并接收ACK
        /// </summary>
        public override int SendCommand(ZdDeviceCommand cmd, ulong inParam, ulong transSize)
        {
            return Command(cmd, inParam, transSize, CommunicationTimeOut);
        }

        public override bool SendCommand(ZdDeviceCommand cmd, int timeout)
        {
            // Both parameters are sent as 0.
            return Command(cmd, 0, 0, timeout) == 1;
        }

        /// <summary>
        /// 接收指令执行结果
        /// </summary>
        /// <param name="ret">设备返回值(0为失败)</param>
        /// <param name="outParam">输出参数</param>
        /// <returns>1表示收到有效结果</returns>
        public override int RecExeResult(ref ulong ret, ref ulong outParam)
        {
            byte[] res = Read(ResultSize, CommunicationTimeOut);
            if (res == null) return 0;
            if (!CheckPacket(res, 0xA5, 0x5A, ResultSize)) return -1;
            // The reserved field at offset 4 is not checked.
            ret = BitConverter.ToUInt16(res, 6);
            outParam = BitConverter.ToUInt32(res, 8);
            return 1;
        }

        /// <summary>
        /// 发送一个数据包(恰好size字节)
        /// </summary>
        public override int SendData(ref byte[] data, int size)
        {
            // Only the first size bytes are sent; data may be longer.
            if (data == null || size < 0 || size > data.Length) return -1;
            return SendFrame(data, 0, size) ? 1 : 0;
        }

        /// <summary>
        /// 接收一个数据包(恰好size字节)
        /// </summary>
        public override int RecData(ref byte[] data, int size, int timeout)
        {
            byte[] frame = null;
            int res = RecFrame(ref frame, size, size, timeout);
            // On failure the caller's buffer is left as it was.
            if (res == 1) data = frame;
            return res;
        }

        /// <summary>
        /// 分包发送大数据，每包等待ACK
        /// </summary>
        public override int SendBigData(ref byte[] data, int size)
        {
            if (data == null || size < 0 || size > data.Length) return -1;
            int offset = 0;
            while (true)
            {
                int length = Math.Min(ChunkSize, size - offset);
                if (!SendFrame(data, offset, length)) return 0;
                ulong response = 0;
                ResAckType ack = ReceiveAck(ref response, CommunicationTimeOut);
                // A garbled Ack reads as Undefined and counts like no answer (0); only a
                // well-formed NAK gives -1.
                if (ack != ResAckType.ResAck) return ack == ResAckType.Undefined ? 0 : -1;
                offset += length;
                // The loop ends only on a frame shorter than ChunkSize, so a size that is a
                // multiple of it ends with an empty frame. For example, 8192 is sent as 4096, 4096
                // and 0.
                if (length < ChunkSize) return 1;
            }
        }

        /// <summary>
        /// 分包接收大数据，每包回复ACK(不符则NAK)
        /// </summary>
        /// <param name="indexTimeout">1为长超时</param>
        public override int RecBigData(ref byte[] data, int size, int indexTimeout)
        {
            // Each frame, not the whole transfer, gets the 30000 timeout.
            int timeout = indexTimeout == 1 ? 30000 : CommunicationTimeOut;
            // A negative size gives an empty buffer, and its first frame is then refused.
            byte[] all = new byte[Math.Max(size, 0)];
            int offset = 0;
            while (true)
            {
                byte[] frame = null;
                // Min 0 admits the empty closing frame; max is what is still missing, so an
                // oversized frame is refused.
                int res = RecFrame(ref frame, 0, Math.Min(ChunkSize, size - offset), timeout);
                // A frame shorter than ChunkSize is the last one, so it must bring offset exactly
                // to size or the transfer is short. For example, size 10000 arrives as 4096, 4096
                // and 1808.
                if (res == 1 && frame.Length < ChunkSize && offset + frame.Length != size) res = -1;
                if (res != 1)
                {
                    // Only a bad frame is NAKed; after a timeout nothing is sent, since the device
                    // may not be listening.
                    if (res == -1) SendAck(1);
                    return res;
                }
                // The frame is acknowledged before it is stored; if the ACK cannot be written, the
                // transfer fails with 0.
                if (!SendAck(0)) return 0;
                Array.Copy(frame, 0, all, offset, frame.Length);
                offset += frame.Length;
                if (frame.Length < ChunkSize) break;
            }
            data = all;
            return 1;
        }

        /// <summary>
        /// 发送ACK(0)或NAK(非0)
        /// </summary>
        public override bool SendAck(uint ack)
        {
            byte[] packet = Packet(0xAA, 0x55, AckSize);
            // Only the low 16 bits are sent, so an ack of 0x10000 goes out as 0, which is an ACK.
            Array.Copy(BitConverter.GetBytes((UInt16)ack), 0, packet, 4, 2);
            return Write(Seal(packet));
        }

        /// <summary>
        /// 接收ACK
        /// </summary>
        /// <param name="data">Response(0为ACK)</param>
        /// <returns>0为通讯失败，1为ACK，2为NAK</returns>
        public override ResAckType ReceiveAck(ref ulong data, int timeout)
        {
            byte[] packet = Read(AckSize, timeout);
            if (packet == null || !CheckPacket(packet, 0xAA, 0x55, AckSize)) return ResAckType.Undefined;
            data = BitConverter.ToUInt16(packet, 4);
            return data == 0 ? ResAckType.ResAck : ResAckType.ResNAck;
        }
        #endregion

        #region 类内部函数
        private int Command(ZdDeviceCommand cmd, ulong inParam, ulong param, int timeout)
        {
            byte[] packet = Packet(0x55, 0xAA, CommandSize);
            Array.Copy(BitConverter.GetBytes((UInt16)cmd), 0, packet, 4, 2);
            // InParam keeps only 16 bits, so 0x12345 is sent as 0x2345. Param keeps only 32 bits.
            Array.Copy(BitConverter.GetBytes((UInt16)inParam), 0, packet, 6, 2);
            Array.Copy(BitConverter.GetBytes((UInt32)param), 0, packet, 8, 4);
            if (!Write(Seal(packet))) return 0;
            ulong response = 0;
            ResAckType ack = ReceiveAck(ref response, timeout);
            return ack == ResAckType.ResAck ? 1 : ack == ResAckType.ResNAck ? -1 : 0;
        }

        private bool SendFrame(byte[] data, int offset, int length)
        {
            // A full chunk makes a 4106-byte frame: 8 header, 4096 data and 2 checksum.
            byte[] frame = Packet(0x5A, 0xA5, DataHeadSize + length + 2);
            Array.Copy(BitConverter.GetBytes((UInt32)length), 0, frame, 4, 4);
            Array.Copy(data, offset, frame, DataHeadSize, length);
            return Write(Seal(frame));
        }

        //接收一个数据包，长度须在[min,max]之内
        private int RecFrame(ref byte[] data, int min, int max, int timeout)
        {
            byte[] head = Read(DataHeadSize, timeout);
            if (head == null) return 0;
            uint length = BitConverter.ToUInt32(head, 4);
            // With a bad head the length cannot be trusted, so nothing is skipped to
            // resynchronise.
            if (head[0] != 0x5A || head[1] != 0xA5 || BitConverter.ToUInt16(head, 2) != (UInt16)Device.DN) return -1;
            if (length < min || length > max)
            {
                Read((int)length + 2, timeout); //丢弃该包的其余部分，保持与设备同步
                return -1;
            }
            byte[] rest = Read((int)length + 2, timeout);
            if (rest == null) return 0;
            // The checksum spans header and data, so the frame is rebuilt whole before checking.
            byte[] frame = new byte[DataHeadSize + rest.Length];
            head.CopyTo(frame, 0);
            rest.CopyTo(frame, DataHeadSize);
            if (!CheckPacket(frame, 0x5A, 0xA5, frame.Length)) return -1;
            data = new byte[length];
            Array.Copy(rest, data, (int)length);
            return 1;
        }

        private byte[] Packet(byte head1, byte head2, int size)
        {
            byte[] packet = new byte[size];
            packet[0] = head1;
            packet[1] = head2;
            Array.Copy(BitConverter.GetBytes((UInt16)Device.DN), 0, packet, 2, 2);
            return packet;
        }

        /// <summary>
        /// 校验和：之前所有字节之和
        /// </summary>
        internal static UInt16 Sum(byte[] buffer, int size)
        {
            UInt16 sum = 0;
            // UInt16 addition wraps modulo 65536. For example, 300 bytes of 0xFF sum to 76500,
            // stored as 10964.
            for (int i = 0; i < size; i++)
                sum += buffer[i];
            return sum;
        }

        private static byte[] Seal(byte[] packet)
        {
            // The checksum covers every byte before it, so all fields must be filled before
            // sealing.
            Array.Copy(BitConverter.GetBytes(Sum(packet, packet.Length - 2)), 0, packet, packet.Length - 2, 2);
            return packet;
        }

        private bool CheckPacket(byte[] packet, byte head1, byte head2, int size)
        {
            return packet[0] == head1 && packet[1] == head2 && BitConverter.ToUInt16(packet, 2) == (UInt16)Device.DN
                && BitConverter.ToUInt16(packet, size - 2) == Sum(packet, size - 2);
        }

        private bool Write(byte[] buffer)
        {
            try
            {
                // Success means the whole buffer was written.
                return Comm != null && Comm.SendData(ref buffer, buffer.Length, CommunicationTimeOut) == buffer.Length;
            }
            catch (Exception)
            {
                return false;
            }
        }

        //读取恰好size字节，超时或断开返回null
        private byte[] Read(int size, int timeout)
        {
            try
            {
                byte[] buffer = new byte[size];
                // A short read counts as failure and its bytes are dropped.
                if (Comm != null && Comm.RecvData(ref buffer, size, timeout) == size) return buffer;
            }
            catch (Exception)
            {
            }
            return null;
        }
        #endregion
    }
}
