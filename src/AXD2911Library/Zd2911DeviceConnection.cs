using System;
using System.Runtime.InteropServices;

namespace Velnoro.Devices
{
    /// <summary>
    /// Represents a class that controls the connection between host computer and device(s), and supplies all featured functions.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("8700A266-9300-43AA-8FCE-2A25EE51BAED")]
    public class Zd2911DeviceConnection : System.EnterpriseServices.ServicedComponent, IZd2911DeviceConnection
    {
        /// <summary>
        /// Null until the first Open. Close and every property method call it directly, so each of
        /// them needs a prior Open or it throws NullReferenceException.
        /// </summary>
        private DeviceConnection dc;




        /// <summary>
        /// The Zd2911DeviceConnection's constructor.
        /// </summary>
        public Zd2911DeviceConnection()
        { }


        /// <summary>
        /// Creates a available connection instance, and opens the connection with a existing device.
        /// </summary>
        /// <param name="device">A <see cref="Device"/> instance.</param>
        /// <returns>This method returns 0 if the parameters are as the same as the device's, otherwise a Windows Error-Code would returned.</returns>
        /// <remarks>The ref parameter 'device' is for inputting the communication settings.</remarks>
        public int Open(Device device)
        {
            // The inner connection is created once per instance. Later Open calls reopen this
            // first connection even when given a different Device, and Close does not clear it.
            if (dc == null)
                dc = DeviceConnection.CreateConnection(ref device);
            return dc.Open();
        }

        /// <summary>
        /// Closes the connection after all the operations have completed.
        /// </summary>
        /// <remarks>Before this, you'd better to ensure that monitor were set to the idle mode( <see cref="Monitor.Mode"/> = <see cref="MonitorMode.idle"/>).</remarks>
        public void Close()
        {
            dc.Close();
        }


        /// <summary>
        /// Sets some property values of a user.
        /// </summary>
        /// <param name="property">A user's property type flag which imports to the <see cref="UserProperty"/> class, used to indicate the target property of the user.</param>
        /// <param name="extraProperty">Several byte[] type arrays, extra device setting values, which are relative to the device's model.</param>
        /// <param name="user">A <see cref="UserExt"/> instance, used to define the target user and includes the setting value and user and fingerprint information.</param>
        /// <param name="extraData">Extra data array of finger.</param>
        /// <returns>This method returns <c>true</c> if succeed, or <c>false</c> if failed.</returns>
        /// <remarks>The ref parameter 'extraProperty' & 'extraData' are for inputting the extra & fingerprint data.</remarks>
        public bool SetPropertyExt(UserProperty property, ref byte[] extraProperty, UserExt user, ref byte[] extraData)
        {
            // extraProperty and extraData are passed on by value. Nothing the inner call assigns
            // to them reaches the caller, so here their contents are input only.
            return dc.SetPropertyExt(property, extraProperty, user, extraData);
        }

        /// <summary>
        /// Gets some property values of a user.
        /// </summary>
        /// <param name="property">A user's property type flag which imports to the <see cref="UserProperty"/> class, used to indicate the target property of the user.</param>
        /// <param name="extraProperty">Several byte[] type array, used to output extra device setting values, which are relative to the device's model.</param>
        /// <param name="user">A <see cref="UserExt"/> instance, required for inputting the special user instance,
        /// in this method it is used for outputting the target user instance.</param>
        /// <param name="extraData">Extra data array of finger.</param>
        /// <returns>This method returns <c>true</c> if succeed, or <c>false</c> if failed.</returns>
        /// <remarks>The ref parameter 'user', 'extraProperty' & 'extraData' are for inputting and outputting.</remarks>
        public bool GetPropertyExt(UserProperty property, ref byte[] extraProperty, ref UserExt user, ref byte[] extraData)
        {
            // user and extraData are passed by ref, so the inner call may replace them for the
            // caller. extraProperty goes by value, so only changes to its existing elements are
            // seen.
            return dc.GetPropertyExt(property, extraProperty, ref user, ref extraData);
        }


        /// <summary>
        /// Sets some property values of a device.
        /// </summary>
        /// <param name="property">A device’s property type flag which imports the <see cref="DeviceProperty"/> class, used to indicate the target property of the device.</param>
        /// <param name="extraProperty">Several byte[] type arrays, extra device setting values, which are relative to the device's model.</param>
        /// <param name="device">A <see cref="Device"/> instance, required for inputting the special device instance.</param>
        /// <param name="extraData">Extra device setting values.</param>
        /// <returns>This method returns <c>true</c> if succeed, or <c>false</c> if failed.</returns>
        /// <remarks>The ref parameter 'device', 'extraProperty' & 'extraData' are for inputting.</remarks>
        public bool SetPropertyExt(DeviceProperty property, ref byte[] extraProperty, Device device, ref byte[] extraData)
        {
            // As with the user overload, extraProperty, device and extraData are passed on by
            // value and serve as input only.
            return dc.SetPropertyExt(property, extraProperty, device, extraData);
        }

        /// <summary>
        /// Gets some property values of a device.
        /// </summary>
        /// <param name="property">A device’s property type flag which imports to the <see cref="DeviceProperty"/> class, used to indicate the target property of the device.</param>
        /// <param name="extraProperty">Several byte[] type array, used to output extra device setting values, which are relative to the device's model.</param>
        /// <param name="device">A <see cref="Device"/> instance, required for inputting the special device instance, finally, it was used for outputting the target device instance.</param>
        /// <param name="extraData">Extra device setting values.</param>
        /// <returns>This method returns <c>true</c> if succeed, or <c>false</c> if failed.</returns>
        /// <remarks>The ref parameter 'device', 'extraProperty' & 'extraData' are for inputting and outputting.</remarks>
        public bool GetPropertyExt(DeviceProperty property, ref byte[] extraProperty, ref Device device, ref byte[] extraData)
        {
            // device and extraData go by ref and may be replaced for the caller; extraProperty
            // goes by value.
            return dc.GetPropertyExt(property, extraProperty, ref device, ref extraData);
        }
    }
}
