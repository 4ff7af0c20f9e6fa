/*
 * Runs DeviceConnection end to end for the ZD3000 and ZD29xx families against a StandIn reached
 * over TCP, and checks the framing of Zd3000DeviceComm on an in-memory link. Each theory first
 * calls Open, which creates a StandIn with password 1234 and the chosen model, connects with the
 * given ConnectionModel, and keeps both in fields that Dispose closes. xUnit builds a new instance
 * for each test case, so nothing carries over between them. StandIn.Command changes the peer's
 * clock, logs and photos between calls, while Get and Set wrap the property calls. The facts at
 * the end build twelve-byte staffs and XOR them with the password-derived key themselves, so the
 * bytes the comm writes and the replies it parses can be compared exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Velnoro.Devices.Tests
{
    // ZD3000 (ConnectionModel 4) and ZD2910 (ConnectionModel 3) over TCP against the stand-in's Staff protocol.
    // Each theory runs for a ZD3000 and a ZD2910, and for a ZD2912 where its names and records differ; the stand-in's
    // --model says which the host meets.
    public class Zd3000Tests : IDisposable
    {
        /// <summary>
        /// Each row is a ConnectionModel and a model number for the StandIn, where 0 means a
        /// ZD3000, as the name mapping in DeviceInformation shows.
        /// </summary>
        public static IEnumerable<object[]> Families()
        {
            yield return new object[] { 4, 0 };
            yield return new object[] { 3, 0x2910 };
        }

        /// <summary>
        /// Adds a ZD2912 row to the two families. Only theories whose names or records differ for
        /// that model use this source.
        /// </summary>
        public static IEnumerable<object[]> Models()
        {
            return Families().Concat(new[] { new object[] { 3, 0x2912 } });
        }

        /// <summary>
        /// Set by Open and released by Dispose. A test that never calls Open leaves both null,
        /// which Dispose checks for.
        /// </summary>
        StandIn standIn;
        DeviceConnection connection;

        /// <summary>
        /// The extra arguments are added to the StandIn command line before the port option, for
        /// example a records file. Open must return 3000 for a ZD3000 and 2910 for either ZD29xx
        /// model, so a ZD2912 also reports 2910.
        /// </summary>
        DeviceConnection Open(int connectionModel, int model, string extra = "")
        {
            standIn = new StandIn("--password 1234 --model " + model + " " + extra + " --zd3000 0");
            Device device = StandIn.Device(connectionModel, standIn.Ports["zd3000"], "1234");
            connection = DeviceConnection.CreateConnection(ref device);
            Assert.Equal(model == 0 ? 3000 : 2910, connection.Open());
            return connection;
        }

        /// <summary>
        /// Closes the connection before disposing the StandIn, so the link is shut while its peer
        /// still exists.
        /// </summary>
        public void Dispose()
        {
            if (connection != null) connection.Close();
            if (standIn != null) standIn.Dispose();
        }

        /// <summary>
        /// A failed read stops the test with the property name as the message. Only the data
        /// out-parameter is returned, and the device out-parameter is dropped.
        /// </summary>
        object Get(DeviceProperty property, object extra = null)
        {
            Device device = null;
            object data = null;
            Assert.True(connection.GetProperty(property, extra, ref device, ref data), property.ToString());
            return data;
        }

        /// <summary>
        /// Passes null as the user, because this helper is only used for device-level properties.
        /// It returns the result instead of asserting, so callers can expect a false.
        /// </summary>
        bool Set(DeviceProperty property, object extra, object data)
        {
            return connection.SetProperty(property, extra, null, data);
        }

        /// <summary>
        /// The single enroll carries the same DIN as the user, which the enroll writes and reads
        /// below rely on.
        /// </summary>
        static User NewUser(ulong din, EnrollType type)
        {
            var user = new User { DIN = din };
            user.Enrolls.Add(new Enroll { DIN = din, EnrollType = type });
            return user;
        }

        [Theory, MemberData(nameof(Families))]
        public void WrongPasswordIsRefused(int connectionModel, int model)
        {
            Open(connectionModel, model);
            // A second connection to the same port with the wrong password. A refused Open returns
            // 0 instead of a model number.
            Device device = StandIn.Device(connectionModel, standIn.Ports["zd3000"], "4321");
            DeviceConnection other = DeviceConnection.CreateConnection(ref device);
            Assert.Equal(0, other.Open());
            other.Close();
        }

        [Theory, MemberData(nameof(Families))]
        public void ClockIsReadAndSet(int connectionModel, int model)
        {
            Open(connectionModel, model);
            Assert.Equal("ok", standIn.Command("zd3000-clock 2020-02-29T13:14:15"));
            // The StandIn clock is set first, so this read shows the host parsing the device time,
            // including a leap day.
            Assert.Equal(new DateTime(2020, 2, 29, 13, 14, 15), (DateTime)Get(DeviceProperty.DeviceTime), new TimeComparer());
            // Null data sets the device to the host's current time, which the next read compares
            // with DateTime.Now.
            Assert.True(Set(DeviceProperty.DeviceTime, null, null));
            Assert.Equal(DateTime.Now, (DateTime)Get(DeviceProperty.DeviceTime), new TimeComparer());
        }

        /// <summary>
        /// Treats two times as equal when they are less than 3 seconds apart, which absorbs the
        /// delay between setting and reading the clock.
        /// </summary>
        sealed class TimeComparer : IEqualityComparer<DateTime>
        {
            public bool Equals(DateTime a, DateTime b) { return Math.Abs((a - b).TotalSeconds) < 3; }
            /// <summary>
            /// A constant hash is the only hash that agrees with an equality based on a tolerance.
            /// Assert.Equal only uses Equals here.
            /// </summary>
            public int GetHashCode(DateTime d) { return 0; }
        }

        [Theory, MemberData(nameof(Models))]
        public void UsersEnrollsAndNames(int connectionModel, int model)
        {
            Open(connectionModel, model);
            // 1404 bytes following the pattern i * 7, truncated to a byte, so any reordering or
            // truncation of the template shows up in the comparison.
            byte[] finger = Enumerable.Range(0, 1404).Select(i => (byte)(i * 7)).ToArray();
            User ann = NewUser(7, EnrollType.Finger3);
            ann.Enrolls[0].Fingerprint = finger;
            ann.UserName = "Ann Lee";
            ann.Privilege = 1;
            // The extra value true writes the enroll. The call with false further down deletes the
            // user.
            Assert.True(connection.SetProperty(UserProperty.Enroll, true, ann, null));
            Assert.True(connection.SetProperty(UserProperty.UserName, null, ann, null));
            Assert.True(connection.SetProperty(UserProperty.Privilege, null, ann, null));
            User bob = NewUser(8, EnrollType.Password);
            bob.Enrolls[0].Password = "314159";
            Assert.True(connection.SetProperty(UserProperty.Enroll, true, bob, null));
            // Replaces bob's only local enroll with a card. The device keeps the earlier password
            // as well, so the listing shows both, in the order they were added.
            bob.Enrolls[0] = new Enroll { DIN = 8, EnrollType = EnrollType.Card, CardID = "4000000001" };
            Assert.True(connection.SetProperty(UserProperty.Enroll, true, bob, null));

            var users = (List<User>)Get(DeviceProperty.Enrolls);
            Assert.Equal(new ulong[] { 7, 8 }, users.Select(u => u.DIN));
            Assert.Equal("Finger3", string.Join(" ", users[0].Enrolls.Select(e => e.EnrollType)));
            Assert.Equal("Password Card", string.Join(" ", users[1].Enrolls.Select(e => e.EnrollType)));
            Assert.Equal(1, users[0].Privilege);
            Assert.True(users[1].Enable);

            User read = NewUser(7, EnrollType.Finger3);
            object none = null;
            // Reads fill the passed user in place. The enroll type on read.Enrolls[0] chooses
            // which template is fetched.
            Assert.True(connection.GetProperty(UserProperty.Enroll, null, ref read, ref none));
            Assert.Equal(finger, read.Enrolls[0].Fingerprint);
            Assert.True(connection.GetProperty(UserProperty.UserName, null, ref read, ref none));
            Assert.Equal("Ann Lee", read.UserName);
            Assert.True(connection.GetProperty(UserProperty.Privilege, null, ref read, ref none));
            Assert.Equal(1, read.Privilege);
            if (model != 0)
            {
                // a ZD29xx opened as ConnectionModel 4 reads the privilege as it writes and lists it: unmapped
                Device device = StandIn.Device(4, standIn.Ports["zd3000"], "1234");
                DeviceConnection other = DeviceConnection.CreateConnection(ref device);
                Assert.Equal(2910, other.Open());
                Assert.True(other.GetProperty(UserProperty.Privilege, null, ref read, ref none));
                Assert.Equal(1, read.Privilege);
                other.Close();
            }
            read = NewUser(8, EnrollType.Password);
            Assert.True(connection.GetProperty(UserProperty.Enroll, null, ref read, ref none));
            Assert.Equal("314159", read.Enrolls[0].Password);
            read.Enrolls[0] = new Enroll { DIN = 8, EnrollType = EnrollType.Card };
            Assert.True(connection.GetProperty(UserProperty.Enroll, null, ref read, ref none));
            Assert.Equal("4000000001", read.Enrolls[0].CardID);
            read.Enrolls[0] = new Enroll { DIN = 8, EnrollType = EnrollType.Finger5 };
            Assert.False(connection.GetProperty(UserProperty.Enroll, null, ref read, ref none));   // the device nacks
            Assert.True(connection.SetProperty(UserProperty.UserExtInfo, null, bob, null));   // a remote enroll asked for

            // Deleting ann leaves only bob. Setting Enrolls with null data then clears every user.
            Assert.True(connection.SetProperty(UserProperty.Enroll, false, ann, null));
            Assert.Equal(new ulong[] { 8 }, ((List<User>)Get(DeviceProperty.Enrolls)).Select(u => u.DIN));
            Assert.True(Set(DeviceProperty.Enrolls, null, null));
            Assert.Empty((List<User>)Get(DeviceProperty.Enrolls));
        }

        [Theory, MemberData(nameof(Models))]
        public void RecordsAllAndNew(int connectionModel, int model)
        {
            string file = Path.GetTempFileName();
            // Two attendance lines (A) and one management line (M). The M line's last field, 1,
            // comes back as MDIN and the 3 before it as the Action.
            File.WriteAllLines(file, new[] { "A 5 2024-03-01T08:00:00 1 0", "A 6 2024-03-01T08:05:30 2 0", "M 5 2024-02-01T10:00:00 0 3 1" });
            Open(connectionModel, model, "--records " + file);
            // Deleting the file right after Open only works if the StandIn has already read it by
            // then.
            File.Delete(file);
            // Compared as raw bytes. The host does not decode the count.
            Assert.Equal(new byte[] { 2, 0, 0, 0, 2, 0, 0, 0 }, (byte[])Get(DeviceProperty.AttRecordsCount));
            var all = (List<Record>)Get(DeviceProperty.AttRecords, false);
            Assert.Equal(new ulong[] { 5, 6 }, all.Select(r => r.DIN));
            Assert.Equal(new DateTime(2024, 3, 1, 8, 5, 30), all[1].Clock);
            Assert.Equal(2, all[1].Verify);
            Assert.Equal("ok", standIn.Command("zd3000-log A 9 1 0"));
            // With true, only new records are read. The first such read gets just the logged DIN 9
            // and the second gets none, while a full read still returns all three.
            Assert.Equal(new ulong[] { 9 }, ((List<Record>)Get(DeviceProperty.AttRecords, true)).Select(r => r.DIN));
            Assert.Empty((List<Record>)Get(DeviceProperty.AttRecords, true));
            Assert.Equal(3, ((List<Record>)Get(DeviceProperty.AttRecords, false)).Count);

            var management = (List<Record>)Get(DeviceProperty.ManagementRecords, false);
            Assert.Equal(new[] { "5 1 3 2024-02-01" }, management.Select(r => r.DIN + " " + r.MDIN + " " + r.Action + " " + r.Clock.ToString("yyyy-MM-dd")));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 1, 0, 0, 0 }, (byte[])Get(DeviceProperty.ManagementRecordsCount));
            Assert.True(Set(DeviceProperty.AttRecords, null, null));
            Assert.True(Set(DeviceProperty.ManagementRecords, null, null));
            Assert.Empty((List<Record>)Get(DeviceProperty.AttRecords, false));
            Assert.Empty((List<Record>)Get(DeviceProperty.ManagementRecords, false));
        }

        static byte[] Bytes(int size, int seed)
        {
            // Entry i is i * seed + 1, truncated to a byte. For example, Bytes(3, 3) is 1, 4, 7.
            return Enumerable.Range(0, size).Select(i => (byte)(i * seed + 1)).ToArray();
        }

        [Theory, MemberData(nameof(Families))]
        public void DeviceInformation(int connectionModel, int model)
        {
            Open(connectionModel, model);
            string name = model == 0 ? "ZD3000" : model == 0x2910 ? "ZD2910" : "ZD2912";
            Assert.Equal(name + " stand-in 1.0", Get(DeviceProperty.FirmwareVersion));
            // The serial comes back as a NUL-padded ASCII buffer, so it is trimmed before
            // comparing.
            byte[] serial = (byte[])Get(DeviceProperty.Status, DeviceZD3000Status.SerialNumber);
            Assert.Equal("STANDIN-0001", Encoding.ASCII.GetString(serial).TrimEnd('\0'));
            User user = NewUser(3, EnrollType.Card);
            user.Enrolls[0].CardID = "99";
            Assert.True(connection.SetProperty(UserProperty.Enroll, true, user, null));
            // After one card enroll, CardCount is a four-byte integer equal to 1, compared against
            // the host's BitConverter encoding of 1.
            Assert.Equal(BitConverter.GetBytes(1), Get(DeviceProperty.Status, DeviceZD3000Status.CardCount));
        }

        [Theory, MemberData(nameof(Families))]
        public void SettingsAreReadBack(int connectionModel, int model)
        {
            Open(connectionModel, model);
            foreach (var block in new[] { Tuple.Create(DeviceProperty.Bell, 60), Tuple.Create(DeviceProperty.Message, 720) })
            {
                byte[] data = Bytes(block.Item2, 3);
                Assert.True(Set(block.Item1, null, data));
                Assert.Equal(data, Get(block.Item1));
            }
            var sizes = new[] { Tuple.Create(AccessContorlCommand.GroupTime, 320), Tuple.Create(AccessContorlCommand.TimeZone, 224),
                Tuple.Create(AccessContorlCommand.LockGroup, 20) };
            foreach (var access in sizes)
            {
                // Each block uses its command's enum value as the seed, so blocks of different
                // types hold different bytes.
                byte[] data = Bytes(access.Item2, (int)access.Item1);
                Assert.True(connection.SetProperty(DeviceProperty.AccessControlSettings, access.Item1, null, data));
                Assert.Equal(data, Get(DeviceProperty.AccessControlSettings, access.Item1));
            }
            // Even bytes hold i % 60 and odd bytes hold i % 24. The fourth pair, bytes 6 and 7,
            // holds 6 and 7, which is read back as 07:06 below.
            byte[] pass = Enumerable.Range(0, 128).Select(i => (byte)(i % 2 == 0 ? i % 60 : i % 24)).ToArray();
            Assert.True(connection.SetProperty(DeviceProperty.AccessControlSettings, AccessContorlCommand.PassTime, null, pass));
            var times = (List<DateTime>)Get(DeviceProperty.AccessControlSettings, AccessContorlCommand.PassTime);
            Assert.Equal(new DateTime(2011, 3, 9, 7, 6, 0), times[3]);

            // a ZD2910 connection handles only ReStart of the door controls
            Assert.Equal(model == 0, Set(DeviceProperty.DoorControl, null, DoorStatus.ProgramOpen));
            // The door state is read back only on a ZD3000, because on a ZD2910 the ProgramOpen
            // set above fails.
            if (model == 0) Assert.Equal(DoorStatus.ProgramOpen, Get(DeviceProperty.DoorControl, DoorStatus.ProgramOpen));
            Assert.True(Set(DeviceProperty.DoorControl, null, DoorStatus.ReStart));
            Assert.Equal(model == 0, Set(DeviceProperty.DoorControl, null, DoorStatus.CancelAlarm));
            Assert.True(Set(DeviceProperty.PowerOff, null, 0));
            Assert.True(Set(DeviceProperty.Enable, null, 0));

            byte[] init = Bytes(24, 5);   // 16 bytes of settings, then a splash image
            Assert.True(Set(DeviceProperty.InitSettings, 16, init));
            Device device = null;
            object read = null;
            // Only a ZD3000 connection reads the init settings back, and it returns just the first
            // 16 bytes, the settings without the image.
            Assert.Equal(model == 0, connection.GetProperty(DeviceProperty.InitSettings, 16, ref device, ref read));
            if (model == 0) Assert.Equal(init.Take(16), (byte[])read);
        }

        [Theory, MemberData(nameof(Families))]
        public void DataFilesPhotosAndFirmware(int connectionModel, int model)
        {
            Open(connectionModel, model);
            if (model == 0)
            {
                // setting a data file on a ZD3000 waits 15 s (Thread.Sleep): read one the stand-in holds instead
                string photo = "20240301080000-00000005";
                Assert.Equal("ok", standIn.Command("zd3000-photo " + photo + " JPEG"));
                // Eight zero bytes ask for the photo count. The same buffer with 5 in its second
                // word asks for the names of photos for DIN 5.
                Assert.Equal(1, Get(DeviceProperty.PhotoList, new byte[8]));
                byte[] list = (byte[])Get(DeviceProperty.PhotoList, new byte[] { 0, 0, 0, 0, 5, 0, 0, 0 });
                Assert.Equal(photo, Encoding.ASCII.GetString(list).TrimEnd('\0'));
                // The DataFile key is the DIN and the photo name joined by a semicolon. The
                // StandIn holds the text JPEG as the photo's content.
                Assert.Equal("JPEG", Encoding.ASCII.GetString((byte[])Get(DeviceProperty.DataFile, "5;" + photo)));
                // A four-byte little-endian header word followed by 3000 bytes of pattern.
                byte[] firmware = BitConverter.GetBytes(0xEA000077).Concat(Bytes(3000, 7)).ToArray();
                Assert.True(Set(DeviceProperty.FirmwareUpgrade, null, firmware));
            }
            else
            {
                // The ZD29xx path writes a file and reads it back, so the round trip must return
                // the same 9004 bytes.
                byte[] log = BitConverter.GetBytes(0x474c4f47).Concat(Bytes(9000, 3)).ToArray();
                Assert.True(Set(DeviceProperty.DataFile, "9;GLOG", log));
                Assert.Equal(log, Get(DeviceProperty.DataFile, "9;GLOG"));
                byte[] firmware = BitConverter.GetBytes(0xe59ff018).Concat(Bytes(5000, 7)).ToArray();
                Assert.True(Set(DeviceProperty.FirmwareUpgrade, null, firmware));
            }
        }

        // The Staff rules underneath, on a wire in memory: password 1234, so the XOR key is the low bytes of 1234 + 0x4F03.
        sealed class Wire : ZdCommBase
        {
            /// <summary>
            /// Every byte the comm writes goes to Sent, already XOR-encrypted. Tests decrypt it
            /// with Crypt to compare it.
            /// </summary>
            public readonly MemoryStream Sent = new MemoryStream();
            public readonly Queue<byte> Incoming = new Queue<byte>();
            public int Refused;   // how many sends, from the next, the link refuses
            public override void Close() { }
            public override bool Open() { return true; }
            /// <summary>
            /// A refused send returns 0 and records nothing, so Sent only ever holds what actually
            /// went out.
            /// </summary>
            public override int SendData(ref byte[] buffer, int size, int timeout)
            {
                if (Refused > 0) { Refused--; return 0; }
                Sent.Write(buffer, 0, size);
                return size;
            }
            public override int RecvData(ref byte[] buffer, int size, int timeout)
            {
                // Allocates a new buffer of the requested size but may fill only part of it. When
                // Incoming runs short, the count returned is below size, which is how a truncated
                // staff is simulated.
                buffer = new byte[size];
                int n = Math.Min(size, Incoming.Count);
                for (int i = 0; i < n; i++) buffer[i] = Incoming.Dequeue();
                return n;
            }
        }

        /// <summary>
        /// The four little-endian bytes of 21461, that is 1234 + 0x4F03, used cyclically.
        /// </summary>
        static readonly byte[] Key = BitConverter.GetBytes(1234 + 0x4F03);

        static byte[] Crypt(byte[] buffer, int offset = 0, int size = -1)
        {
            // XORs each byte of the slice with Key[i % 4], counting i from the slice's start. It
            // both encrypts and decrypts.
            return buffer.Skip(offset).Take(size < 0 ? buffer.Length : size).Select((b, i) => (byte)(b ^ Key[i % 4])).ToArray();
        }

        static byte[] Staff(byte head1, byte head2, int dn, uint data, int sumError = 0)
        {
            // Twelve bytes: two head bytes, the DN, a zero, the data as a little-endian uint, and
            // four zeros whose last two become the checksum.
            byte[] staff = new byte[] { head1, head2, (byte)dn, 0 }.Concat(BitConverter.GetBytes(data)).Concat(new byte[4]).ToArray();
            // The checksum is the ushort sum of the first ten bytes. For Staff(0xAA, 0x55, 1, 77)
            // that is 170 + 85 + 1 + 77 = 333. sumError skews it to build a bad staff.
            BitConverter.GetBytes((ushort)(staff.Take(10).Sum(b => b) + sumError)).CopyTo(staff, 10);
            return staff;
        }

        static Zd3000DeviceComm Comm(Wire wire)
        {
            var device = new Device { Password = "1234", DN = 1 };
            // The wire and the comm share one Device with DN 1, which is why the staffs below use
            // DN 1.
            wire.Device = device;
            return new Zd3000DeviceComm { Device = device, Comm = wire };
        }

        [Fact]
        public void StaffChecksumAndCrypt()
        {
            var wire = new Wire();
            Zd3000DeviceComm comm = Comm(wire);
            Assert.True(comm.SendAck(0x01020304));
            Assert.Equal(Staff(0xAA, 0x55, 1, 0x01020304), Crypt(wire.Sent.ToArray()));
            wire.Sent.SetLength(0);
            byte[] data = { 200, 100, 50, 25, 12 };
            // A data block goes out as the encrypted bytes followed by a 0x5A 0xA5 staff. That
            // staff carries the byte sum, here 200 + 100 + 50 + 25 + 12 = 387.
            Assert.Equal(1, comm.SendData(ref data, data.Length));
            Assert.Equal(new byte[] { 200, 100, 50, 25, 12 }, data);   // the caller's data stays as it was
            byte[] sent = wire.Sent.ToArray();
            Assert.Equal(data, Crypt(sent, 0, 5));
            Assert.Equal(Staff(0x5A, 0xA5, 1, 387), Crypt(sent, 5));   // each block is crypted from the key's start
            wire.Refused = 1;
            // With the first send refused, SendAck returns false.
            Assert.False(comm.SendAck(1));   // the ack never went out, whatever follows it
        }

        [Fact]
        public void AckNackAndBadStaffs()
        {
            var wire = new Wire();
            Zd3000DeviceComm comm = Comm(wire);
            // In order: a valid ack, a nack, a checksum off by one, a DN that differs from the
            // device's, and a staff cut to 11 bytes. The last three are all Undefined.
            var cases = new[]
            {
                Tuple.Create(Staff(0xAA, 0x55, 1, 77), ZdDeviceCommBase.ResAckType.ResAck),
                Tuple.Create(Staff(0xA5, 0x5A, 1, 77), ZdDeviceCommBase.ResAckType.ResNAck),
                Tuple.Create(Staff(0xAA, 0x55, 1, 77, 1), ZdDeviceCommBase.ResAckType.Undefined),
                Tuple.Create(Staff(0xAA, 0x55, 2, 77), ZdDeviceCommBase.ResAckType.Undefined),
                Tuple.Create(Staff(0xAA, 0x55, 1, 77).Take(11).ToArray(), ZdDeviceCommBase.ResAckType.Undefined)
            };
            foreach (var c in cases)
            {
                // Each case's bytes are queued just before its ReceiveAck. The cut staff leaves
                // the queue empty, so the next section starts clean.
                foreach (byte b in Crypt(c.Item1)) wire.Incoming.Enqueue(b);
                ulong data = 0;
                Assert.Equal(c.Item2, comm.ReceiveAck(ref data, 10));
            }
            Action<byte[]> answer = bytes => { foreach (byte b in Crypt(bytes)) wire.Incoming.Enqueue(b); };
            byte[] block = { 9, 8, 7, 6 };
            answer(block);
            answer(Staff(0x5A, 0xA5, 1, 30));
            byte[] got = null;
            // RecData checks the block against the trailing staff's data. 9 + 8 + 7 + 6 = 30
            // matches, so it returns 1.
            Assert.Equal(1, comm.RecData(ref got, 4));
            Assert.Equal(block, got);
            answer(new byte[] { 9, 8, 7, 7 });   // a byte changed on the way
            answer(Staff(0x5A, 0xA5, 1, 30));
            // The changed block sums to 31, not 30, so RecData returns -1.
            Assert.Equal(-1, comm.RecData(ref got, 4));

            // a ZD2910 that counts one record, then nacks the request for it: the download fails
            var device = new Device { ConnectionModel = 3, Password = "1234", DN = 1 };
            DeviceConnection records = DeviceConnection.CreateConnection(ref device);
            // The connection gets the in-memory wire, so its requests are answered from the queued
            // replies, consumed in order.
            records.DeviceComm.Device = device;
            records.DeviceComm.Comm = wire;
            foreach (byte[] staff in new[] { Staff(0xAA, 0x55, 1, 0), Staff(0xAA, 0x55, 1, 0x2910), Staff(0xAA, 0x55, 1, 0) })
                answer(staff);
            // The eight-byte block sums to 1, which matches the staff that follows, so it passes
            // the sum check.
            answer(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 });
            answer(Staff(0x5A, 0xA5, 1, 1));
            foreach (byte[] staff in new[] { Staff(0xAA, 0x55, 1, 0), Staff(0xAA, 0x55, 1, 0x2910), Staff(0xA5, 0x5A, 1, 0) })
                answer(staff);
            Device none = null;
            object list = null;
            // Ends on the queued nack, so the records read returns false.
            Assert.False(records.GetProperty(DeviceProperty.AttRecords, false, ref none, ref list));
        }
    }
}
