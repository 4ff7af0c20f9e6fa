/*
 * Protocol-layer base that pairs a Device with a transport in Comm and gives each device family
 * one place to define its exchanges. Subclasses implement the abstract transfer, command and
 * acknowledge methods that take an explicit timeout. The overloads here only forward to those
 * methods, filling in CommunicationTimeOut or, for the long variants, a fixed 30000 ms. Exchanges
 * that only some protocols have default to failure.
 */
using System;

namespace Velnoro.Devices
{
    /// <summary>
    /// 设备通讯协议层的基类：在ZdCommBase(传输层)之上实现各系列设备的指令、数据与应答
    /// </summary>
    internal abstract class ZdDeviceCommBase
    {
        /// <summary>
        /// 应答类型：0为通讯失败，1为ACK，2为NAK
        /// </summary>
        internal enum ResAckType
        {
            Undefined = 0,
            ResAck = 1,
            ResNAck = 2
        }

        private Device _device;
        private ZdCommBase _comm;
        /// <summary>
        /// Defaults to 10000 ms. The forwarding overloads read it on each call, so a change applies
        /// from the next exchange onward.
        /// </summary>
        private int _communicationTimeOut = 10000;

        /// <summary>
        /// 通讯的设备
        /// </summary>
        public Device Device
        {
            get { return _device; }
            set { _device = value; }
        }

        /// <summary>
        /// 传输层(串口、网络、USB)
        /// </summary>
        public ZdCommBase Comm
        {
            get { return _comm; }
            set { _comm = value; }
        }

        /// <summary>
        /// 通讯超时(毫秒)
        /// </summary>
        public int CommunicationTimeOut
        {
            get { return _communicationTimeOut; }
            set { _communicationTimeOut = value; }
        }

        #region 通讯层相关函数
        //开始通讯
        public abstract int StartComm();
        //结束通讯
        public abstract void ExitComm();
        //匹配串口波特率
        public abstract bool SearchBaudrate();
        //发送数据
        public abstract int SendData(ref byte[] data, int size);
        //接收数据
        public abstract int RecData(ref byte[] data, int size, int timeout);

        /// <summary>
        /// This default ignores inParam and transSize and maps the plain command's success to 1 and
        /// its failure to -1.
        /// </summary>
        public virtual int SendCommand(ZdDeviceCommand cmd, ulong inParam, ulong transSize)
        {
            return SendCommand(cmd) ? 1 : -1;
        }

        public abstract bool SendCommand(ZdDeviceCommand cmd, int timeout);

        public virtual bool SendCommand(ZdDeviceCommand cmd)
        {
            // Every command sent without an explicit timeout passes through here, so subclasses
            // only need to implement the timed overload.
            return SendCommand(cmd, CommunicationTimeOut);
        }

        public virtual int RecData(ref byte[] data, int size)
        {
            return RecData(ref data, size, CommunicationTimeOut);
        }

        //长超时接收数据
        public virtual int RecData1(ref byte[] data, int size)
        {
            return RecData(ref data, size, 30000);
        }

        public virtual int SendBigData(ref byte[] data, int size)
        {
            // By default a large block goes out in one SendData call unless a subclass overrides
            // this method.
            return SendData(ref data, size);
        }

        public virtual int RecBigData(ref byte[] data, int size, int indexTimeout)
        {
            // Only an indexTimeout of 1 selects the long 30000 ms wait; 0 and every other value
            // use CommunicationTimeOut.
            return RecData(ref data, size, indexTimeout == 1 ? 30000 : CommunicationTimeOut);
        }

        public virtual int RecBigData(ref byte[] data, int size)
        {
            return RecBigData(ref data, size, 0);
        }

        //长超时接收大数据
        public virtual int RecBigData1(ref byte[] data, int size)
        {
            return RecBigData(ref data, size, 1);
        }

        public abstract ResAckType ReceiveAck(ref ulong data, int timeout);

        public virtual ResAckType ReceiveAck(ref ulong data)
        {
            return ReceiveAck(ref data, CommunicationTimeOut);
        }

        //以下三个交换只有部分协议才有(SendAck: ZD3000; RecExeResult: ZD100; UploadSoundData: ZD2911)，其他协议返回失败
        public virtual bool SendAck(uint ack)
        {
            return false;
        }

        //接收指令执行结果：返回1表示收到有效结果
        public virtual int RecExeResult(ref ulong ret, ref ulong outParam)
        {
            return -1;
        }

        public virtual int UploadSoundData(int soundType, int offSet, byte[] buffer)
        {
            return -1;
        }

        //关闭传输层，保留Comm以便再次打开
        public virtual void CommClose()
        {
            if (Comm != null) Comm.Close();
        }

        //唤醒设备
        public virtual bool ComWakeUp()
        {
            // With no transport set, this returns false without trying to wake the device.
            return Comm != null && Comm.WakeupMachine();
        }
        #endregion
    }
}
