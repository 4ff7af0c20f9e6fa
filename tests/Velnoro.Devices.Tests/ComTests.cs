/*
 * Exercises the byte-array API through a StandIn ZD2911 process and on plain buffers. GLog and
 * Join build packed 16-byte attendance records, which Zd2911Tools parses directly and which a bin
 * file returns unchanged. WithComDevice opens a Zd2911DeviceConnection, runs one test's job and
 * closes the connection in a finally block before the StandIn is disposed. The device tests move
 * values through SetPropertyExt/GetPropertyExt, with extras and data as byte arrays, then decode
 * the results with Zd2911Tools. The remaining tests check Zd2911Tools conversions and a
 * Zd2911EnrollFile save/load round trip on temp files deleted in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Velnoro.Devices.Tests
{
    // The COM layer (AXD2911Library): its classes are ServicedComponents created under Mono; a COM client passes byte[] extras.
    public class ComTests
    {
        // A 16-byte attendance record as the device packs it (layout in shared/notes/zd2911.md).
        static byte[] GLog(ulong din, DateTime t, int verify, int action, int dn)
        {
            // Packs the date and event fields into one 64-bit word, low bit first, with the gaps
            // between shifts giving the widths: year-2000 at bit 0 (7 bits), month at 7 (4), day
            // at 11 (5), action at 16 (4), verify at 20 (5), a fixed job code 5 at 25, a fixed
            // antipassback bit at 32, DN at 33 (14), hour at 47 (5), minute at 52 (6), second at
            // 58 (6). Example: year 24, month 2, day 29 gives 24 + 2·128 + 29·2048 = 59672 in the
            // low 16 bits.
            ulong packed = (ulong)(t.Year - 2000) | (ulong)t.Month << 7 | (ulong)t.Day << 11 | (ulong)action << 16
                | (ulong)verify << 20 | 5UL << 25 | 1UL << 32 | (ulong)dn << 33
                | (ulong)t.Hour << 47 | (ulong)t.Minute << 52 | (ulong)t.Second << 58;
            // DIN fills the first 8 bytes and the packed word the next 8, both in BitConverter's
            // byte order, giving the 16-byte record.
            var bytes = new List<byte>(BitConverter.GetBytes(din));
            bytes.AddRange(BitConverter.GetBytes(packed));
            return bytes.ToArray();
        }

        static byte[] Join(params byte[][] parts)
        {
            var bytes = new List<byte>();
            // Concatenates the parts in argument order, so the records come out in the order they
            // were passed.
            foreach (var part in parts) bytes.AddRange(part);
            return bytes.ToArray();
        }

        [Fact]
        public void ToolsReadPackedAttendanceRecords()
        {
            // The second record sets every variable field to the top of its width (verify 31,
            // action 15, DN 16383, year 99) and DIN to ulong.MaxValue. A field that spilled into
            // its neighbour would therefore break the asserts below.
            var buffer = Join(GLog(12, new DateTime(2024, 2, 29, 23, 59, 58), 1, 3, 7), GLog(ulong.MaxValue, new DateTime(2099, 12, 31, 0, 0, 0), 31, 15, 16383));
            var records = new Zd2911Tools().GetGLogList(ref buffer);
            Assert.Equal(2, records.Length);
            // DIN comes back as a decimal string, and the full 64-bit value survives.
            Assert.Equal(new[] { "12", ulong.MaxValue.ToString() }, Array.ConvertAll(records, r => r.DIN));
            Assert.Equal(new DateTime(2024, 2, 29, 23, 59, 58), records[0].Clock);
            Assert.Equal(new DateTime(2099, 12, 31), records[1].Clock);
            Assert.Equal(new[] { 1, 31 }, Array.ConvertAll(records, r => r.Verify));
            Assert.Equal(new[] { 3, 15 }, Array.ConvertAll(records, r => r.Action));
            Assert.Equal(new[] { 7, 16383 }, Array.ConvertAll(records, r => r.DN));
            // Job code and antipassback are the constants GLog always packs: 5 at bit 25 and 1 at
            // bit 32.
            Assert.Equal(5, records[1].JobCode);
            Assert.Equal(1, records[1].Antipassback);
        }

        // Opens Zd2911DeviceConnection to a fresh ZD2911 stand-in as a COM client does and runs the job.
        static void WithComDevice(string arguments, Action<Zd2911DeviceConnection, Device> job)
        {
            // The StandIn's ZD2911 listener port is read back afterwards from Ports rather than
            // fixed here.
            using (var standIn = new StandIn("--zd2911 0 --password 0 " + arguments))
            {
                Device device = StandIn.Device(5, standIn.Ports["zd2911"]);
                var connection = new Zd2911DeviceConnection();
                // Open returns 2911 for a successful connection here. Any other value fails the
                // test before the job runs.
                Assert.Equal(2911, connection.Open(device));
                try
                {
                    job(connection, device);
                }
                finally
                {
                    // Closing in finally means a failed assertion inside the job still closes the
                    // connection before the StandIn is disposed.
                    connection.Close();
                }
            }
        }

        [Fact]
        public void ClockAndTitleTravelAsBytes()
        {
            WithComDevice("", (c, d) =>
            {
                // The clock bytes are year minus 2000, month, day, hour, minute and second. none
                // stands for an absent extra or data argument.
                byte[] none = null, time = { 24, 2, 29, 23, 59, 30 }, read = null;
                Assert.True(c.SetPropertyExt(DeviceProperty.DeviceTime, ref none, d, ref time));
                Assert.True(c.GetPropertyExt(DeviceProperty.DeviceTime, ref none, ref d, ref read));
                var clock = new DateTime(2000 + read[0], read[1], read[2], read[3], read[4], read[5]);
                // The device clock keeps running between the set and the read, so up to 5 seconds
                // of drift is allowed.
                Assert.InRange((clock - new DateTime(2024, 2, 29, 23, 59, 30)).TotalSeconds, 0, 5);

                var tools = new Zd2911Tools();
                // The title's slot index travels as the Int32 bytes of Zd2911Utils.DeviceTile's
                // text, and the title itself as GetBytes text.
                byte[] index = tools.GetBytesByNum(Zd2911Utils.DeviceTile.ToString(), NumberType.Int32Bit), title = tools.GetBytes("Bienvenue, Zoë");
                Assert.True(c.SetPropertyExt(DeviceProperty.WelcomeTitle, ref index, d, ref title));
                // For the read, the index goes in through the data buffer instead of the extra.
                // The clone keeps index itself from being overwritten by the returned title.
                byte[] text = (byte[])index.Clone();
                Assert.True(c.GetPropertyExt(DeviceProperty.WelcomeTitle, ref none, ref d, ref text));
                // The accented letter checks that GetBytes and GetString agree on non-ASCII text.
                Assert.Equal("Bienvenue, Zoë", tools.GetString(ref text));
            });
        }

        [Fact]
        public void UsersTravelAsUserExtAndListBytes()
        {
            // Builds a user with one enroll: ten 502-byte fingerprint slots of which only slot
            // finger holds data, plus a password and a card ID.
            UserExt MakeUser(string din, string name, int finger, string password, string card)
            {
                var templates = new byte[5020];
                ushort sum = 0;
                // Slot bytes are (i + DIN length) mod 256, and sum is their running ushort total,
                // wrapping past 65535. The sum goes into the slot's last two bytes, at offset 500,
                // as its checksum.
                for (int i = 0; i < 500; i++) sum += templates[finger * 502 + i] = (byte)(i + din.Length);
                BitConverter.GetBytes(sum).CopyTo(templates, finger * 502 + 500);
                // EnrollType sets the bit of the filled slot plus bits 10 and 11. For example,
                // finger 3 gives 8 | 3072 = 3080.
                var enrolls = new[] { new EnrollExt { DIN = din, EnrollType = (EnrollType)(1 << finger | 3 << 10), Fingerprint = templates, Password = password, CardID = card } };
                var user = new UserExt { DIN = din, UserName = name, Privilege = 1, Enable = true };
                user.SetEnrolls(ref enrolls);
                return user;
            }
            WithComDevice("", (c, d) =>
            {
                var tools = new Zd2911Tools();
                // The second DIN, 4000000000, is above Int32.MaxValue, so the DIN path must keep
                // values beyond the signed 32-bit range.
                UserExt ann = MakeUser("7", "Ann", 3, "1234", "777"), bob = MakeUser("4000000000", "Bob", 0, "99", "12345");
                byte[] none = null;
                // Changing the privilege after MakeUser gives the two users different values,
                // which the list read below must keep apart.
                bob.Privilege = 2;
                Assert.True(c.SetPropertyExt(UserProperty.Enroll, ref none, ann, ref none));
                Assert.True(c.SetPropertyExt(UserProperty.Enroll, ref none, bob, ref none));

                // Only DIN is set; the get fills the rest of this object from the device.
                var read = new UserExt { DIN = "4000000000" };
                Assert.True(c.GetPropertyExt(UserProperty.Enroll, ref none, ref read, ref none));
                Assert.Equal(new object[] { "Bob", "99", "12345" }, new object[] { read.UserName, read.Enrolls[0].Password, read.Enrolls[0].CardID });
                // Fingerprint bytes come back unchanged, checksum included.
                Assert.Equal(bob.Enrolls[0].Fingerprint, read.Enrolls[0].Fingerprint);

                // Eight zero bytes as the extra return every user. Eight DIN bytes, as used
                // further down, return only that user.
                byte[] all = new byte[8], list = null;
                Assert.True(c.GetPropertyExt(DeviceProperty.Enrolls, ref all, ref d, ref list));
                var users = tools.GetAllUserExtWithoutEnroll(ref list);
                Assert.Equal(new[] { "7", "4000000000" }, users.Select(u => u.DIN));
                // Each user's first EnrollType still comes through the list bytes, in device
                // order.
                Assert.Equal(new[] { ann.Enrolls[0].EnrollType, bob.Enrolls[0].EnrollType }, users.Select(u => u.Enrolls[0].EnrollType).ToArray());
                Assert.Equal(new[] { 1, 2 }, users.Select(u => u.Privilege));

                byte[] din = tools.GetBytesByNum("7", NumberType.UInt64Bit), one = null;
                Assert.True(c.GetPropertyExt(DeviceProperty.Enrolls, ref din, ref d, ref one));
                Assert.Equal("7", tools.GetUserExtWithoutEnroll(ref one).DIN);
                // Setting Enrolls with a DIN as data removes that user. The next full list read
                // shows this by leaving only the second DIN.
                Assert.True(c.SetPropertyExt(DeviceProperty.Enrolls, ref none, d, ref din));
                Assert.True(c.GetPropertyExt(DeviceProperty.Enrolls, ref all, ref d, ref list));
                Assert.Equal("4000000000", tools.GetAllUserExtWithoutEnroll(ref list).Single().DIN);
                var empty = new byte[0];
                // An empty buffer parses to null rather than to a user.
                Assert.Null(tools.GetUserExtWithoutEnroll(ref empty));
            });
        }

        [Fact]
        public void RecordsDownloadAsBytesAndParse()
        {
            string file = Path.GetTempFileName();
            // Record lines are kind, DIN, time, verify and action; the M line adds a final field
            // that comes back as MDIN. The two A lines fall on different days so the date-range
            // read can tell them apart.
            File.WriteAllLines(file, new[] { "A 12 2024-02-29T23:59:58 1 3", "A 40000 2024-03-01T08:00:00 4 0", "M 5 2024-06-30T08:15:59 4 9 1" });
            try
            {
                WithComDevice("--records " + file, (c, d) =>
                {
                    var tools = new Zd2911Tools();
                    // fresh = {1} asks for all records. both = {0,0} with days in the data buffer
                    // asks for a range, here two 6-byte dates that both name the first record's
                    // day at 00:00.
                    byte[] fresh = { 1 }, count = null, days = { 24, 2, 29, 0, 0, 0, 24, 2, 29, 0, 0, 0 }, both = { 0, 0 };
                    Assert.True(c.GetPropertyExt(DeviceProperty.AttRecordsCount, ref fresh, ref d, ref count));
                    // The count is an Int32 at offset 0 and covers only the two A lines, not the M
                    // line.
                    Assert.Equal(2, BitConverter.ToInt32(count, 0));
                    Assert.True(c.GetPropertyExt(DeviceProperty.AttRecords, ref both, ref d, ref days));
                    // A range whose start and end are the same midnight still returns the record
                    // from late that day, so the end covers the whole day; the next-day record is
                    // left out.
                    Assert.Equal("12", tools.GetGLogList(ref days).Single().DIN);
                    byte[] data = null;
                    Assert.True(c.GetPropertyExt(DeviceProperty.AttRecords, ref fresh, ref d, ref data));
                    var records = tools.GetGLogList(ref data);
                    Assert.Equal(new[] { "12", "40000" }, records.Select(r => r.DIN));
                    // DN 1 is not in the record file; it comes from the device side.
                    Assert.Equal(new object[] { new DateTime(2024, 2, 29, 23, 59, 58), 1, 3, 1 }, new object[] { records[0].Clock, records[0].Verify, records[0].Action, records[0].DN });
                    Assert.Equal(new DateTime(2024, 3, 1, 8, 0, 0), records[1].Clock);

                    data = null;
                    // Management records come from a separate property and are parsed with
                    // GetSLogList.
                    Assert.True(c.GetPropertyExt(DeviceProperty.ManagementRecords, ref fresh, ref d, ref data));
                    var slog = tools.GetSLogList(ref data).Single();
                    // The M line's fields map as DIN 5, verify 4, action 9 and MDIN 1.
                    Assert.Equal(new object[] { "5", "1", 1, 4, 9, new DateTime(2024, 6, 30, 8, 15, 59) },
                        new object[] { slog.DIN, slog.MDIN, slog.DN, slog.Verify, slog.Action, slog.Clock });
                });
            }
            finally
            {
                // The file is deleted only after WithComDevice has disposed the StandIn that read
                // it.
                File.Delete(file);
            }
        }

        [Fact]
        public void ToolsConvertTextNumbersAddressesAndFingerprints()
        {
            var tools = new Zd2911Tools();
            var text = tools.GetBytes("Zoë 1");
            Assert.Equal("Zoë 1", tools.GetString(ref text));
            var number = tools.GetBytesByNum("-123456789", NumberType.Int32Bit);
            // -123456789 is 0xF8A432EB in two's complement, stored low byte first.
            Assert.Equal(new byte[] { 0xEB, 0x32, 0xA4, 0xF8 }, number);
            // The same four bytes read as UInt32 give 2^32 − 123456789 = 4171510507.
            Assert.Equal("4171510507", tools.GetStringByNum(ref number, 0, NumberType.UInt32Bit));
            var ascii = new byte[] { 0, (byte)'Z', (byte)'D' };
            // GetASCII takes a start offset and a length, so offset 1 with length 2 skips the
            // leading zero byte.
            Assert.Equal("ZD", tools.GetASCII(ref ascii, 1, 2));

            int ip = tools.ConvertIPAddressToNumber("192.168.1.20");
            // The first octet lands in the high byte (192 → C0). unchecked is needed because the
            // resulting value is above Int32.MaxValue.
            Assert.Equal(unchecked((int)0xC0A80114), ip);
            Assert.Equal("192.168.1.20", tools.ConvertNumberToIPAddress(ip));

            var finger = new byte[502];
            // Byte i is i·7 mod 256, so the first four bytes are 00 07 0E 15.
            for (int i = 0; i < finger.Length; i++) finger[i] = (byte)(i * 7);
            string hex = tools.ConvertFingerprintToString(ref finger);
            // The text holds 125 groups of 8 hex digits with single spaces between them: 125·8 +
            // 124 = 1124 characters. These groups cover the first 500 bytes, so the two checksum
            // bytes at offset 500 are not in it.
            Assert.Equal(125 * 9 - 1, hex.Length);
            // Each group shows its four bytes in reverse order, so 00 07 0E 15 reads as 150E0700.
            Assert.StartsWith("150E0700 ", hex);
            // Converting the text back yields 498 bytes, so the input is cut to that length before
            // the comparison.
            Array.Resize(ref finger, 498);
            Assert.Equal(finger, tools.ConvertStringFingerprintToBytes(hex));
        }

        [Fact]
        public void EnrollFileKeepsUserExtUsers()
        {
            UserExt MakeUser(string din, string name, string password)
            {
                var finger = new byte[5020];
                finger[502] = 9;
                finger[1002] = 9; // finger 1: u16 sum of its first 500 bytes
                // EnrollType marks slot 1 with bit 1, alongside bit 10.
                var enroll = new EnrollExt { DIN = din, EnrollType = (EnrollType)((1 << 1) | (1 << 10)), Fingerprint = finger, Password = password };
                var enrolls = new[] { enroll };
                // Department is set so the load can be checked for a field beyond name, privilege
                // and enrolls.
                var user = new UserExt { DIN = din, UserName = name, Privilege = 1, Enable = true, Department = 3 };
                user.SetEnrolls(ref enrolls);
                return user;
            }
            string file = Path.GetTempFileName();
            try
            {
                var enrollFile = new Zd2911EnrollFile();
                var users = new[] { MakeUser("7", "Ann", "1234"), MakeUser("4000000000", "Bob", "99") };
                // Saves both users to the temp file; the load below replaces the null array with a
                // new one.
                Assert.True(enrollFile.SaveAllUserExtEnrollDataAsDB(file, ref users));
                UserExt[] loaded = null;
                Assert.True(enrollFile.LoadAllUserExtEnrollDataFromDB(file, ref loaded));
                Assert.Equal(new[] { "7", "4000000000" }, Array.ConvertAll(loaded, u => u.DIN));
                Assert.Equal("Bob", loaded[1].UserName);
                Assert.Equal(3, loaded[1].Department);
                Assert.Equal("99", loaded[1].Enrolls[0].Password);
                Assert.Equal(users[1].Enrolls[0].EnrollType, loaded[1].Enrolls[0].EnrollType);
                // Byte 502 is the first byte of slot 1, so the template data survives the file.
                Assert.Equal(9, loaded[1].Enrolls[0].Fingerprint[502]);

                var one = users[0];
                // Saving one user overwrites the same file, and the single-user load fills the
                // object passed to it.
                Assert.True(enrollFile.SaveUserExtEnrollDataAsDB(file, ref one));
                var target = new UserExt();
                Assert.True(enrollFile.LoadUserExtEnrollDataFromDB(file, ref target));
                Assert.Equal(new object[] { "7", "Ann", "1234" }, new object[] { target.DIN, target.UserName, target.Enrolls[0].Password });
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void BinFileRecordsComeBackAsPackedBytes()
        {
            string file = Path.GetTempFileName();
            try
            {
                var records = Join(GLog(12, new DateTime(2024, 2, 29, 23, 59, 58), 1, 3, 7), GLog(99, new DateTime(2030, 1, 2, 3, 4, 5), 4, 0, 1));
                File.WriteAllBytes(file, records);
                // No StandIn runs here: the device is built with port 0 and the connection is
                // never opened, because the BinFileRecord read takes its data from the file named
                // in the extra.
                var device = StandIn.Device(5, 0);
                var connection = DeviceConnection.CreateConnection(ref device);
                byte[] data = null;
                // The extra carries the file path as GetBytes text, and the file's bytes come back
                // unchanged as data.
                Assert.True(connection.GetPropertyExt(DeviceProperty.BinFileRecord, new Zd2911Tools().GetBytes(file), ref device, ref data));
                Assert.Equal(records, data);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
