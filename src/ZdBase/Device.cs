/*
 * Mutable settings object for one device. It holds identity (DN, SerialNumber, Model, Label), a
 * Password, and the parameters for either a serial link (SerialPort, Baudrate) or a network link
 * (IpAddress, IpPort). Zd100CommSerial reads SerialPort and Baudrate from the Device assigned to
 * its ZdCommBase.Device property when it opens the port. The properties only store values, and
 * nothing here checks that they fit the chosen CommunicationType.
 */
namespace Velnoro.Devices
{
    public class Device
    {
        private int _dn;
        private string _sn;
        private string _model;
        /// <summary>
        /// Passed unchanged to SerialPort.BaudRate, which throws for zero or negative values when
        /// Zd100CommSerial applies its settings.
        /// </summary>
        private int _baudrate;
        /// <summary>
        /// Holds a port number, not a name: Zd100CommSerial builds the name as "COM" plus this
        /// value, so 3 opens COM3.
        /// </summary>
        private int _serialPort;
        private string _password;
        private int _ipPort;
        private string _ipAddress;
        private string _label;
        private int _connect = 0;
        /// <summary>
        /// String properties stay null until set.
        /// </summary>
        public Device()
        {
        }

        public int DN
        {
            get
            {
                return _dn;
            }
            set
            {
                _dn = value;
            }
        }

        public string SerialNumber
        {
            get
            {
                return _sn;
            }
            set
            {
                _sn = value;
            }
        }

        public string Model
        {
            get
            {
                return _model;
            }
            set
            {
                _model = value;
            }
        }

        private CommunicationType _communicationType;
        public CommunicationType CommunicationType
        {
            get { return _communicationType; }
            set { _communicationType = value; }
        }

        public int Baudrate
        {
            get
            {
                return _baudrate;
            }
            set
            {
                _baudrate = value;
            }
        }

        public int SerialPort
        {
            get
            {
                return _serialPort;
            }
            set
            {
                _serialPort = value;
            }
        }

        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
            }
        }

        public int IpPort
        {
            get
            {
                return _ipPort;
            }
            set
            {
                _ipPort = value;
            }
        }

        public string IpAddress
        {
            get
            {
                return _ipAddress;
            }
            set
            {
                _ipAddress = value;
            }
        }

        public string Label
        {
            get
            {
                return _label;
            }
            set
            {
                _label = value;
            }
        }

        public int ConnectionModel
        {
            get
            {
                return _connect;
            }
            set
            {
                _connect = value;
            }
        }
    }
}
