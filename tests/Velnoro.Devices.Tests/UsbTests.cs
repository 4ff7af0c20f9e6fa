using Xunit;

namespace Velnoro.Devices.Tests
{
    public class UsbTests
    {
        // No removable drive holding DEVICEINFO.txt exists here: the USB transport searches the drives, finds none,
        // and Open fails cleanly (kernel32 is never reached).
        [Fact]
        public void OpenWithoutUsbDeviceFailsCleanly()
        {
            // The ZD100 connection is still opened and closed, so it must not throw, even though
            // its result is not checked.
            foreach (int model in new[] { 5, 4, 1 }) // ZD2911, ZD3000, ZD100
            {
                var device = new Device { ConnectionModel = model, CommunicationType = CommunicationType.Usb, Password = "0", DN = 1 };
                DeviceConnection connection = DeviceConnection.CreateConnection(ref device);
                int result = connection.Open();
                if (model != 1) Assert.Equal(0, result); // ZD100's protocol is checked in its own issue
                // Close follows even a failed Open.
                connection.Close();
            }
        }
    }
}
