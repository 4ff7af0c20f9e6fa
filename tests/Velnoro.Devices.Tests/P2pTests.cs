using System;
using System.Net;
using Xunit;

namespace Velnoro.Devices.Tests
{
    public class P2pTests
    {
        const int Zd2911 = 5;
        const string Serial = "A1B2C3";

        // Starts the device stand-in with its P2P server (the device registered under Serial) and its AUTO lookup
        // (reached as the HTTP proxy), points P2pUtils at the server as a caller does, runs the job and restores the
        // static settings and the proxy.
        static void WithP2p(Action<StandIn> job, params string[] servers)
        {
            // These settings are static, so they are saved here and restored in finally; otherwise
            // one test's server would leak into the next.
            string ip = P2pUtils.P2pServerIpAddress, transitIp = P2pUtils.P2pTransitServerIpAddress, defaultIp = P2pUtils.DefaultServerIpAddress;
            int port = P2pUtils.P2pServerPort, transitPort = P2pUtils.P2pTransitServerPort;
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            using (var standIn = new StandIn("--zd2911 0 --password 0 --serial " + Serial + " --p2p-server 0 --p2p-lookup 0"))
            {
                try
                {
                    // The AUTO lookup goes over HTTP through the default proxy, so pointing the
                    // proxy at the lookup port makes it answer.
                    WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", standIn.Ports["p2p-lookup"]);
                    foreach (string server in servers) P2pUtils.SetP2pServerIpAddress(server);
                    // The port is set after the addresses, so it applies to every server set
                    // above.
                    P2pUtils.SetP2pServerPort(standIn.Ports["p2p-server"]);
                    job(standIn);
                }
                finally
                {
                    WebRequest.DefaultWebProxy = proxy;
                    P2pUtils.P2pServerIpAddress = ip;
                    P2pUtils.P2pTransitServerIpAddress = transitIp;
                    P2pUtils.DefaultServerIpAddress = defaultIp;
                    P2pUtils.P2pServerPort = port;
                    P2pUtils.P2pTransitServerPort = transitPort;
                }
            }
        }

        static Device P2pDevice(string serial)
        {
            return new Device { ConnectionModel = Zd2911, CommunicationType = CommunicationType.P2P, SerialNumber = serial, Password = "0", DN = 1 };
        }

        // Sets the clock, then reads it back on the same connection and on a second opening of it.
        static void SetAndReadClock(Device device)
        {
            DeviceConnection connection = DeviceConnection.CreateConnection(ref device);
            var time = new DateTime(2025, 7, 1, 8, 30, 0);
            object read = null;
            for (int i = 0; i < 2; i++)
            {
                // In these tests Open returns 2911 on success and 0 when the device is refused.
                Assert.Equal(2911, connection.Open());
                // The clock is set only on the first opening; the second opening only reads it.
                Assert.True(i > 0 || connection.SetProperty(DeviceProperty.DeviceTime, null, device, time));
                Assert.True(connection.GetProperty(DeviceProperty.DeviceTime, null, ref device, ref read));
                Assert.InRange(((DateTime)read - time).TotalSeconds, 0, 10);
                connection.Close();
            }
        }

        [Fact]
        public void ClockIsReadThroughTheP2pServer()
        {
            WithP2p(s => SetAndReadClock(P2pDevice(Serial)), "127.0.0.1");
        }

        [Fact]
        public void AutoLookupLeadsToTheServerItNames()
        {
            // The default server is a loopback address where no server listens: only the lookup's answer finds it.
            WithP2p(s =>
            {
                SetAndReadClock(P2pDevice(Serial));
                // One P2pUtils asked first for a device that no lookup names, then for this one: it looks this one up too.
                var p2p = new P2pUtils();
                Device unknown = P2pDevice("0D0E0F"), known = P2pDevice(Serial);
                try
                {
                    // This request is expected to fail. Its result is ignored; only its effect on
                    // the next request matters.
                    p2p.P2pConnectRequest(unknown, 1000);
                    Assert.True(p2p.P2pConnectRequest(known, 1000));
                    Assert.Equal(new object[] { "127.0.0.1", s.Ports["zd2911"] }, new object[] { known.IpAddress, known.IpPort });
                }
                finally
                {
                    // The instance holds its own UDP socket, so it is closed even when an
                    // assertion fails.
                    p2p.P2pUdp.Close();
                }
            }, "127.0.0.2", "AUTO");
        }

        [Fact]
        public void UnknownSerialNumberIsRefused()
        {
            WithP2p(s =>
            {
                Device device = P2pDevice("0D0E0F");
                DateTime start = DateTime.Now;
                Assert.Equal(0, DeviceConnection.CreateConnection(ref device).Open());
                // A refusal must come back within 2 s rather than after a long wait.
                Assert.InRange((DateTime.Now - start).TotalSeconds, 0, 2);
            }, "127.0.0.1");
        }
    }
}
