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
            return new StandIn("--zd100 0 --password 42 --model " + model + " " + more);
        }

        static DeviceConnection Open(StandIn standIn, string password = "42")
        {
            Device device = StandIn.Device(1, standIn.Ports["zd100"], password);
            DeviceConnection connection = DeviceConnection.CreateConnection(ref device);
            Assert.Equal(100, connection.Open());
            return connection;
        }

        static object Get(DeviceConnection c, DeviceProperty property, object extra = null)
        {
            Device device = null;
            object data = null;
            Assert.True(c.GetProperty(property, extra, ref device, ref data), property + " get");
            return data;
        }

        static bool Set(DeviceConnection c, DeviceProperty property, object data, object extra = null)
        {
            return c.SetProperty(property, extra, null, data);
        }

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
                Assert.Equal(model != "0", connection.ZD2910);
                connection.Close();
                Device device = StandIn.Device(1, standIn.Ports["zd100"], "41");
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
                new Random(3).NextBytes(fp);
                User user = One(5, EnrollType.Finger2, 1);
                user.Enrolls[0].Fingerprint = fp;
                Assert.True(c.SetProperty(UserProperty.Enroll, true, user, null));
                user = One(5, EnrollType.Password, 1);
                user.Enrolls[0].Password = "1234";
                Assert.True(c.SetProperty(UserProperty.Enroll, true, user, null));
                user = One(9, EnrollType.Card);
                user.Enrolls[0].CardID = "7788";
                Assert.True(c.SetProperty(UserProperty.Enroll, true, user, null));
                user.UserName = "Bob";
                Assert.True(c.SetProperty(UserProperty.UserName, false, user, null));

                var users = (List<User>)Get(c, DeviceProperty.Enrolls);
                Assert.Equal(new ulong[] { 5, 9 }, users.ConvertAll(u => u.DIN).ToArray());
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
                Assert.Equal("7788", user.Enrolls[0].CardID);
                Assert.True(c.GetProperty(UserProperty.UserName, false, ref user, ref Unused));
                Assert.Equal("Bob", user.UserName);

                user = One(9, EnrollType.Card, 3);
                Assert.True(c.SetProperty(UserProperty.Privilege, null, user, null));
                user.Privilege = 0;
                Assert.True(c.GetProperty(UserProperty.Privilege, null, ref user, ref Unused));
                Assert.Equal(3, user.Privilege);
                user.AccessTimeZone = 4;
                user.ValidDate = new DateTime(2024, 1, 2);
                Assert.True(c.SetProperty(UserProperty.AccessControlSettings, null, user, null));
                user = One(9, EnrollType.Card);
                Assert.True(c.GetProperty(UserProperty.AccessControlSettings, null, ref user, ref Unused));
                Assert.Equal(4, user.AccessTimeZone);

                Assert.True(c.SetProperty(UserProperty.Enroll, false, One(5, EnrollType.Finger2), null));
                Assert.False(c.SetProperty(UserProperty.Enroll, false, One(5, EnrollType.Finger2), null));
                users = (List<User>)Get(c, DeviceProperty.Enrolls);
                Assert.Equal(EnrollType.Password, users[0].Enrolls[0].EnrollType);
                Assert.Single(users[0].Enrolls);
                Assert.True(Set(c, DeviceProperty.Enrolls, null));
                Assert.Empty((List<User>)Get(c, DeviceProperty.Enrolls));
                c.Close();
            }
        }

        static object Unused;

        [Theory]
        [InlineData("0")]
        [InlineData("0x2910")]
        public void DownloadsAllAndNewRecords(string model)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "A 5 2024-03-01T08:00:00 1 0\nA 9 2024-03-01T09:30:00 1 0\nM 5 2024-03-02T10:00:00 0 9 1\n");
            try
            {
                using (var standIn = Start(model, "--records " + file))
                {
                    var c = Open(standIn);
                    Assert.Equal(new byte[] { 2, 0, 0, 0, 2, 0, 0, 0 }, (byte[])Get(c, DeviceProperty.AttRecordsCount));
                    var all = (List<Record>)Get(c, DeviceProperty.AttRecords, false);
                    Assert.Equal(new ulong[] { 5, 9 }, all.ConvertAll(r => r.DIN).ToArray());
                    Assert.Equal(new DateTime(2024, 3, 1, 9, 30, 0), all[1].Clock);
                    Assert.Equal(1, all[1].Verify);
                    Assert.Empty((List<Record>)Get(c, DeviceProperty.AttRecords, true));
                    var management = (List<Record>)Get(c, DeviceProperty.ManagementRecords, true);
                    Assert.Equal(5UL, management[0].DIN);
                    Assert.Equal(1UL, management[0].MDIN);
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
    }
}
