/*
 * Provides a serial-port transport for a device. Open sets the port from the device's port number
 * and baud rate (8 data bits, one stop bit, no parity, RTS on, 500 ms timeouts) and opens it.
 * SendData writes in chunks of at most 1024 bytes. RecvData reads until the requested count
 * arrives or no data comes within the caller's timeout. Both update CommunicationPercent as bytes
 * move, and Close drops the port so the next Open builds a fresh one.
 */
using System;
using System.IO.Ports;

namespace Velnoro.Devices
{
    //Summary:   串口通讯类
    class Zd3000CommSerial : ZdCommBase
    {

        #region 字段
        private SerialPort _serialPort = new SerialPort();
        private const int SerialTimeout = 500; //串口通讯超时时间

        #endregion
        #region 重写方法


        public override void Close()
        {
            //关闭串口
            if (_serialPort != null)
            {
                _serialPort.Close();
            }
            _serialPort = null;
        }


        private void InitSerialPort()
        {
            //初始化串口
            _serialPort.PortName = "COM" + this.Device.SerialPort.ToString();
            _serialPort.BaudRate = this.Device.Baudrate;
            _serialPort.DataBits = 8;
            _serialPort.StopBits = StopBits.One;
            _serialPort.Parity = Parity.None;
            _serialPort.RtsEnable = true;
            _serialPort.ReadTimeout = SerialTimeout;
            _serialPort.WriteTimeout = SerialTimeout;
        }
        
        public override bool Open()
        {
            //打开串口
            bool returnValue = false;
            if (_serialPort == null)
                _serialPort = new SerialPort();
            InitSerialPort();
            try
            {
                _serialPort.Open();
                returnValue = true;
            }
            catch
            {
                // Any exception from opening is swallowed and reported only as false.
                returnValue = false;
            }
            return returnValue;
        }

        
        public override int SendData(ref byte[] buffer, int size,int timeout)
        {
            //发送数据
            int iBytesSent = 0;
            byte[] bCommBuffer = buffer;
            int iBuffOffset = 0;

            int iBytesRemaining = size;
            int totlaLength = iBytesRemaining;
            DateTime lastTime = DateTime.Now;
            // The timeout counts from the last progress, not from the start, because lastTime
            // resets after each chunk; 2500 bytes go out as 1024, 1024 and 452.
            while (iBytesRemaining != 0 && (DateTime.Now - lastTime).TotalMilliseconds < timeout)
            {
                int X = iBytesRemaining > 1024 ? 1024 : iBytesRemaining;
                _serialPort.Write(bCommBuffer, iBuffOffset, X);//发送数据
                iBuffOffset += X;
                iBytesRemaining -= X;
                iBytesSent += X;
                if (X > 0)
                    lastTime = DateTime.Now;
                else
                    break;
                CommunicationPercent = ((double)iBytesSent / (double)totlaLength) * 100.0;
            }

            return iBytesSent;
        }

        
        public override int RecvData(ref byte[] buffer, int size,int timeout)
        {
            //接收数据
            byte[] bData = new byte[size];
            int iBuffOffset = 0;
            int iBytesRemaining = size;//需要接收的数据长度 

            int totlaLength = iBytesRemaining;
            int iBytesReceived = 0;
            DateTime lastTime = DateTime.Now;
           
            while (iBytesRemaining != 0 && (DateTime.Now - lastTime).TotalMilliseconds < timeout)
            {
                int X = 0;
                try
                {
                    // Read returns whatever has arrived, up to the remaining count; a 500 ms port
                    // timeout leaves X at 0, so waiting continues until the caller's timeout
                    // passes with no new byte.
                    X = _serialPort.Read(bData, iBuffOffset, iBytesRemaining);//接收数据
                }
                catch (TimeoutException)
                {
                    //串口500ms内无数据，继续等待到调用者的超时时间
                }
                iBuffOffset += X;
                iBytesRemaining -= X;
                iBytesReceived += X;
                if (X > 0)
                    lastTime = DateTime.Now;
                // For example, 50 of 200 bytes received gives 25 percent.
                CommunicationPercent = ((double)iBytesReceived / (double)totlaLength) * 100.0;
            }

            // The caller's array is replaced by one of length size even if fewer bytes arrived;
            // the return value says how many are valid.
            buffer = bData;
            return iBytesReceived;
        }
        #endregion
    }
}
