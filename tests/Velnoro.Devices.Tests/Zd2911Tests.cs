/*
 * Checks the ZD2911 connection against a StandIn process started with its protocol, and checks its
 * framing and packing helpers in isolation. WithDevice opens a TCP connection the way a caller
 * would and closes it afterwards. Tests then write and read users, fingerprints, photos, records,
 * settings and uploads, at times asking the process for a stored setting through StandIn.Command.
 * The last tests swap the transport for an in-memory Wire that stores each sent datagram and plays
 * back prepared ones. They also pack users and 16-byte log records through Zd2911Utils without any
 * connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Velnoro.Devices.Tests
{
    public class Zd2911Tests
    {
        /// <summary>
        /// Connection model value passed to StandIn.Device and CreateConnection to select the
        /// ZD2911 protocol.
        /// </summary>
        const int Zd2911 = 5;

        // Starts the stand-in with the ZD2911 protocol, opens a connection to it as a caller does and runs the job.
        static void WithDevice(string arguments, Action<DeviceConnection, Device, StandIn> job)
        {
            // Password 0 matches the default password StandIn.Device puts on the Device.
            using (var standIn = new StandIn("--zd2911 0 --password 0 " + arguments))
            {
                Device device = StandIn.Device(Zd2911, standIn.Ports["zd2911"]);
                DeviceConnection connection = DeviceConnection.CreateConnection(ref device);
                // A ZD2911 open returns 2911 on success and 0 when refused.
                Assert.Equal(2911, connection.Open());
                try
                {
                    job(connection, device, standIn);
                }
                finally
                {
                    // Close runs even when the job's assertions fail, before the process is
                    // disposed.
                    connection.Close();
                }
            }
        }

        static T Get<T>(DeviceConnection c, Device d, DeviceProperty property, object extraProperty = null, object extraData = null)
        {
            // extraData goes in as the request argument, such as a Zd2911Utils selector or a date
            // range, and comes back holding the result, which is cast to T.
            Assert.True(c.GetProperty(property, extraProperty, ref d, ref extraData), property + " failed");
            return (T)extraData;
        }

        // A user with one fingerprint (a template whose last two bytes are the sum of its first 500), a password and a card.
        static User MakeUser(ulong din, string name, int finger, string password, string card)
        {
            var templates = new byte[5020];
            ushort sum = 0;
            // Ten 502-byte slots of 500 template bytes and a 16-bit sum, with only the finger's
            // slot filled; each byte is din * 3 + i cut to a byte, and the assigned value is added
            // to a wrapping ushort, so for DIN 7 and finger 3 the slot at 1506 starts at 21 and
            // its sum lands at 2006.
            for (int i = 0; i < 500; i++) sum += templates[finger * 502 + i] = (byte)(din * 3 + (ulong)i);
            BitConverter.GetBytes(sum).CopyTo(templates, finger * 502 + 500);
            var user = new User { DIN = din, UserName = name, Privilege = 1, Enable = true };
            // The enroll type sets the finger's bit plus bits 10 and 11; finger 3 gives 8 | 3072 =
            // 3080, the value the listing returns below.
            user.Enrolls.Add(new Enroll { DIN = din, EnrollType = (EnrollType)(1 << finger | 3 << 10), Fingerprint = templates, Password = password, CardID = card });
            return user;
        }

        [Fact]
        public void OpenRefusesAWrongPassword()
        {
            using (var standIn = new StandIn("--zd2911 0 --password 1234"))
            {
                Device wrong = StandIn.Device(Zd2911, standIn.Ports["zd2911"], "4321");
                // A password that differs from the configured one makes Open return 0.
                Assert.Equal(0, DeviceConnection.CreateConnection(ref wrong).Open());
                Device right = StandIn.Device(Zd2911, standIn.Ports["zd2911"], "1234");
                DeviceConnection connection = DeviceConnection.CreateConnection(ref right);
                Assert.Equal(2911, connection.Open());
                connection.Close();
            }
        }

        [Fact]
        public void ClockIsSetAndReadBack()
        {
            WithDevice("", (c, d, s) =>
            {
                var time = new DateTime(2024, 2, 29, 23, 59, 30);
                Assert.True(c.SetProperty(DeviceProperty.DeviceTime, null, d, time));
                // The clock read back must lie 0 to 5 seconds after the time set, including the
                // leap-day date.
                Assert.InRange((Get<DateTime>(c, d, DeviceProperty.DeviceTime) - time).TotalSeconds, 0, 5);
            });
        }

        [Fact]
        public void UsersAreWrittenReadBackAndDeleted()
        {
            WithDevice("", (c, d, s) =>
            {
                User ann = MakeUser(7, "Ann", 3, "1234", "777"), bob = MakeUser(9, "Bob", 0, "99", "12345");
                Assert.True(c.SetProperty(UserProperty.Enroll, null, ann, false));
                Assert.True(c.SetProperty(UserProperty.Enroll, null, bob, false));
                // Both users come back from the listing in DIN order.
                var users = Get<List<User>>(c, d, DeviceProperty.Enrolls, 0UL);
                Assert.Equal(new ulong[] { 7, 9 }, users.Select(u => u.DIN));
                Assert.Equal((EnrollType)(1 << 3 | 3 << 10), users[0].Enrolls[0].EnrollType);

                object none = null;
                var read = new User { DIN = 9 };
                // A user with only a DIN set is filled in from the device: name, password, card
                // and the full ten-slot template buffer.
                Assert.True(c.GetProperty(UserProperty.Enroll, null, ref read, ref none));
                Assert.Equal(new object[] { "Bob", "99", "12345" }, new object[] { read.UserName, read.Enrolls[0].Password, read.Enrolls[0].CardID });
                Assert.Equal(bob.Enrolls[0].Fingerprint, read.Enrolls[0].Fingerprint);
                var finger = new User { DIN = 7 };
                // Here enroll type 3 names the finger slot rather than a bit, and a 502-byte
                // buffer takes just that slot.
                finger.Enrolls.Add(new Enroll { DIN = 7, EnrollType = (EnrollType)3, Fingerprint = new byte[502] });
                Assert.True(c.GetProperty(UserProperty.UserEnroll, UserEnrollCommand.ReadFingerprint, ref finger, ref none));
                Assert.Equal(ann.Enrolls[0].Fingerprint.Skip(3 * 502).Take(502), finger.Enrolls[0].Fingerprint);
                // Into a user's ten-template buffer the finger goes to its own slot, where a write takes it from.
                var fingers = new User { DIN = 7 };
                fingers.Enrolls.Add(new Enroll { DIN = 7, EnrollType = (EnrollType)3, Fingerprint = new byte[5020] });
                Assert.True(c.GetProperty(UserProperty.UserEnroll, UserEnrollCommand.ReadFingerprint, ref fingers, ref none));
                // Ann has only slot 3 filled and the new buffer starts as zeros, so all 5020 bytes
                // match once slot 3 is placed.
                Assert.Equal(ann.Enrolls[0].Fingerprint, fingers.Enrolls[0].Fingerprint);

                // A photo travels in 1024-byte datagrams both ways.
                var photo = new User { DIN = 7 };
                // The photo bytes ride in the Fingerprint field; i / 7 cut to a byte gives runs of
                // seven equal bytes across all 30696.
                photo.Enrolls.Add(new Enroll { DIN = 7, Fingerprint = Enumerable.Range(0, 30696).Select(i => (byte)(i / 7)).ToArray() });
                Assert.True(c.SetProperty(UserProperty.UserEnroll, UserEnrollCommand.WritePhoto, photo, null));
                var photoRead = new User { DIN = 7 };
                photoRead.Enrolls.Add(new Enroll { DIN = 7, Fingerprint = new byte[30696] });
                Assert.True(c.GetProperty(UserProperty.UserEnroll, UserEnrollCommand.ReadPhoto, ref photoRead, ref none));
                Assert.Equal(photo.Enrolls[0].Fingerprint, photoRead.Enrolls[0].Fingerprint);

                // Setting Enrolls with a DIN as data deletes that user, so user 7 alone remains
                // and reading user 9 fails.
                Assert.True(c.SetProperty(DeviceProperty.Enrolls, null, d, 9UL));
                Assert.Single(Get<List<User>>(c, d, DeviceProperty.Enrolls, 0UL));
                Assert.False(c.GetProperty(UserProperty.Enroll, null, ref read, ref none));
            });
        }

        [Fact]
        public void RecordsAreDownloadedAllThenOnlyNew()
        {
            string file = Path.GetTempFileName();
            // Records 1 to 100 fall on 1 January and 101 to 103 on 2 January, with minute i % 60
            // and action i % 2; the last, i = 102, is 08:42 with action 0.
            var lines = Enumerable.Range(0, 103).Select(i => string.Format("A {0} 2024-01-{1:D2}T08:{2:D2}:00 1 {3}", i + 1, i < 100 ? 1 : 2, i % 60, i % 2)).ToList();
            // The M line yields DIN 1, verify 0, action 3 and MDIN 2; the E line below is read
            // back through AttExRecords.
            lines.Add("M 1 2024-01-01T09:00:00 0 3 2");
            lines.Add("E 5 2024-01-02T10:00:00 1 0");
            File.WriteAllLines(file, lines);
            try
            {
                WithDevice("--records " + file, (c, d, s) =>
                {
                    DateTime day1 = new DateTime(2024, 1, 1), day2 = day1.AddDays(1);
                    // With extra true the count is of new records; all 103 start as new.
                    Assert.Equal(103, Get<int>(c, d, DeviceProperty.AttRecordsCount, true));
                    // 103 records come in a batch of 100 and one of 3.
                    var all = Get<List<Record>>(c, d, DeviceProperty.AttRecords, new List<bool> { false, false }, new List<DateTime> { day1, day2 });
                    Assert.Equal(Enumerable.Range(1, 103).Select(i => (ulong)i), all.Select(r => r.DIN));
                    Assert.Equal(new object[] { new DateTime(2024, 1, 2, 8, 42, 0), 1, 0 }, new object[] { all[102].Clock, all[102].Verify, all[102].Action });
                    // Reading the first day with the clear flag leaves the second day's records as the new ones.
                    Assert.Equal(100, (Get<List<Record>>(c, d, DeviceProperty.AttRecords, new List<bool> { false, true }, new List<DateTime> { day1, day1 })).Count);
                    // A flag list holding only true asks for new records; reading them also marks
                    // them read, so the new count then drops to 0.
                    var fresh = Get<List<Record>>(c, d, DeviceProperty.AttRecords, new List<bool> { true });
                    Assert.Equal(new ulong[] { 101, 102, 103 }, fresh.Select(r => r.DIN));
                    Assert.Equal(0, Get<int>(c, d, DeviceProperty.AttRecordsCount, true));

                    // Management and AttEx records are read new-only the same way.
                    var management = Get<List<Record>>(c, d, DeviceProperty.ManagementRecords, new List<bool> { true });
                    Assert.Equal(new object[] { 1UL, 2UL, 3 }, new object[] { management[0].DIN, management[0].MDIN, management[0].Action });
                    Assert.Equal(5UL, (Get<List<Record>>(c, d, DeviceProperty.AttExRecords, new List<bool> { true }))[0].DIN);
                    Assert.True(c.SetProperty(DeviceProperty.AttRecords, null, d, null));
                    // After clearing with null data, a count over the two-day range with extra
                    // false is 0.
                    Assert.Equal(0, Get<int>(c, d, DeviceProperty.AttRecordsCount, false, new List<DateTime> { day1, day2 }));
                });
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void DeviceInformationIsRead()
        {
            WithDevice("", (c, d, s) =>
            {
                // The extraData argument selects which string field is read.
                Assert.Equal("StandIn-1.0", Get<string>(c, d, DeviceProperty.FirmwareVersion, null, Zd2911Utils.DeviceFirmwareVersion));
                Assert.Equal("ZD2911", Get<string>(c, d, DeviceProperty.Model, null, Zd2911Utils.DeviceModel));
                var mac = new byte[] { 2, 1, 2, 3, 4, 5 };
                Assert.True(c.SetProperty(DeviceProperty.MacAddress, null, d, mac));
                Assert.Equal(mac, Get<byte[]>(c, d, DeviceProperty.MacAddress));
                Assert.True(c.SetProperty(UserProperty.UserName, null, new User { DIN = 4, UserName = "Eve" }, null));
                // After a name is written for DIN 4, the first status counter reads 1 and the next
                // four read 0.
                Assert.Equal(new uint[] { 1, 0, 0, 0, 0 }, (Get<uint[]>(c, d, DeviceProperty.Status)).Take(5));
            });
        }

        [Fact]
        public void SettingsAreKeptAndInitCleared()
        {
            WithDevice("", (c, d, s) =>
            {
                Assert.True(c.SetProperty(DeviceProperty.WelcomeTitle, Zd2911Utils.DeviceTile, d, "Welcome"));
                Assert.Equal("Welcome", Get<string>(c, d, DeviceProperty.WelcomeTitle, null, Zd2911Utils.DeviceTile));
                var holidays = new byte[300];
                // Thirty 10-byte entries numbered 1 to 30 in their first byte; byte 12, inside the
                // second entry, is also marked.
                for (int i = 0; i < 30; i++) holidays[i * 10] = (byte)(i + 1);
                holidays[12] = 42;
                Assert.True(c.SetProperty(DeviceProperty.Attendance, AttendanceCommand.Holiday, d, holidays));
                Assert.Equal(holidays, Get<byte[]>(c, d, DeviceProperty.Attendance, AttendanceCommand.Holiday));
                // The power timer: 12 entries of 4 bytes.
                var timers = new byte[48];
                new byte[] { 8, 0, 1, 1, 18, 30, 0, 1 }.CopyTo(timers, 0);
                // The 48 bytes travel as a string decoded as UTF-16 little-endian, 24 characters,
                // and are compared as a string after reading back.
                string powerTimes = System.Text.Encoding.Unicode.GetString(timers);
                Assert.True(c.SetProperty(DeviceProperty.PowerOnOffTime, Zd2911Utils.DevicePowerTimer, d, powerTimes));
                Assert.Equal(powerTimes, Get<string>(c, d, DeviceProperty.PowerOnOffTime, null, Zd2911Utils.DevicePowerTimer));
                Assert.True(c.SetProperty(DeviceProperty.Enable, null, d, 0));
                // Screen brightness is refused by the ZD2911.
                Assert.False(c.SetProperty(DeviceProperty.ScreenBrightness, null, d, 5));
                // InitSettings with null data resets the settings, so the welcome title reads back
                // empty.
                Assert.True(c.SetProperty(DeviceProperty.InitSettings, null, d, null));
                Assert.Equal("", Get<string>(c, d, DeviceProperty.WelcomeTitle, null, Zd2911Utils.DeviceTile));
            });
        }

        [Fact]
        public void SoundAndResourceAreUploaded()
        {
            WithDevice("", (c, d, s) =>
            {
                var sound = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
                Assert.True(c.SetProperty(DeviceProperty.UploadSound, new List<int> { 3, 0 }, d, sound));
                // The sound given slot 3 in the list is stored under the key ending in 3, which
                // the device command returns as uppercase hex without dashes.
                Assert.Equal(BitConverter.ToString(sound).Replace("-", ""), s.Command("setting 2911.sound.3"));
                var image = Enumerable.Range(0, 2000).Select(i => (byte)(i % 251)).ToArray();
                Assert.True(c.SetProperty(DeviceProperty.Resource, new List<uint> { Zd2911Utils.Resource_IMG_QRCODE, 1, 0 }, d, image));
                Assert.Equal(BitConverter.ToString(image).Replace("-", ""), s.Command("setting 2911.res.269.1"));
                // A DataFile upload is refused.
                Assert.False(c.SetProperty(DeviceProperty.DataFile, null, d, image));
            });
        }
        [Fact]
        public void LastFullBatchMarksTheNewRecordsRead()
        {
            string file = Path.GetTempFileName();
            // 200 records on one clock make exactly two full batches of 100.
            File.WriteAllLines(file, Enumerable.Range(0, 200).Select(i => "A " + (i + 1) + " 2024-03-01T10:00:00 1 0"));
            try
            {
                WithDevice("--records " + file, (c, d, s) =>
                {
                    Assert.Equal(200, Get<List<Record>>(c, d, DeviceProperty.AttRecords, new List<bool> { true }).Count);
                    // Even though the last batch is full, the new-only read leaves none of the 200
                    // new.
                    Assert.Equal(0, Get<int>(c, d, DeviceProperty.AttRecordsCount, true));
                });
            }
            finally
            {
                File.Delete(file);
            }
        }

        // Takes what Zd2911DeviceComm hands to its transport and plays back prepared datagrams (of the size asked or refused).
        sealed class Wire : ZdCommBase
        {
            /// <summary>
            /// Each SendData call is kept as its own datagram, copied to its first size bytes.
            /// </summary>
            public readonly List<byte[]> Sent = new List<byte[]>();
            public readonly Queue<byte[]> Replies = new Queue<byte[]>();
            public override bool Open() { return true; }
            public override void Close() { }
            public override int SendData(ref byte[] buffer, int size, int timeout) { Sent.Add(buffer.Take(size).ToArray()); return size; }
            /// <summary>
            /// Each read takes the next prepared datagram whole and succeeds only when its length
            /// equals the size asked, returning 0 otherwise; an empty queue throws.
            /// </summary>
            public override int RecvData(ref byte[] buffer, int size, int timeout) { buffer = Replies.Dequeue(); return buffer.Length == size ? size : 0; }
        }

        static ushort Sum(byte[] b, int n)
        {
            ushort sum = 0;
            // A 16-bit byte sum that wraps, the same checksum the asserts expect in sent frames.
            for (int i = 0; i < n; i++) sum += b[i];
            return sum;
        }

        static byte[] Framed(ushort head, ushort cmd, byte[] payload, int sumAt)
        {
            // The frame reserves room up to the sum position plus two bytes; bytes 2 and 3 stay
            // zero, the 16-bit payload length goes at 6 and the payload at 8. BitConverter writes
            // little-endian, so head 0x55AA begins the frame with AA 55 and 0x5AA5 with A5 5A.
            var f = new byte[Math.Max(sumAt, 8 + payload.Length) + 2];
            BitConverter.GetBytes(head).CopyTo(f, 0);
            BitConverter.GetBytes(cmd).CopyTo(f, 4);
            BitConverter.GetBytes((ushort)payload.Length).CopyTo(f, 6);
            payload.CopyTo(f, 8);
            BitConverter.GetBytes(Sum(f, sumAt)).CopyTo(f, sumAt);
            return f;
        }

        [Fact]
        public void FramesCarryByteSumChecksums()
        {
            var wire = new Wire();
            // Wire is set as Comm directly and no Open is made.
            var comm = new Zd2911DeviceComm { Device = new Device { CommunicationType = CommunicationType.Tcp, DN = 1 }, Comm = wire };
            // A command is one 28-byte datagram with the sum of bytes 0..25 at 26.
            byte[] time = { 24, 2, 29, 23, 59, 30 }, reply = null;
            Assert.Equal(1, comm.SendCommand(ZdDeviceCommand.CMD2911_SET_SYS_TIME_CODE, 1, 6));
            Assert.Equal(1, comm.SendData(ref time, time.Length));
            // SendCommand and the following SendData arrive together as the one datagram Sent[0]:
            // head 55 AA, DN 1, the command bytes, length 6, then the first time byte 24.
            Assert.Equal(new byte[] { 0x55, 0xAA, 1, 0, 0x4A, 0x02, 6, 0, 24 }, wire.Sent[0].Take(9));
            Assert.Equal(28, wire.Sent[0].Length);
            Assert.Equal(Sum(wire.Sent[0], 26), BitConverter.ToUInt16(wire.Sent[0], 26));
            // Its answer is taken when the sum matches, refused when a byte changed.
            byte[] ack = Framed(0x55AA, 0x024A, new byte[2], 26);
            wire.Replies.Enqueue(ack);
            Assert.Equal(1, comm.RecData(ref reply, 0));
            ack[9]++;
            wire.Replies.Enqueue(ack);
            // ack[9] lies in the payload, so only the sum check catches the change.
            Assert.Equal(-1, comm.RecData(ref reply, 0));

            // Data: header and payload, the sum of bytes 0..len+7 at len+8, padded to a multiple of 4.
            byte[] data = Enumerable.Range(0, 1501).Select(i => (byte)i).ToArray();
            Assert.Equal(1, comm.SendCommand(ZdDeviceCommand.CMD2911_SET_RESOURCE_CODE, 0, 1501));
            Assert.Equal(1, comm.SendBigData(ref data, data.Length));
            // The resource command and its 1501 bytes form Sent[1]: 8 + 1501 + 2 = 1511 bytes,
            // padded to 1512, with the sum at 1509.
            Assert.Equal(1512, wire.Sent[1].Length);
            Assert.Equal(Sum(wire.Sent[1], 1509), BitConverter.ToUInt16(wire.Sent[1], 1509));
            // Its answer: an 8-byte header, then payload and sum in datagrams of 1024 bytes and the rest.
            for (int tamper = 0; tamper < 2; tamper++)
            {
                // 1100 payload bytes with the sum at 1108 give a 1110-byte frame, split into 8,
                // 1024 and 78 bytes.
                byte[] answer = Framed(0x5AA5, 0x0310, Enumerable.Repeat((byte)tamper, 1100).ToArray(), 1108);
                // On the second pass byte 500 changes after the sum was computed, so the read
                // fails with -1.
                answer[500] += (byte)tamper;
                foreach (var part in new[] { answer.Take(8), answer.Skip(8).Take(1024), answer.Skip(1032) }) wire.Replies.Enqueue(part.ToArray());
                Assert.Equal(tamper == 0 ? 1 : -1, comm.RecBigData(ref reply, 0));
            }
            // After the failed read, reply still holds a 1110-byte frame: header, payload and sum.
            Assert.Equal(1110, reply.Length);
        }

        [Fact]
        public void UserRecordsAndLogBitsPackBothWays()
        {
            User ann = MakeUser(7, "Ann", 3, "1234", "777"), back = new User();
            byte[] record = Zd2911Utils.ConvertUserToBytes(ann);
            Assert.True(Zd2911Utils.ConvertBytesToUser(record, ref back));
            Assert.Equal(new object[] { 7UL, "Ann", "1234", "777", ann.Enrolls[0].EnrollType },
                new object[] { back.DIN, back.UserName, back.Enrolls[0].Password, back.Enrolls[0].CardID, back.Enrolls[0].EnrollType });
            Assert.Equal(ann.Enrolls[0].Fingerprint, back.Enrolls[0].Fingerprint);
            // The record's template block starts at byte 116, so this changes byte 10 of finger
            // 3's slot.
            record[116 + 3 * 502 + 10]++;
            Assert.False(Zd2911Utils.ConvertBytesToUser(record, ref back));   // a template whose sum no longer matches

            // A saved .bin file of 16-byte attendance records: DIN, then the packed date, status and time bits.
            string file = Path.GetTempFileName();
            // As the expected values pair them, SetGLogStatus takes action, verify and job code,
            // and SetGLogTime takes antipassback, DN, hour, minute and second.
            File.WriteAllBytes(file, BitConverter.GetBytes(42UL).Concat(Zd2911Utils.SetGLogDate(2024, 12, 31))
                .Concat(Zd2911Utils.SetGLogStatus(3, 17, 5)).Concat(Zd2911Utils.SetGLogTime(1, 1234, 23, 58, 59)).ToArray());
            try
            {
                // Port 1 is never used: the connection is not opened, and BinFileRecord reads the
                // file named in the extra argument.
                Device d = StandIn.Device(Zd2911, 1);
                object records = null;
                Assert.True(DeviceConnection.CreateConnection(ref d).GetProperty(DeviceProperty.BinFileRecord, file, ref d, ref records));
                Record r = ((List<Record>)records).Single();
                Assert.Equal(new object[] { 42UL, new DateTime(2024, 12, 31, 23, 58, 59), 3, 17, 5, 1, 1234 },
                    new object[] { r.DIN, r.Clock, r.Action, r.Verify, r.JobCode, r.Antipassback, r.DN });
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
