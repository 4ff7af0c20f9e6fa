using System;
using System.Runtime.InteropServices;
using System.Net;

namespace Velnoro.Devices
{
    /// <summary>
    /// Represents a event argument instance of ReceiveHandlerExt.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("8C77333A-B46C-4258-87D7-EFD6025579E0")]
    public class ReceiveEventArgExt : System.EnterpriseServices.ServicedComponent,IReceiveEventArgExt
    {
        // Properties
        /// <summary>
        /// Gets a receiving <see cref="RecordExt"/> instance.
        /// </summary>
        /// <value>The record.</value>
        /// <remarks>If you want to use this event properly, you'd better to set monitor mode to UDP mode/hybrid mode by property <see cref="Monitor.Mode"/> of a <see cref="Monitor"/>().</remarks>
        public RecordExt record { get; set; }
        /// <summary>
        /// Gets host IP address.
        /// </summary>
        /// <value>The end point.</value>
        /// <remarks>If you want to use this event properly, you'd better to set monitor mode to UDP mode/hybrid mode by property <see cref="Monitor.Mode"/> of a <see cref="Monitor"/>(),
        /// and open listen mode by <see cref="Zd2911Listener.OpenListen(Monitor)"/>.</remarks>
        public IPEndPoint endPoint { get; set; }
    }
}
