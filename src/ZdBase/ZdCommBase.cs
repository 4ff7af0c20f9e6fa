/*
 * Abstract transport that concrete links such as Zd100CommSerial implement with Open, Close and
 * timed SendData and RecvData. The two-argument overloads fix the timeout at 10000 ms for SendData
 * and RecvData and 30000 ms for RecvData1. Progress flows through CommunicationPercent, whose
 * setter raises the static PercentChanged event with the instance as sender and null event args,
 * so every handler hears every instance.
 */
using System;

namespace Velnoro.Devices
{
    public abstract class ZdCommBase
    {
        private Device _device;
        private int cmdLen;

        public ZdCommBase()
        {
        }

        public Device Device
        {
            get
            {
                return _device;
            }
            set
            {
                _device = value;
            }
        }

        public abstract void Close();

        public abstract bool Open();

        public virtual int SendData(ref byte[] buffer, int size)
        {
            return SendData(ref buffer, size, 10000);
        }

        public abstract int SendData(ref byte[] buffer, int size, int timeout);

        public virtual int RecvData(ref byte[] buffer, int size)
        {
            return RecvData(ref buffer, size, 10000);
        }
        public virtual int RecvData1(ref byte[] buffer, int size)
        {
            return RecvData(ref buffer, size, 30000);
        }

        public abstract int RecvData(ref byte[] buffer, int size, int timeout);
        

        /// <summary>
        /// Returns false unless a subclass overrides it; Zd100CommSerial does not.
        /// </summary>
        public virtual bool WakeupMachine()
        {
            return false;
        }

        public int CmdLen
        {
            get { return cmdLen; }
            set { cmdLen = value; }
        }

        private double _communicationPercent = 0;

        public double CommunicationPercent
        {
            get
            {
                return _communicationPercent;
            }
            // Every assignment raises the event, even when the value is unchanged.
            set
            {
                _communicationPercent = value;
                OnPercentChanged(this);
            }
        }

        public static event EventHandler PercentChanged;
        protected static void OnPercentChanged(ZdCommBase zdBase)
        {
            if (PercentChanged != null)
            {
                PercentChanged(zdBase, null);
            }
        }
    }
}
