using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Velnoro.Devices.Tests
{
    // ZD3000 (ConnectionModel 4) and ZD2910 (ConnectionModel 3) over TCP against the stand-in's Staff protocol.
    // Each theory runs for a ZD3000 and for the ZD2910 family; the stand-in's --model says which the host meets.
    public class Zd3000Tests : IDisposable
    {
        public static IEnumerable<object[]> Models()
        {
            yield return new object[] { 4, 0 };
            yield return new object[] { 3, 0x2910 };
            yield return new object[] { 3, 0x2912 };
        }

        StandIn standIn;
        DeviceConnection connection;

        DeviceConnection Open(int connectionModel, int model, string extra = "")
        {
            standIn = new StandIn("--password 1234 --model " + model + " " + extra + " --zd3000 0");
            Device device = StandIn.Device(connectionModel, standIn.Ports["zd3000"], "1234");
            connection = DeviceConnection.CreateConnection(ref device);
            Assert.Equal(model == 0 ? 3000 : 2910, connection.Open());
            return connection;
        }

        public void Dispose()
        {
            if (connection != null) connection.Close();
            if (standIn != null) standIn.Dispose();
        }

        object Get(DeviceProperty property, object extra = null)
        {
            Device device = null;
            object data = null;
            Assert.True(connection.GetProperty(property, extra, ref device, ref data), property.ToString());
            return data;
        }

        bool Set(DeviceProperty property, object extra, object data)
        {
            return connection.SetProperty(property, extra, null, data);
        }

        static User NewUser(ulong din, EnrollType type)
        {
            var user = new User { DIN = din };
            user.Enrolls.Add(new Enroll { DIN = din, EnrollType = type });
            return user;
        }

        [Theory, MemberData(nameof(Models))]
        public void WrongPasswordIsRefused(int connectionModel, int model)
        {
            Open(connectionModel, model);
            Device device = StandIn.Device(connectionModel, standIn.Ports["zd3000"], "4321");
            DeviceConnection other = DeviceConnection.CreateConnection(ref device);
            Assert.Equal(0, other.Open());
            other.Close();
        }

        [Theory, MemberData(nameof(Models))]
        public void ClockIsReadAndSet(int connectionModel, int model)
        {
            Open(connectionModel, model);
            Assert.Equal("ok", standIn.Command("zd3000-clock 2020-02-29T13:14:15"));
            Assert.Equal(new DateTime(2020, 2, 29, 13, 14, 15), ((DateTime)Get(DeviceProperty.DeviceTime)).AddSeconds(-0), new TimeComparer());
            Assert.True(Set(DeviceProperty.DeviceTime, null, null));
            Assert.Equal(DateTime.Now, (DateTime)Get(DeviceProperty.DeviceTime), new TimeComparer());
        }

        sealed class TimeComparer : IEqualityComparer<DateTime>
        {
            public bool Equals(DateTime a, DateTime b) { return Math.Abs((a - b).TotalSeconds) < 3; }
            public int GetHashCode(DateTime d) { return 0; }
        }

        [Theory, MemberData(nameof(Models))]
        public void UsersEnrollsAndNames(int connectionModel, int model)
        {
            Open(connectionModel, model);
            byte[] finger = Enumerable.Range(0, 1404).Select(i => (byte)(i * 7)).ToArray();
            User ann = NewUser(7, EnrollType.Finger3);
            ann.Enrolls[0].Fingerprint = finger;
            ann.UserName = "Ann Lee";
            ann.Privilege = 1;
            Assert.True(connection.SetProperty(UserProperty.Enroll, true, ann, null));
            Assert.True(connection.SetProperty(UserProperty.UserName, null, ann, null));
            Assert.True(connection.SetProperty(UserProperty.Privilege, null, ann, null));
            User bob = NewUser(8, EnrollType.Password);
            bob.Enrolls[0].Password = "4711";
            Assert.True(connection.SetProperty(UserProperty.Enroll, true, bob, null));
            bob.Enrolls[0] = new Enroll { DIN = 8, EnrollType = EnrollType.Card, CardID = "123456" };
            Assert.True(connection.SetProperty(UserProperty.Enroll, true, bob, null));

            var users = (List<User>)Get(DeviceProperty.Enrolls);
            Assert.Equal(new ulong[] { 7, 8 }, users.Select(u => u.DIN));
            Assert.Equal("Finger3", string.Join(" ", users[0].Enrolls.Select(e => e.EnrollType)));
            Assert.Equal("Password Card", string.Join(" ", users[1].Enrolls.Select(e => e.EnrollType)));
            Assert.Equal(1, users[0].Privilege);
            Assert.True(users[1].Enable);

            User read = NewUser(7, EnrollType.Finger3);
            object none = null;
            Assert.True(connection.GetProperty(UserProperty.Enroll, null, ref read, ref none));
            Assert.Equal(finger, read.Enrolls[0].Fingerprint);
            Assert.True(connection.GetProperty(UserProperty.UserName, null, ref read, ref none));
            Assert.Equal("Ann Lee", read.UserName);
            Assert.True(connection.GetProperty(UserProperty.Privilege, null, ref read, ref none));
            Assert.Equal(1, read.Privilege);
            read = NewUser(8, EnrollType.Password);
            Assert.True(connection.GetProperty(UserProperty.Enroll, null, ref read, ref none));
            Assert.Equal("4711", read.Enrolls[0].Password);
            read.Enrolls[0] = new Enroll { DIN = 8, EnrollType = EnrollType.Card };
            Assert.True(connection.GetProperty(UserProperty.Enroll, null, ref read, ref none));
            Assert.Equal("123456", read.Enrolls[0].CardID);

            Assert.True(connection.SetProperty(UserProperty.Enroll, false, ann, null));
            Assert.Equal(new ulong[] { 8 }, ((List<User>)Get(DeviceProperty.Enrolls)).Select(u => u.DIN));
            Assert.True(Set(DeviceProperty.Enrolls, null, null));
            Assert.Empty((List<User>)Get(DeviceProperty.Enrolls));
        }

        [Theory, MemberData(nameof(Models))]
        public void RecordsAllAndNew(int connectionModel, int model)
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "A 5 2024-03-01T08:00:00 1 0", "A 6 2024-03-01T08:05:30 2 0", "M 5 2024-02-01T10:00:00 0 3 1" });
            Open(connectionModel, model, "--records " + file);
            File.Delete(file);
            Assert.Equal(new byte[] { 2, 0, 0, 0, 2, 0, 0, 0 }, (byte[])Get(DeviceProperty.AttRecordsCount));
            var all = (List<Record>)Get(DeviceProperty.AttRecords, false);
            Assert.Equal(new ulong[] { 5, 6 }, all.Select(r => r.DIN));
            Assert.Equal(new DateTime(2024, 3, 1, 8, 5, 30), all[1].Clock);
            Assert.Equal(2, all[1].Verify);
            Assert.Equal("ok", standIn.Command("zd3000-log A 9 1 0"));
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
    }
}
