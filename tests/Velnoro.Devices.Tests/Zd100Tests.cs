/*
 * Drives the ZD100 connection in two ways. Most tests start a StandIn process with password 42 and
 * a model argument, open a TCP connection, and round-trip users, clock, settings, records and
 * uploads through GetProperty and SetProperty. StandIn.Command changes the device side directly.
 * The last three tests replace the transport with Wire, an in-memory ZdCommBase. It records every
 * sent byte and plays back queued packets, so the tests can check Zd100DeviceComm's exact packet
 * layout, checksums, acknowledgements and chunking. Theory rows run the same steps against each
 * model, and expectations branch where the V2 model refuses a feature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Velnoro.Devices.Tests
{
    // ZD100 family (Zd100Connection over Zd100DeviceComm) against the stand-in: "0" is a plain ZD100, "0x2910" a V2 model.
    public class Zd100Tests
    {
        static StandIn Start(string model, string more = "")
        {
            // The port is not fixed here; Open looks it up in the Ports entry the process
            // announces under zd100.
            return new StandIn("--zd100 0 --password 42 --model " + model + " " + more);
        }

        static DeviceConnection Open(StandIn standIn)
        {
            Device device = StandIn.Device(1, standIn.Ports["zd100"], "42");
            DeviceConnection connection = DeviceConnection.CreateConnection(ref device);
            // A successful ZD100 open returns 100; a refused one returns 0, as the password test
            // shows.
            Assert.Equal(100, connection.Open());
            return connection;
        }

        static object Get(DeviceConnection c, DeviceProperty property, object extra = null)
        {
            Device device = null;
            object data = null;
            // A failed read fails the test at once, with the property name in the message, while
            // Set returns its result so tests can expect a refusal.
            Assert.True(c.GetProperty(property, extra, ref device, ref data), property + " get");
            return data;
        }

        static bool Set(DeviceConnection c, DeviceProperty property, object data, object extra = null)
        {
            return c.SetProperty(property, extra, null, data);
        }

        /// <summary>
        /// A shared sink for the unused data argument of user-property reads, whose results land in
        /// the ref User instead.
        /// </summary>
        static object Unused;

        static User One(ulong din, EnrollType type, int privilege = 0)
        {
            var user = new User { DIN = din, Privilege = privilege };
            user.Enrolls.Add(new Enroll { DIN = din, EnrollType = type });
            return user;
        }

        [Theory]
        [InlineData("0")]
        [InlineData("0x2910")]
        public void ConnectsAndRefusesAWrongPassword(string model)
        {
            using (var standIn = Start(model))
            {
                var connection = (Zd100Connection)Open(standIn);
                // ZD2910 is true exactly for the non-zero model argument.
                Assert.Equal(model != "0", connection.ZD2910);
                connection.Close();
                Device device = StandIn.Device(1, standIn.Ports["zd100"], "41");
                // Password 41 against the configured 42 makes Open return 0.
                Assert.Equal(0, DeviceConnection.CreateConnection(ref device).Open());
            }
        }

        [Theory]
        [InlineData("0")]
        [InlineData("0x2910")]
        public void SetsTheClock(string model)
        {
            using (var standIn = Start(model))
            {
                var c = Open(standIn);
                // The device command moves its clock 86400 seconds ahead, so the read is about 24
                // hours after the host; setting DeviceTime with null data then brings it back
                // within 5 seconds of the host clock.
                Assert.Equal("ok", standIn.Command("zd100-clock 86400"));
                Assert.InRange(((DateTime)Get(c, DeviceProperty.DeviceTime) - DateTime.Now).TotalHours, 23.9, 24.1);
                Assert.True(Set(c, DeviceProperty.DeviceTime, null));
                Assert.InRange(((DateTime)Get(c, DeviceProperty.DeviceTime) - DateTime.Now).TotalSeconds, -5, 5);
                c.Close();
            }
        }

        [Theory]
        [InlineData("0")]
        [InlineData("0x2910")]
        public void WritesReadsAndDeletesUsers(string model)
        {
            using (var standIn = Start(model))
            {
                var c = Open(standIn);
                var fp = new byte[1404];
                // A fixed seed keeps the 1404-byte template identical on every run, so the
                // read-back comparison is exact.
                new Random(3).NextBytes(fp);
                User user = One(5, EnrollType.Finger2, 1);
                user.Enrolls[0].Fingerprint = fp;
                // For UserProperty.Enroll the extra argument true writes the enroll; false,
                // further down, deletes it.
                Assert.True(c.SetProperty(UserProperty.Enroll, true, user, null));
                user = One(5, EnrollType.Password, 1);
                user.Enrolls[0].Password = "1234";
                Assert.True(c.SetProperty(UserProperty.Enroll, true, user, null));
                user = One(9, EnrollType.Card);
                user.Enrolls[0].CardID = "3000000000";
                Assert.True(c.SetProperty(UserProperty.Enroll, true, user, null));
                user.UserName = "Bob";
                // With extra false the short name is written; true selects the long-name variant
                // that only the plain ZD100 accepts.
                Assert.True(c.SetProperty(UserProperty.UserName, false, user, null));
                // Disabling user 9 on the device side shows up as Enable false in the enroll
                // listing.
                Assert.Equal("ok", standIn.Command("zd100-disable 9"));

                var users = (List<User>)Get(c, DeviceProperty.Enrolls);
                // The listing holds one user per DIN in ascending order, with both of user 5's
                // enrolls under one User.
                Assert.Equal(new ulong[] { 5, 9 }, users.ConvertAll(u => u.DIN).ToArray());
                Assert.Equal(new[] { true, false }, users.ConvertAll(u => u.Enable).ToArray());
                Assert.Equal(new[] { EnrollType.Finger2, EnrollType.Password }, users[0].Enrolls.ConvertAll(e => e.EnrollType).ToArray());
                Assert.Equal(1, users[0].Privilege);

                user = One(5, EnrollType.Finger2);
                Assert.True(c.GetProperty(UserProperty.Enroll, null, ref user, ref Unused));
                Assert.Equal(fp, user.Enrolls[0].Fingerprint);
                Assert.Equal(1, user.Privilege);
                user = One(5, EnrollType.Password);
                Assert.True(c.GetProperty(UserProperty.Enroll, null, ref user, ref Unused));
                Assert.Equal("1234", user.Enrolls[0].Password);
                user = One(9, EnrollType.Card);
                Assert.True(c.GetProperty(UserProperty.Enroll, null, ref user, ref Unused));
                Assert.Equal("3000000000", user.Enrolls[0].CardID);
                Assert.True(c.GetProperty(UserProperty.UserName, false, ref user, ref Unused));
                Assert.Equal("Bob", user.UserName);
                user.UserName = "Christopher";   // long names: ZD100 only
                Assert.Equal(model == "0", c.SetProperty(UserProperty.UserName, true, user, null));
                Assert.Equal(model == "0", c.GetProperty(UserProperty.UserName, true, ref user, ref Unused));
                // On the V2 model both calls return false and the read leaves the locally assigned
                // name in place, so this equality holds for both models.
                Assert.Equal("Christopher", user.UserName);

                user = One(9, EnrollType.Card, 3);
                Assert.True(c.SetProperty(UserProperty.Privilege, null, user, null));
                // Zeroing Privilege locally makes the 3 seen below come from the device.
                user.Privilege = 0;
                Assert.True(c.GetProperty(UserProperty.Privilege, null, ref user, ref Unused));
                Assert.Equal(3, user.Privilege);
                user.AccessTimeZone = 4;
                user.ValidDate = new DateTime(2024, 1, 2);
                // ValidDate is written along with the time zone, but only AccessTimeZone is
                // compared after reading into a fresh user.
                Assert.True(c.SetProperty(UserProperty.AccessControlSettings, null, user, null));
                user = One(9, EnrollType.Card);
                Assert.True(c.GetProperty(UserProperty.AccessControlSettings, null, ref user, ref Unused));
                Assert.Equal(4, user.AccessTimeZone);

                Assert.True(c.SetProperty(UserProperty.Enroll, false, One(5, EnrollType.Finger2), null));
                // The same delete a second time returns false because that finger is already gone.
                Assert.False(c.SetProperty(UserProperty.Enroll, false, One(5, EnrollType.Finger2), null));
                users = (List<User>)Get(c, DeviceProperty.Enrolls);
                Assert.Equal(EnrollType.Password, users[0].Enrolls[0].EnrollType);
                Assert.Single(users[0].Enrolls);
                // Setting Enrolls with null data removes every user, leaving an empty listing.
                Assert.True(Set(c, DeviceProperty.Enrolls, null));
                Assert.Empty((List<User>)Get(c, DeviceProperty.Enrolls));
                c.Close();
            }
        }

        [Theory]
        [InlineData("0", "ZD100")]
        [InlineData("0x2910", "ZD2910")]
        public void ReadsDeviceInformation(string model, string product)
        {
            using (var standIn = Start(model))
            {
                var c = Open(standIn);
                // FirmwareVersion comes back as the product name, which differs between the two
                // models.
                Assert.Equal(product, Get(c, DeviceProperty.FirmwareVersion));
                User user = One(3, EnrollType.Card);
                user.Enrolls[0].CardID = "12";
                Assert.True(c.SetProperty(UserProperty.Enroll, true, user, null));
                // Status answers each counter index with a byte array whose first four bytes are
                // read as an Int32 count.
                Assert.Equal(1, BitConverter.ToInt32((byte[])Get(c, DeviceProperty.Status, 2), 0));   // users
                Assert.Equal(1, BitConverter.ToInt32((byte[])Get(c, DeviceProperty.Status, 7), 0));   // cards
                Assert.Equal(0, BitConverter.ToInt32((byte[])Get(c, DeviceProperty.Status, 8), 0));   // all attendance
                c.Close();
            }
        }

        [Theory]
        [InlineData("0")]
        [InlineData("0x2910")]
        public void KeepsSettings(string model)
        {
            bool plain = model == "0";
            using (var standIn = Start(model))
            {
                var c = Open(standIn);
                // The bell block is 33 bytes on ZD100 and 41 on V2; marking its first and last
                // byte exposes a truncated or shifted round trip.
                byte[] bell = new byte[plain ? 33 : 41];
                bell[0] = 8;
                bell[bell.Length - 1] = 3;
                Assert.True(Set(c, DeviceProperty.Bell, bell));
                Assert.Equal(bell, Get(c, DeviceProperty.Bell));
                Assert.True(Set(c, DeviceProperty.DoorControl, DoorStatus.ForceOpen));
                Assert.Equal(DoorStatus.ForceOpen, Get(c, DeviceProperty.DoorControl));
                var passes = new List<DateTime>();
                // Hours cycle through i % 24 and minutes through i % 60, giving 64 distinct times
                // on one date; only the first 62 are compared after reading back.
                for (int i = 0; i < 64; i++) passes.Add(new DateTime(1989, 7, 10, i % 24, i % 60, 0));
                Assert.True(Set(c, DeviceProperty.AccessControlSettings, passes, AccessContorlCommand.PassTime));
                Assert.Equal(passes.GetRange(0, 62), ((List<DateTime>)Get(c, DeviceProperty.AccessControlSettings, AccessContorlCommand.PassTime)).GetRange(0, 62));
                foreach (var block in new[] { new { Command = AccessContorlCommand.GroupTime, Size = 320 }, new { Command = AccessContorlCommand.TimeZone, Size = 224 },
                    new { Command = AccessContorlCommand.DoorKey, Size = 20 }, new { Command = AccessContorlCommand.LockGroup, Size = 40 } })
                {
                    byte[] data = new byte[block.Size];
                    // Seeding with the block size gives each block different but repeatable
                    // contents.
                    new Random(block.Size).NextBytes(data);
                    bool kept = plain || block.Command != AccessContorlCommand.LockGroup;   // no lock groups on V2
                    Assert.Equal(kept, Set(c, DeviceProperty.AccessControlSettings, data, block.Command));
                    object read = null;
                    Device device = null;
                    // A refused block is refused both ways: Set and Get both return false, and the
                    // read is not compared.
                    Assert.Equal(kept, c.GetProperty(DeviceProperty.AccessControlSettings, block.Command, ref device, ref read));
                    if (kept) Assert.Equal(data, read);
                }
                Assert.True(Set(c, DeviceProperty.WelcomeTitle, "Velnoro"));
                // An empty welcome title is accepted as well as a non-empty one.
                Assert.True(Set(c, DeviceProperty.WelcomeTitle, ""));
                // Screen brightness is accepted only by the plain ZD100.
                Assert.Equal(plain, Set(c, DeviceProperty.ScreenBrightness, 5));
                Assert.True(Set(c, DeviceProperty.Enable, 0));
                Assert.True(Set(c, DeviceProperty.Enable, 1));
                Assert.True(Set(c, DeviceProperty.PowerOff, null));
                c.Close();
            }
        }

        [Fact]
        public void WatchesTheLatestRecord()
        {
            string file = Path.GetTempFileName();
            // A records line holds the kind (A here), the DIN, the clock, then verify and action,
            // as the download test below checks.
            File.WriteAllText(file, "A 7 2024-05-06T07:08:09 1 0\n");
            try
            {
                using (var standIn = Start("0", "--records " + file))
                {
                    var c = Open(standIn);
                    var record = (Record)Get(c, DeviceProperty.AccessControlSettings, AccessContorlCommand.LogWatch);
                    Assert.Equal(7UL, record.DIN);
                    Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), record.Clock);
                    Device device = null;
                    object next = null;
                    // Once the latest record has been returned, a second LogWatch read finds
                    // nothing newer and returns false.
                    Assert.False(c.GetProperty(DeviceProperty.AccessControlSettings, AccessContorlCommand.LogWatch, ref device, ref next));
                    c.Close();
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Theory]
        [InlineData("0")]
        [InlineData("0x2910")]
        public void UploadsFirmwareAndInitSettings(string model)
        {
            using (var standIn = Start(model))
            {
                var c = Open(standIn);
                // A 300000-byte image from a fixed seed must be accepted whole.
                byte[] firmware = new byte[300000];
                new Random(9).NextBytes(firmware);
                Assert.True(Set(c, DeviceProperty.FirmwareUpgrade, firmware));
                Assert.False(Set(c, DeviceProperty.FirmwareUpgrade, new byte[0]));   // a blank image is refused
                byte[] settings = new byte[5000];
                new Random(5).NextBytes(settings);
                Assert.True(Set(c, DeviceProperty.InitSettings, settings));
                // For InitSettings the extra argument is the number of bytes to read; asking for
                // exactly the 5000 written returns them unchanged.
                Assert.Equal(settings, Get(c, DeviceProperty.InitSettings, settings.Length));
                Assert.False(Set(c, DeviceProperty.InitSettings, new byte[0]));   // empty settings are refused
                User stranger = One(77, EnrollType.Card);
                Assert.False(c.GetProperty(UserProperty.AccessControlSettings, null, ref stranger, ref Unused));   // no such user
                Device device = null;
                object read = null;
                Assert.False(c.GetProperty(DeviceProperty.InitSettings, 100, ref device, ref read));   // the device holds 5000 bytes
                Assert.IsType<DateTime>(Get(c, DeviceProperty.DeviceTime));   // the connection is still in step
                c.Close();
            }
        }

        [Theory]
        [InlineData("0")]
        [InlineData("0x2910")]
        [InlineData("0x01122962")]
        public void DownloadsAllAndNewRecords(string model)
        {
            string file = Path.GetTempFileName();
            // Two attendance lines (A) and one management line (M); for M the fields after the
            // clock are verify, action and MDIN, so this one yields verify 0, action 9 and MDIN 1.
            File.WriteAllText(file, "A 5 2024-03-01T08:00:00 1 0\nA 9 2024-03-01T09:30:00 1 0\nM 5 2024-03-02T10:00:00 0 9 1\n");
            try
            {
                using (var standIn = Start(model, "--records " + file))
                {
                    var c = Open(standIn);
                    // The count comes as two 32-bit values, both 2 here; both fall to 0 once the
                    // records are cleared.
                    Assert.Equal(new byte[] { 2, 0, 0, 0, 2, 0, 0, 0 }, (byte[])Get(c, DeviceProperty.AttRecordsCount));
                    // Extra false asks for all attendance records, true for only the new ones;
                    // after this full download the new-only request comes back empty.
                    var all = (List<Record>)Get(c, DeviceProperty.AttRecords, false);
                    Assert.Equal(new ulong[] { 5, 9 }, all.ConvertAll(r => r.DIN).ToArray());
                    Assert.Equal(new DateTime(2024, 3, 1, 9, 30, 0), all[1].Clock);
                    Assert.Equal(1, all[1].Verify);
                    Assert.Empty((List<Record>)Get(c, DeviceProperty.AttRecords, true));
                    var management = (List<Record>)Get(c, DeviceProperty.ManagementRecords, true);
                    Assert.Equal(5UL, management[0].DIN);
                    Assert.Equal(1UL, management[0].MDIN);
                    Assert.Equal(0, management[0].Verify);
                    Assert.Equal(9, management[0].Action);
                    // Setting AttRecords with null data clears the stored records.
                    Assert.True(Set(c, DeviceProperty.AttRecords, null));
                    Assert.Equal(new byte[8], (byte[])Get(c, DeviceProperty.AttRecordsCount));
                    c.Close();
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        // A transport that keeps what the host sends and answers with the packets a test queued (none: a timeout).
        class Wire : ZdCommBase
        {
            public readonly MemoryStream Sent = new MemoryStream();
            /// <summary>
            /// Replies form one byte stream, so queued packets run together and a read may take
            /// bytes from several of them or come up short.
            /// </summary>
            readonly Queue<byte> replies = new Queue<byte>();

            public override bool Open() { return true; }
            public override void Close() { }
            public override int SendData(ref byte[] buffer, int size, int timeout) { Sent.Write(buffer, 0, size); return size; }
            public override int RecvData(ref byte[] buffer, int size, int timeout)
            {
                // The buffer is replaced by a fresh array of the asked size; the return value
                // counts the bytes actually available, 0 once the queue is empty.
                buffer = new byte[size];
                int n = 0;
                while (n < size && replies.Count > 0) buffer[n++] = replies.Dequeue();
                return n;
            }

            // Head, DN 1, body, u16 byte sum; bad = true spoils the sum.
            public Wire Reply(byte head1, byte head2, byte[] body, bool bad = false)
            {
                // The DN goes in as the little-endian pair 1, 0.
                var packet = new List<byte> { head1, head2, 1, 0 };
                packet.AddRange(body);
                // The sum covers both head bytes, the DN and the body, cut to 16 bits; starting it
                // at 1 makes it one too high.
                int sum = bad ? 1 : 0;
                packet.ForEach(b => sum += b);
                packet.AddRange(BitConverter.GetBytes((ushort)sum));
                packet.ForEach(replies.Enqueue);
                return this;
            }

            /// <summary>
            /// Response 0 is a plain acknowledgement; a non-zero response, such as the 3 used
            /// below, makes SendCommand return -1.
            /// </summary>
            public Wire Ack(int response = 0) { return Reply(0xAA, 0x55, BitConverter.GetBytes((ushort)response)); }
            public Wire Result(int ret, uint outParam, bool bad = false)
            {
                // ret sits in the third body byte, followed by outParam as four little-endian
                // bytes.
                var body = new List<byte> { 0, 0, (byte)ret, 0 };
                body.AddRange(BitConverter.GetBytes(outParam));
                return Reply(0xA5, 0x5A, body.ToArray(), bad);
            }
            public Wire Data(byte[] data, bool bad = false)
            {
                // A data packet prefixes its payload with the payload length as a 32-bit integer.
                var body = new List<byte>(BitConverter.GetBytes(data.Length));
                body.AddRange(data);
                return Reply(0x5A, 0xA5, body.ToArray(), bad);
            }
        }

        static Zd100DeviceComm Comm(Wire wire)
        {
            // Wire is set as Comm directly, so no Open is made.
            return new Zd100DeviceComm { Device = new Device { DN = 1 }, Comm = wire };
        }

        [Fact]
        public void CommandsAndResultsCarryAChecksum()
        {
            var wire = new Wire().Ack().Result(1, 0x12345678).Result(1, 5, true).Ack(3);
            var comm = Comm(wire);
            Assert.Equal(1, comm.SendCommand(ZdDeviceCommand.CMD_GLOG_GET, 0x10001, 0x100000002));   // truncated to 16 and 32 bits
            // The packet is 55 AA, DN 1, the command code's two bytes, the first parameter cut to
            // 0x0001, the second cut to 2, then the sum 0x55 + 0xAA + 1 + 7 + 1 + 1 + 2 = 0x10B
            // sent as 0B 01.
            Assert.Equal(new byte[] { 0x55, 0xAA, 1, 0, 0x07, 0x01, 1, 0, 2, 0, 0, 0, 0x0B, 0x01 }, wire.Sent.ToArray());
            ulong ret = 0, outParam = 0;
            Assert.Equal(1, comm.RecExeResult(ref ret, ref outParam));
            Assert.Equal(0x12345678UL, outParam);
            Assert.Equal(-1, comm.RecExeResult(ref ret, ref outParam));   // bad checksum
            Assert.Equal(-1, comm.SendCommand(ZdDeviceCommand.CMD_POWER_OFF, 0, 0));   // NAK
            Assert.Equal(0, comm.RecExeResult(ref ret, ref outParam));   // nothing comes: a timeout
            Assert.Equal(0, comm.SendCommand(ZdDeviceCommand.CMD_POWER_OFF, 0, 0));
            byte[] data = new byte[4];
            // With the queue drained, a data read also gets 0.
            Assert.Equal(0, comm.RecData(ref data, 4));
        }

        [Fact]
        public void BigDataTravelsInAckedChunks()
        {
            var wire = new Wire().Ack().Ack().Ack();
            var comm = Comm(wire);
            byte[] data = new byte[8192];
            Assert.Equal(1, comm.SendBigData(ref data, data.Length));   // 4096 + 4096 + an empty last frame
            byte[] sent = wire.Sent.ToArray();
            // Each frame wraps its payload in 10 bytes (head, DN, 32-bit length and sum), so the
            // three frames total 30 + 8192.
            Assert.Equal(3 * 10 + 8192, sent.Length);
            // Frames are 4106 bytes, so the third starts at 8212 and its length field at 8216
            // holds 0.
            Assert.Equal(0, BitConverter.ToInt32(sent, 2 * 4106 + 4));
            wire = new Wire().Data(new byte[100], true);
            comm = Comm(wire);
            // The spoiled sum makes RecBigData return -1 and answer with an AA 55 packet of
            // response 1, whose sum 0xAA + 0x55 + 1 + 1 = 0x101 is the trailing 01 01.
            Assert.Equal(-1, comm.RecBigData(ref data, 100));
            Assert.Equal(new byte[] { 0xAA, 0x55, 1, 0, 1, 0, 0x01, 0x01 }, wire.Sent.ToArray());   // NAK
        }

        [Fact]
        public void AFailedRecordDownloadFails()
        {
            // Two exchanges are queued, each an ack, a result with outParam 1 and a data packet;
            // only the second data packet has a spoiled sum.
            var wire = new Wire().Ack().Result(1, 1).Data(new byte[4]).Ack().Result(1, 1).Data(new byte[8], true);
            var connection = new Zd100Connection { DeviceComm = Comm(wire) };
            Device device = null;
            object records = null;
            // The spoiled packet makes the whole AttRecords read return false.
            Assert.False(connection.GetProperty(DeviceProperty.AttRecords, false, ref device, ref records));
        }
    }
}
