/*
 * Provides a serial-port transport that opens a COM port from the device's settings and moves data
 * in timed loops. Writes go in chunks of up to 1024 bytes and reads accept whatever the port
 * returns. In both directions the timeout restarts after each bit of progress and
 * CommunicationPercent is updated, and the byte count actually moved is returned.
 */
using System;
using System.IO.Ports;

namespace Velnoro.Devices
{
    internal class Zd2911CommSerial : ZdCommBase
    {
        #region 变量
        /// <summary>
        /// This value is only the initial read and write timeout; SendData and RecvData overwrite
        /// them with their own timeout argument.
        /// </summary>
        private const Int32 SerialTimeout = 5000; // 5 second.

        private SerialPort serialPort;
        #endregion

        #region 私有函数
        /// <summary>
        /// A new SerialPort is built on every Open, named "COM" plus the device's port number, with
        /// 8 data bits, one stop bit, no parity and RTS raised.
        /// </summary>
        private void InitSerialPort()
        {
            serialPort = new SerialPort();

            serialPort.PortName = "COM" + this.Device.SerialPort.ToString();
            serialPort.BaudRate = this.Device.Baudrate; ;
            serialPort.DataBits = 8;
            // One stop bit.
            serialPort.StopBits = StopBits.One;
            // No parity.
            serialPort.Parity = Parity.None;
            // Hardware control.
            serialPort.RtsEnable = true;
            // Set the receive and send timeout.
            serialPort.ReadTimeout = SerialTimeout;
            serialPort.WriteTimeout = SerialTimeout;
        }
        #endregion


        public override void Close()
        {
            if (null != serialPort)
            {
                serialPort.Close();
            }
            serialPort = null;
        }

        /// <summary>
        /// Returns true only when this call opened the port; an exception while opening gives
        /// false.
        /// </summary>
        public override Boolean Open()
        {
            Boolean res = false;
            InitSerialPort(); 
            try
            {
                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                    res = true;
                }
            }
            catch
            {
                res = false;
            }

            return res;
        }

        public override Int32 SendData(ref byte[] buffer, Int32 size, Int32 timeout)
        {
            System.Threading.Thread.Sleep(5);
            Int32 currentLen = 0;
            // The write timeout is set to the caller's timeout, and the loop below uses the same
            // value as a stall limit.
            serialPort.WriteTimeout = timeout; //after  this function，when you receive data，you must reassign the value of "serialPort.ReadTimeout"
            byte[] sendBuffer = buffer;
            int off = 0;
            int length = size;
            int total = length;

            DateTime nowTime = DateTime.Now;

            // The clock restarts after each successful chunk, so timeout limits the time without
            // progress, not the total transfer time.
            while (length != 0 && ((DateTime.Now - nowTime).TotalMilliseconds < timeout))
            {
                int tryBytes = (length > 1024 ? 1024 : length);
                try
                {
                    serialPort.Write(sendBuffer, off, tryBytes);
                }
                catch
                {
                    // A write exception, including a write timeout, ends the loop, and the bytes
                    // sent so far are returned.
                    break;
                }
                off += tryBytes;
                length -= tryBytes;
                currentLen += tryBytes;
                if (tryBytes > 0)
                    nowTime = DateTime.Now;
                else
                    break;
                this.CommunicationPercent = ((double)currentLen / (double)total) * 100.0;
            }
            return currentLen;
        }

        public override Int32 RecvData(ref byte[] buffer, Int32 size, Int32 timeout)
        {
            System.Threading.Thread.Sleep(5);
            serialPort.ReadTimeout = timeout;
            // A new array of exactly size bytes replaces the caller's buffer, even on a short
            // read.
            byte[] recvBuffer = new byte[size];
            int off = 0;
            int length = size;
            Int32 total = length;
            Int32 currentLen = 0;
            DateTime nowTime = DateTime.Now;

            while (length != 0 && ((DateTime.Now - nowTime).TotalMilliseconds < timeout))
            {
                Int32 tryBytes = 0;
                try
                {
                    // Read may return fewer bytes than asked; the loop continues until size bytes
                    // arrive or no progress is made within the timeout.
                    tryBytes = serialPort.Read(recvBuffer, off, length);
                }
                catch
                {
                    break;
                }
                off += tryBytes;
                length -= tryBytes;
                currentLen += tryBytes;
                if (tryBytes > 0)
                    nowTime = DateTime.Now;
                this.CommunicationPercent = ((double)currentLen / (double)total) * 100.0;
            }
            buffer = recvBuffer;

            return currentLen;
        }
    }
}
