// P2P server stand-in: a plain simulator of the server that P2pUtils (CommunicationType.P2P) asks for a device by its
// serial number, written from what P2pUtils sends and expects; it is not the maker's server. One UDP socket on
// 127.0.0.1 (--p2p-server PORT); the device stand-in's ZD2911 socket is registered under --serial SN.
//
// Packets are little-endian: [0..3] message id, [4..5] 0x0398, [6..7] command.
// Connect request (4), 26 bytes: [8..13] device number 60 D2 B9 + the first three hex pairs of the serial number,
//   [14..21] the client's local address and port, [22..25] byte sum of 8..21. Answered with command 4, 28 bytes:
//   [8..11] the device's IPv4, [12..15] its port, [16..19] the response endpoint's IPv4 (this socket), [20..23] its
//   port, [24..27] byte sum of 8..23; an unknown device gets all 16 bytes zero.
// Connect (5), 18 bytes: [8..13] device number, [14..17] its byte sum. The client sends it to the response endpoint
//   and to the device; the device (Zd2911Device's receive loop) echoes it back. This server drops it: on 127.0.0.1 the
//   device needs no help to reach the client.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace DeviceStandIn
{
    static class P2pServer
    {
        const ushort Head = 0x0398, ConnectRequest = 4, Connect = 5;

        // Registered devices: device number (12 hex digits) -> the endpoint the device answers on.
        public static readonly Dictionary<string, IPEndPoint> Devices = new Dictionary<string, IPEndPoint>();
        public static IPEndPoint Address;

        public static int Start(int port)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Address = (IPEndPoint)udp.Client.LocalEndPoint;
            new System.Threading.Thread(() => Serve(udp)) { IsBackground = true, Name = "p2p" }.Start();
            return Address.Port;
        }

        // The device number for a serial number, as P2pUtils.GetP2pDeviceNumber makes it: "60D2B9" + its first 6 hex digits.
        public static string Number(string serial)
        {
            return "60D2B9" + serial.Substring(0, 6).ToUpperInvariant();
        }

        public static void Register(string serial, int port)
        {
            lock (Devices) Devices[Number(serial)] = new IPEndPoint(IPAddress.Loopback, port);
        }

        // A P2P packet: its head at 4 (a ZD2911 frame has its own at 0, the message id's place here).
        public static bool IsP2p(byte[] d, ushort cmd)
        {
            return d.Length >= 8 && BitConverter.ToUInt16(d, 4) == Head && BitConverter.ToUInt16(d, 6) == cmd;
        }

        static void Serve(UdpClient udp)
        {
            while (true)
            {
                IPEndPoint remote = null;
                byte[] d;
                try
                {
                    d = udp.Receive(ref remote);
                }
                catch (SocketException)
                {
                    continue;
                }
                if (IsP2p(d, Connect)) continue;
                if (!IsP2p(d, ConnectRequest) || d.Length < 26 || Sum(d, 8, 14) != BitConverter.ToUInt32(d, 22))
                {
                    Console.Error.WriteLine("p2p: refused a packet of {0} bytes", d.Length);
                    continue;
                }
                IPEndPoint device;
                lock (Devices) Devices.TryGetValue(BitConverter.ToString(d, 8, 6).Replace("-", ""), out device);
                var answer = new byte[28];
                Array.Copy(d, 0, answer, 0, 8);
                if (device != null)
                {
                    Put(answer, 8, device);
                    Put(answer, 16, Address);
                }
                BitConverter.GetBytes(Sum(answer, 8, 16)).CopyTo(answer, 24);
                udp.Send(answer, answer.Length, remote);
            }
        }

        static void Put(byte[] d, int at, IPEndPoint ep)
        {
            ep.Address.GetAddressBytes().CopyTo(d, at);
            BitConverter.GetBytes(ep.Port).CopyTo(d, at + 4);
        }

        static uint Sum(byte[] d, int at, int n)
        {
            uint sum = 0;
            for (int i = at; i < at + n; i++) sum += d[i];
            return sum;
        }
    }
}
