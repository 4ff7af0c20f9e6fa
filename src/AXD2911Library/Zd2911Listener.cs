using System;
using System.Runtime.InteropServices;

namespace Velnoro.Devices
{
    /// <summary>
    /// The callback(event) delegate for monitor slog records.
    /// </summary>
    /// <param name="sender"><see cref="Zd2911Listener"/> instance who contains this event.</param>
    /// <param name="e">Event arguments <see cref="ReceiveEventArgExt"/>.</param>
    public delegate void ReceiveHandlerExt(object sender, ReceiveEventArgExt e);


    /// <summary>
    /// Represents a class that controls the monitor to listen for slog records.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("F4DC2752-B340-4371-811F-5FFF33EF45F5")]
    public class Zd2911Listener : System.EnterpriseServices.ServicedComponent, IZd2911Listener
    {
        // Fields
        private Zd2911Monitor monitor;




        // Events
        /// <summary>
        /// Occurs when slog record has been received.
        /// </summary>
        public event ReceiveHandlerExt ReceiveHandlerExt;


        // Methods
        /// <summary>
        /// Opens listen activity.
        /// </summary>
        /// <param name="m">A <see cref="Monitor"/> instance supplies UDP & serial port communication information between host and device(s).</param>
        /// <returns>This method returns <c>true</c> , or <c>false</c> with the operation result.</returns>
        public bool OpenListen(Monitor m)
        {
            // The monitor is built once, from the first Monitor argument. CloseListen resets it,
            // so the next open uses the new settings.
            if (monitor == null)
                monitor = Zd2911Monitor.CreateZd2911Monitor(m);
            bool result = monitor.OpenListen();
            // The handler is attached on every successful open. Calling OpenListen twice without
            // CloseListen attaches it twice to the same monitor, and each record is then raised
            // twice.
            if (result)
                monitor.ReceiveHandler += new ReceiveHandler(monitor_ReceiveHandler);
            return result;
        }

        private void monitor_ReceiveHandler(object sender, ReceiveEventArg e)
        {
            // Conversion is skipped when nobody has subscribed. The sender passed on is the one
            // raised by the inner monitor, not this listener.
            if (ReceiveHandlerExt != null)
            {
                ReceiveEventArgExt r = new ReceiveEventArgExt();
                r.endPoint = e.endPoint;
                r.record = new RecordExt();
                Zd2911Utils.ConvertRecordToRecordExt(r.record, e.record);
                ReceiveHandlerExt(sender, r);
            }
        }

        /// <summary>
        /// Closes listen activity.
        /// </summary>
        public void CloseListen()
        {
            // Does nothing to the monitor when none is open; the field is cleared either way.
            if (monitor != null)
                monitor.CloseListen();
            monitor = null;
        }


        // Properties
        /// <summary>
        /// Gets a value that indicates whether this instance is busy by listening to slog records.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is busy; otherwise, <c>false</c>.
        /// </value>
        public bool IsBusy
        {
            // False before the first open and after CloseListen.
            get { return monitor != null && monitor.IsBusy; }
        }
    }
}
