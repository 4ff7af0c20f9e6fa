using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Velnoro.Devices.Tests
{
    // The COM layer (AXD2911Library) without a device: its classes are ServicedComponents created under Mono.
    public class ComTests
    {
        // A 16-byte attendance record as the device packs it (layout in shared/notes/zd2911.md).
        static byte[] GLog(ulong din, DateTime t, int verify, int action, int dn)
        {
            ulong packed = (ulong)(t.Year - 2000) | (ulong)t.Month << 7 | (ulong)t.Day << 11 | (ulong)action << 16
                | (ulong)verify << 20 | 5UL << 25 | 1UL << 32 | (ulong)dn << 33
                | (ulong)t.Hour << 47 | (ulong)t.Minute << 52 | (ulong)t.Second << 58;
            var bytes = new List<byte>(BitConverter.GetBytes(din));
            bytes.AddRange(BitConverter.GetBytes(packed));
            return bytes.ToArray();
        }

        static byte[] Join(params byte[][] parts)
        {
            var bytes = new List<byte>();
            foreach (var part in parts) bytes.AddRange(part);
            return bytes.ToArray();
        }

        [Fact]
        public void ToolsReadPackedAttendanceRecords()
        {
            var buffer = Join(GLog(12, new DateTime(2024, 2, 29, 23, 59, 58), 1, 3, 7), GLog(ulong.MaxValue, new DateTime(2099, 12, 31, 0, 0, 0), 31, 15, 16383));
            var records = new Zd2911Tools().GetGLogList(ref buffer);
            Assert.Equal(2, records.Length);
            Assert.Equal(new[] { "12", ulong.MaxValue.ToString() }, Array.ConvertAll(records, r => r.DIN));
            Assert.Equal(new DateTime(2024, 2, 29, 23, 59, 58), records[0].Clock);
            Assert.Equal(new DateTime(2099, 12, 31), records[1].Clock);
            Assert.Equal(new[] { 1, 31 }, Array.ConvertAll(records, r => r.Verify));
            Assert.Equal(new[] { 3, 15 }, Array.ConvertAll(records, r => r.Action));
            Assert.Equal(new[] { 7, 16383 }, Array.ConvertAll(records, r => r.DN));
            Assert.Equal(5, records[1].JobCode);
            Assert.Equal(1, records[1].Antipassback);
        }

        [Fact]
        public void ToolsReadManagementRecordsAndUserLists()
        {
            var tools = new Zd2911Tools();
            var slog = Join(BitConverter.GetBytes(5UL), BitConverter.GetBytes(1UL), BitConverter.GetBytes((ushort)2),
                new byte[] { 4, 9, 24, 6, 30, 8, 15, 59, 0, 0 });
            var slogs = tools.GetSLogList(ref slog);
            Assert.Single(slogs);
            Assert.Equal(new object[] { "5", "1", 2, 4, 9, new DateTime(2024, 6, 30, 8, 15, 59) },
                new object[] { slogs[0].DIN, slogs[0].MDIN, slogs[0].DN, slogs[0].Verify, slogs[0].Action, slogs[0].Clock });

            var list = Join(BitConverter.GetBytes(3UL), new byte[] { 0x01, 0x0C, 2, 0 }, BitConverter.GetBytes(40000UL), new byte[] { 0, 0x08, 0, 0 });
            var users = tools.GetAllUserExtWithoutEnroll(ref list);
            Assert.Equal(new[] { "3", "40000" }, Array.ConvertAll(users, u => u.DIN));
            Assert.Equal((EnrollType)0x0C01, users[0].Enrolls[0].EnrollType);
            Assert.Equal((EnrollType)0x0800, users[1].Enrolls[0].EnrollType);
            Assert.Equal(2, users[0].Privilege);
            Assert.Equal("3", tools.GetUserExtWithoutEnroll(ref list).DIN);
            var none = new byte[0];
            Assert.Null(tools.GetUserExtWithoutEnroll(ref none));
            Assert.Empty(tools.GetAllUserExtWithoutEnroll(ref none));
        }

        [Fact]
        public void ToolsConvertTextNumbersAddressesAndFingerprints()
        {
            var tools = new Zd2911Tools();
            var text = tools.GetBytes("Zoë 1");
            Assert.Equal("Zoë 1", tools.GetString(ref text));
            var number = tools.GetBytesByNum("-123456789", NumberType.Int32Bit);
            Assert.Equal(new byte[] { 0xEB, 0x32, 0xA4, 0xF8 }, number);
            Assert.Equal("4171510507", tools.GetStringByNum(ref number, 0, NumberType.UInt32Bit));
            var ascii = new byte[] { 0, (byte)'Z', (byte)'D' };
            Assert.Equal("ZD", tools.GetASCII(ref ascii, 1, 2));

            int ip = tools.ConvertIPAddressToNumber("192.168.1.20");
            Assert.Equal(unchecked((int)0xC0A80114), ip);
            Assert.Equal("192.168.1.20", tools.ConvertNumberToIPAddress(ip));

            var finger = new byte[502];
            for (int i = 0; i < finger.Length; i++) finger[i] = (byte)(i * 7);
            string hex = tools.ConvertFingerprintToString(ref finger);
            Assert.Equal(125 * 9 - 1, hex.Length);
            Assert.StartsWith("150E0700 ", hex);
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
                var enroll = new EnrollExt { DIN = din, EnrollType = (EnrollType)((1 << 1) | (1 << 10)), Fingerprint = finger, Password = password };
                var enrolls = new[] { enroll };
                var user = new UserExt { DIN = din, UserName = name, Privilege = 1, Enable = true, Department = 3 };
                user.SetEnrolls(ref enrolls);
                return user;
            }
            string file = Path.GetTempFileName();
            try
            {
                var enrollFile = new Zd2911EnrollFile();
                var users = new[] { MakeUser("7", "Ann", "1234"), MakeUser("4000000000", "Bob", "99") };
                Assert.True(enrollFile.SaveAllUserExtEnrollDataAsDB(file, ref users));
                UserExt[] loaded = null;
                Assert.True(enrollFile.LoadAllUserExtEnrollDataFromDB(file, ref loaded));
                Assert.Equal(new[] { "7", "4000000000" }, Array.ConvertAll(loaded, u => u.DIN));
                Assert.Equal("Bob", loaded[1].UserName);
                Assert.Equal(3, loaded[1].Department);
                Assert.Equal("99", loaded[1].Enrolls[0].Password);
                Assert.Equal(users[1].Enrolls[0].EnrollType, loaded[1].Enrolls[0].EnrollType);
                Assert.Equal(9, loaded[1].Enrolls[0].Fingerprint[502]);

                var one = users[0];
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
                var device = StandIn.Device(5, 0);
                var connection = DeviceConnection.CreateConnection(ref device);
                byte[] data = null;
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
