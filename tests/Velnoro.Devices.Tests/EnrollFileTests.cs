using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Velnoro.Devices.Tests
{
    public class EnrollFileTests
    {
        static User MakeUser(ulong din, string name, string password)
        {
            var user = new User { DIN = din, UserName = name, Privilege = 1, Enable = true, Comment = "c" + din };
            var finger = new byte[502];
            finger[0] = (byte)din;
            finger[500] = (byte)din; // u16 sum of the first 500 bytes
            user.Enrolls.Add(new Enroll
            {
                DIN = din,
                EnrollType = (EnrollType)((1 << 0) | (1 << 10)),
                Fingerprint = finger,
                Password = password
            });
            return user;
        }

        [Fact]
        public void AllUsersFileKeepsEachUser()
        {
            string file = Path.GetTempFileName();
            try
            {
                var management = new Zd2911EnrollFileManagement();
                Assert.True(management.SaveAllUserEnrollDataAsDB(file, new List<User> { MakeUser(7, "Ann", "1234"), MakeUser(9, "Bob", "99") }));
                var users = new List<User>();
                Assert.True(management.LoadAllUserEnrollDataFromDB(file, ref users));
                Assert.Equal(new ulong[] { 7, 9 }, users.ConvertAll(u => u.DIN).ToArray());
                Assert.Equal("Bob", users[1].UserName);
                Assert.Equal("99", users[1].Enrolls[0].Password);
                Assert.Equal(9, users[1].Enrolls[0].Fingerprint[0]);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
