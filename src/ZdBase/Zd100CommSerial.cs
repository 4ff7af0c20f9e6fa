/*
 * Serial-port transport for ZdCommBase, built on System.IO.Ports.SerialPort. Open reads the port
 * number and baud rate from the assigned Device, fixes 8 data bits, one stop bit, no parity, RTS
 * on and 2000 ms read and write timeouts, and tries to open twice before reporting false. SendData
 * and RecvData need a prior successful Open. Both loop until the requested byte count is done or
 * no progress has been made for the given timeout, and both push progress into
 * CommunicationPercent, which raises the shared PercentChanged event.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace Velnoro.Devices
{
    internal class Zd100CommSerial : ZdCommBase
    {
        private const int SerialTimeout = 2000;

        private SerialPort _serialPort;

        public override void Close()
        {
            // Does nothing when Open was never called.
            if (_serialPort != null)
            {
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                    Thread.Sleep(50);
                }

                _serialPort.Dispose();
            }
        }

        /// <summary>
        /// Reads Device, so ZdCommBase.Device must be assigned before Open; otherwise this throws
        /// NullReferenceException.
        /// </summary>
        private void InitSerialPort()
        {
            _serialPort.PortName = "COM" + Device.SerialPort.ToString();
            _serialPort.BaudRate = Device.Baudrate;
            _serialPort.DataBits = 8;
            _serialPort.StopBits = StopBits.One;
            _serialPort.Parity = Parity.None;
            _serialPort.RtsEnable = true;
            _serialPort.ReadTimeout = SerialTimeout;
            _serialPort.WriteTimeout = SerialTimeout;
        }

        public override bool Open()
        {
            bool opened = false;
            if (_serialPort != null)
            {
                // PortName cannot be changed while the port is open, so an open port is closed
                // before InitSerialPort reapplies the settings.
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                    Thread.Sleep(50);
                }
            }
            if (_serialPort == null) _serialPort = new SerialPort();
            InitSerialPort();

            try
            {
                if (!_serialPort.IsOpen)
                {
                    Thread.Sleep(50);
                    _serialPort.Open();
                }

                opened = true;
            }
            catch
            {
                // Any failure of the first attempt closes the port if it opened, reapplies the
                // settings and retries once; a second failure is swallowed and reported as false.
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                    Thread.Sleep(50);
                }

                InitSerialPort();

                try
                {
                    if (!_serialPort.IsOpen)
                    {
                        Thread.Sleep(50);
                        _serialPort.Open();
                    }

                    opened = true;
                }
                catch
                {
                    opened = false;
                }
            }

            return opened;
        }

        public override int SendData(ref byte[] buffer, int size, int timeout)
        {
            Thread.Sleep(10);

            int sentBytes = 0;
            byte[] buf = buffer;
            int index = 0;
            int size2Send = size;
            int totalSize = size2Send;

            DateTime dt = DateTime.Now;

            while (size2Send != 0 && (DateTime.Now - dt).TotalMilliseconds < timeout)
            {
                // Writes at most 1024 bytes per call; 2500 bytes go out as 1024, 1024 and 452,
                // reporting 40.96, 81.92 and 100 percent.
                int sentBufferSize = size2Send > 1024 ? 1024 : size2Send;
                // Each Write blocks up to WriteTimeout, and a TimeoutException from it is not
                // caught here.
                _serialPort.Write(buf, index, sentBufferSize);
                index += sentBufferSize;
                size2Send -= sentBufferSize;
                sentBytes += sentBufferSize;

                if (sentBufferSize > 0) dt = DateTime.Now;
                else break;

                CommunicationPercent = ((double)sentBytes / (double)totalSize) * 100.0;
            }

            return sentBytes;
        }

        public override int RecvData(ref byte[] buffer, int size, int timeout)
        {
            Thread.Sleep(10);
            // A new array of size bytes replaces the caller's buffer on return, even when fewer
            // bytes arrived, so check the returned count.
            byte[] buf = new byte[size];

            int index = 0;
            int size2rcv = size;
            int totalSize = size2rcv;
            int rcvBytes = 0;

            DateTime dt = DateTime.Now;

            while (size2rcv != 0 && (DateTime.Now - dt).TotalMilliseconds < timeout)
            {
                // Read returns whatever has arrived, up to the remaining count, and throws
                // TimeoutException after 2000 ms with no data; that exception is not caught here.
                int rcvBufferSize = _serialPort.Read(buf, index, size2rcv);
                index += rcvBufferSize;
                size2rcv -= rcvBufferSize;
                rcvBytes += rcvBufferSize;

                if (rcvBufferSize > 0) dt = DateTime.Now;

                CommunicationPercent = ((double)rcvBytes / (double)totalSize) * 100.0;
            }

            buffer = buf;

            return rcvBytes;
        }
    }
}
