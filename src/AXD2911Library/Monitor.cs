using System;
using System.Runtime.InteropServices;

namespace Velnoro.Devices
{
    /// <summary>
    /// Represents a class that supplies UDP & serial port communication information between host and device(s).
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("5B0E6A2C-8F1D-4C67-9A3E-2D7B41C9E805")]
    public class Monitor : System.EnterpriseServices.ServicedComponent, IMonitor
    {
        /// <summary>
        /// Gets or sets the monitor mode.
        /// </summary>
        public int Mode { get; set; }

        /// <summary>
        /// Gets or sets host IP address.
        /// </summary>
        public string UDPAddress { get; set; }

        /// <summary>
        /// Gets or sets host UDP port.
        /// </summary>
        public int UDPPort { get; set; }

        /// <summary>
        /// Gets or sets serial port number within host.
        /// </summary>
        public int SerialPort { get; set; }

        /// <summary>
        /// Gets or sets serial baudrate.
        /// </summary>
        public int SerialBaudRate { get; set; }
    }
}
