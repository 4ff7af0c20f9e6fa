/*
 * Tests the UDP side of the device. It covers records pushed by a StandIn to Zd2911Monitor,
 * Zd2911Listener and ProcessRealTimeLog, and the server-mode Zd2911Utils helpers that send
 * commands to a device and parse its replies. WithRecords starts a StandIn with DN 7 and model 5
 * holding two attendance records and one management record, and Socket binds a loopback UDP client
 * with a 5-second timeout. In server mode, Connect makes the StandIn send its notify packet and
 * returns its endpoint, and every frame is built and checked with the same Key. Version acts as a
 * barrier: because the device answers in order, its reply means earlier frames were handled before
 * a report command reads device state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Velnoro.Devices.Tests
{
    // J9 (real-time records pushed to the listeners) and J10 (the server-mode UDP helpers of Zd2911Utils).
    public class MonitorTests
    {
        /// <summary>
        /// The key given to the StandIn in Connect and to every Zd2911Utils send, parse and check.
        /// CheckData fails with any other key.
        /// </summary>
        const uint Key = 20240601;
        /// <summary>
        /// The MAC the StandIn announces. It comes back in the notify and enroll-request packets
        /// and as a pushed record's Remark.
        /// </summary>
        const string Mac = "00-1A-2B-3C-4D-5E";

        // A stand-in (DN 7, model 5) holding two attendance records and a management record.
        static StandIn WithRecords()
        {
            string file = Path.GetTempFileName();
            // Two A lines (DIN, time, verify, action) and one M line.
            File.WriteAllText(file, "A 1001 2024-05-06T07:08:09 1 0\nA 42 2023-12-31T23:59:58 3 2\nM 9 2024-01-01T00:00:00 0 0 1\n");
            try
            {
                return new StandIn("--dn 7 --model 5 --records " + file);
            }
            finally
            {
                // The file is deleted as soon as the constructor returns, so the records reach the
                // device only if StandIn reads them while starting.
                File.Delete(file);
            }
        }

        static UdpClient Socket()
        {
            // Port 0 lets the OS choose a free loopback port.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // The 5-second receive timeout makes a missing reply throw instead of hanging the
            // test.
            udp.Client.ReceiveTimeout = 5000;
            return udp;
        }

        static int Port(UdpClient udp)
        {
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        static int FreePort()
        {
            // Binds a socket only to learn a free port, then releases it so the listener can bind
            // it.
            using (var probe = Socket()) return Port(probe);
        }

        static byte[] Receive(UdpClient udp)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            return udp.Receive(ref from);
        }

        [Fact]
        public void ListenerRaisesEachPushedRecordAndAnswersIt()
        {
            int port = FreePort();
            var m = new Monitor { Mode = 0, UDPAddress = "127.0.0.1", UDPPort = port };
            // A first monitor is opened and closed with no traffic. This shows that OpenListen
            // succeeds and that CloseListen releases the port for the second monitor on the same
            // port.
            Zd2911Monitor idle = Zd2911Monitor.CreateZd2911Monitor(m);
            Assert.True(idle.OpenListen());
            idle.CloseListen(); // nothing received: the socket never sent
            var got = new List<ReceiveEventArg>();
            using (var device = WithRecords())
            {
                Zd2911Monitor monitor = Zd2911Monitor.CreateZd2911Monitor(m);
                // Events may arrive on another thread, hence the lock on got.
                monitor.ReceiveHandler += (sender, e) => { lock (got) got.Add(e); };
                Assert.True(monitor.OpenListen());
                using (var stray = Socket()) stray.Send(new byte[3], 3, new IPEndPoint(IPAddress.Loopback, port)); // too short for a record: passed over
                // The hex argument is the serial the device sends, which arrives as sn bytes 1 to
                // 8. The reply counts two pushes and two answers, so each record was answered.
                Assert.Equal("pushed 2 answers 2012071004 2012071004", device.Command("push 127.0.0.1 " + port + " 0102030405060708"));
                monitor.CloseListen();
                // After CloseListen the monitor is no longer busy.
                Assert.False(monitor.IsBusy);
                new UdpClient(new IPEndPoint(IPAddress.Loopback, port)).Close(); // the port is free again
            }
            // Only the two records raised events; the 3-byte datagram raised none.
            Assert.Equal(2, got.Count);
            Record r = got[1].record;
            // DN 7 comes from the StandIn's --dn 7, not from the record file.
            Assert.Equal(new object[] { 42UL, new DateTime(2023, 12, 31, 23, 59, 58), 3, 2, 7 }, new object[] { r.DIN, r.Clock, r.Verify, r.Action, r.DN });
            Assert.Equal(1001UL, got[0].record.DIN);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, got[0].sn);
        }

        // Needs Zd2911Utils.ConvertRecordToRecordExt (written by another part of J13).
        [Fact]
        public void ComListenerRaisesRecordExt()
        {
            int port = FreePort();
            var got = new List<RecordExt>();
            // This listener raises RecordExt, whose DIN is a string, through ReceiveHandlerExt.
            var listener = new Zd2911Listener();
            listener.ReceiveHandlerExt += (sender, e) => { lock (got) got.Add(e.record); };
            using (var device = WithRecords())
            {
                // OpenListen here takes the Monitor settings as an argument instead of through a
                // factory.
                Assert.True(listener.OpenListen(new Monitor { Mode = 0, UDPAddress = "127.0.0.1", UDPPort = port }));
                Assert.Equal("pushed 2 answers 2012071004 2012071004", device.Command("push 127.0.0.1 " + port));
                listener.CloseListen();
            }
            // Records are raised in the order the device pushed them.
            Assert.Equal(new[] { "1001", "42" }, got.ConvertAll(r => r.DIN).ToArray());
            Assert.Equal(new object[] { new DateTime(2024, 5, 6, 7, 8, 9), 1, 0, 7 }, new object[] { got[0].Clock, got[0].Verify, got[0].Action, got[0].DN });
        }

        [Fact]
        public void RealTimeLogIsParsedAndAnswered()
        {
            using (var device = WithRecords())
            using (var server = Socket())
            {
                // The push runs on a task because Command waits for the device to finish, while
                // the answers come from ProcessRealTimeLog on this thread.
                Task<string> push = Task.Run(() => device.Command("push 127.0.0.1 " + Port(server) + " " + Mac));
                var records = new List<Record>();
                for (int i = 0; i < 2; i++)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    Record record;
                    // ProcessRealTimeLog returns 1 for a parsed record and answers it through
                    // server to the sender's endpoint.
                    Assert.Equal(1, Zd2911Utils.ProcessRealTimeLog(server.Receive(ref from), out record, server, from));
                    records.Add(record);
                }
                Assert.Equal("pushed 2 answers 2014071004 2014071004", push.Result);
                // Remark carries the MAC that was passed to push.
                Assert.Equal(new object[] { 1001UL, new DateTime(2024, 5, 6, 7, 8, 9), 1, 7, Mac },
                    new object[] { records[0].DIN, records[0].Clock, records[0].Verify, records[0].DN, records[0].Remark });
            }
        }

        // The stand-in as a device of this server: it sends its notify packet first (MAC, DN).
        static IPEndPoint Connect(StandIn device, UdpClient server)
        {
            // Puts the StandIn in server mode with this socket's port, the key, the MAC and a
            // firmware version; its reply starts with "server ".
            Assert.StartsWith("server ", device.Command("server 127.0.0.1 " + Port(server) + " " + Key + " " + Mac + " V6.10.203"));
            // The notify packet is what gives the server the device's endpoint.
            Assert.Equal("sent notify", device.Command("notify"));
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] notify = server.Receive(ref from);
            // The notify packet carries a fixed prefix, the MAC and DN 7.
            Assert.Equal(Zd2911Utils.NotifyPrefix, Zd2911Utils.GetPrefix(notify));
            Assert.Equal(Mac, Zd2911Utils.GetNotifyDeviceMAC(notify));
            Assert.Equal(7, Zd2911Utils.GetNotifyDeviceDN(notify));
            return from;
        }

        // The device answers frames in order, so once this reply is in, what was sent before is kept.
        static string Version(UdpClient server, IPEndPoint device)
        {
            Zd2911Utils.SendGetVersionCmd(null, server, device, Key);
            // The reply is decoded with the same key that was used to send.
            return Zd2911Utils.GetFirmwareVersionString(Receive(server), Key);
        }

        static ProductInfo Settings(UdpClient server, IPEndPoint device)
        {
            Zd2911Utils.SendGetSettingsCmd(null, server, device, Key);
            return Zd2911Utils.GetDeviceSettings(Receive(server), Key);
        }

        [Fact]
        public void EnrollRequestIsAnsweredWithTheUser()
        {
            using (var device = WithRecords())
            using (var server = Socket())
            {
                IPEndPoint ipe = Connect(device, server);
                Assert.Equal("sent enroll-request", device.Command("enroll-request 1234"));
                // The command code, key check, MAC and PIN are all read from this one packet.
                byte[] request = Receive(server);
                Assert.Equal(Zd2911Utils.RemoteEnrollRequest, Zd2911Utils.GetCmdCode(request));
                Assert.True(Zd2911Utils.CheckData(request, Zd2911Utils.RemoteEnrollRequest, Key));
                Assert.Equal(Mac, Zd2911Utils.GetEnrollRequestMAC(request));
                string pin = Zd2911Utils.GetEnrollRequestPIN(request);
                Assert.Equal("1234", pin);

                // Ten 502-byte slots: slot 0 gets 498 ones and slot 3 gets 498 twos, matching
                // EnrollType bits 0 and 3.
                var fingers = new byte[10 * 502];
                for (int i = 0; i < 498; i++)
                {
                    fingers[i] = 1;
                    fingers[3 * 502 + i] = 2;
                }
                var user = new User { DIN = ulong.Parse(pin), UserName = "Ann", Privilege = 1, Enable = true };
                user.Enrolls.Add(new Enroll { DIN = user.DIN, EnrollType = (EnrollType)(1 | 1 << 3 | 1 << 10), Fingerprint = fingers, Password = "77" });
                Zd2911Utils.SendEnrollToDevice(user, server, ipe, Key);
                // The Version round trip makes sure the enroll frames were handled before the
                // report.
                Assert.Equal("V6.10.203", Version(server, ipe));
                // The report lists each filled slot with a value equal to the byte sum of its
                // data: 498·1 = 498 for slot 0 and 498·2 = 996 for slot 3.
                Assert.Equal("user 1234 Ann 77 1 0:498 3:996", device.Command("report user 1234"));
            }
        }

        [Fact]
        public void VersionAndSettingsRepliesAreParsed()
        {
            using (var device = WithRecords())
            using (var server = Socket())
            {
                IPEndPoint ipe = Connect(device, server);
                Assert.Equal("V6.10.203", Version(server, ipe));
                ProductInfo product = Settings(server, ipe);
                // DeviceType 5 matches the StandIn's --model 5.
                Assert.Equal(5, product.DeviceType);
                product.SerialNo = 4242;
                // The changed settings are written back and read again to show that the serial
                // number was kept.
                Zd2911Utils.SendSettingsSetCmd(product, server, ipe, Key);
                Assert.Equal(4242u, Settings(server, ipe).SerialNo);
            }
        }

        [Fact]
        public void FirmwareIsPushedToCompletion()
        {
            // The image is 2500 bytes from a seeded Random, so each run sends the same bytes.
            var image = new byte[2500];
            new Random(5).NextBytes(image);
            string[] files = { Path.GetTempFileName(), Path.GetTempFileName() };
            File.WriteAllBytes(files[0], image);
            // The second file is empty and is used for the reside + swap pass.
            File.WriteAllBytes(files[1], new byte[0]);
            string md5;
            // The MD5 is upper-case hex without dashes, the form the StandIn's report uses.
            using (var hash = MD5.Create()) md5 = BitConverter.ToString(hash.ComputeHash(image)).Replace("-", "");
            try
            {
                using (var device = WithRecords())
                using (var server = Socket())
                {
                    IPEndPoint ipe = Connect(device, server);
                    int chunks = 1;
                    // ProcessFirmware starts with null data and is then fed each device reply,
                    // returning 0 while more remains. chunks counts the calls, so 3 means the 2500
                    // bytes went over in three calls.
                    for (int flag = Zd2911Utils.ProcessFirmware(null, files[0], server, ipe, Key); flag == 0; chunks++)
                        flag = Zd2911Utils.ProcessFirmware(Receive(server), files[0], server, ipe, Key);
                    Receive(server); // the device's answer to the last chunk
                    Assert.Equal(3, chunks);
                    // The device holds exactly the image, as shown by its length and its MD5.
                    Assert.Equal("firmware 2500 " + md5, device.Command("report firmware"));

                    // reside + swap: the device gets both files one after the other
                    for (int flag = Zd2911Utils.ProcessFirmware(null, files[1], files[0], server, ipe, Key); flag == 0; )
                        flag = Zd2911Utils.ProcessFirmware(Receive(server), files[1], files[0], server, ipe, Key);
                    // Drains the reply to the last frame of the two-file pass.
                    Receive(server);
                    // After the empty file and then the image, the device still reports the image.
                    Assert.Equal("firmware 2500 " + md5, device.Command("report firmware"));
                }
            }
            finally
            {
                Array.ForEach(files, File.Delete);
            }
        }

        [Fact]
        public void DateTimePowerAndMessageReachTheDevice()
        {
            using (var device = WithRecords())
            using (var server = Socket())
            {
                IPEndPoint ipe = Connect(device, server);
                var time = new DateTime(2031, 2, 3, 4, 5, 6);
                // Three frames are sent without waiting for any reply.
                Zd2911Utils.SendDateTimeCmd(time, server, ipe, Key);
                Zd2911Utils.SendPowerCmd(2, server, ipe, Key);
                Zd2911Utils.SendMessageToDevice("Hello team", new DateTime(2031, 1, 1, 8, 0, 0), new DateTime(2031, 1, 2, 18, 30, 0), server, ipe, Key);
                // The Version round trip waits until all three frames are handled.
                Version(server, ipe);
                // Substring(5) drops the "time " prefix of the report.
                DateTime clock = DateTime.Parse(device.Command("report time").Substring(5));
                Assert.InRange((clock - time).TotalSeconds, 0, 5);
                Assert.Equal("power 2", device.Command("report power"));
                // The message report gives start and end to the minute, followed by the text.
                Assert.Equal("message 2031-01-01T08:00 2031-01-02T18:30 Hello team", device.Command("report message"));
            }
        }

        [Fact]
        public void CheckDataRefusesATamperedFrameOrAnotherKey()
        {
            using (var a = Socket())
            using (var b = Socket())
            {
                // The frame is sent from one loopback socket straight to the other, with no device
                // in between.
                Zd2911Utils.SendDateTimeCmd(new DateTime(2030, 1, 2, 3, 4, 5), a, (IPEndPoint)b.Client.LocalEndPoint, Key);
                byte[] frame = Receive(b);
                Assert.True(Zd2911Utils.CheckData(frame, Zd2911Utils.RemoteDateTime, Key));
                // A different key fails the check on the same frame.
                Assert.False(Zd2911Utils.CheckData(frame, Zd2911Utils.RemoteDateTime, Key + 1));
                // Changing a single byte of the frame also fails the check.
                frame[9]++;
                Assert.False(Zd2911Utils.CheckData(frame, Zd2911Utils.RemoteDateTime, Key));
            }
        }

        // RIFF/WAVE with a 16-byte fmt chunk and a 4-byte data chunk.
        static byte[] Wave(uint rate)
        {
            // 48 bytes: a 12-byte RIFF header, a 24-byte fmt chunk, an 8-byte data header and 4
            // sample bytes.
            var w = new byte[48];
            Encoding.ASCII.GetBytes("RIFF").CopyTo(w, 0);
            // The RIFF size is the total less the 8-byte RIFF header: 48 − 8 = 40.
            BitConverter.GetBytes(40u).CopyTo(w, 4);
            Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(w, 8);
            BitConverter.GetBytes(16u).CopyTo(w, 16);
            BitConverter.GetBytes((ushort)1).CopyTo(w, 20); // PCM
            BitConverter.GetBytes((ushort)1).CopyTo(w, 22); // mono
            BitConverter.GetBytes(rate).CopyTo(w, 24);
            // Byte rate = rate · 1 channel · 2 bytes per sample; block align 2 and 16 bits per
            // sample follow.
            BitConverter.GetBytes(rate * 2).CopyTo(w, 28);
            BitConverter.GetBytes((ushort)2).CopyTo(w, 32);
            BitConverter.GetBytes((ushort)16).CopyTo(w, 34);
            Encoding.ASCII.GetBytes("data").CopyTo(w, 36);
            // The data chunk length is 4, followed by the four sample bytes at offset 44.
            BitConverter.GetBytes(4u).CopyTo(w, 40);
            new byte[] { 1, 2, 3, 4 }.CopyTo(w, 44);
            return w;
        }

        [Fact]
        public void CheckWaveFormatTakesOnly22kMono16BitPcm()
        {
            uint offset;
            string error;
            Assert.True(Zd2911Utils.CheckWaveFormat(Wave(22050), out offset, out error));
            // Offset 36 is where the data chunk begins: 12 bytes of RIFF header plus 24 of fmt
            // chunk.
            Assert.Equal(36u, offset);
            // GetSoundData returns the data chunk from its length field on: 4, 0, 0, 0, then the
            // samples.
            Assert.Equal(new byte[] { 4, 0, 0, 0, 1, 2, 3, 4 }, Zd2911Utils.GetSoundData(Wave(22050)));
            // Only the rate differs, and 44100 is refused with this message.
            Assert.False(Zd2911Utils.CheckWaveFormat(Wave(44100), out offset, out error));
            Assert.Equal("Format error, need rate = 22.05kHz", error);
        }
    }
}
