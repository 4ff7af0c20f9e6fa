/*
 * Checks that Zd2911EnrollFileManagement saves User lists to a file and loads them back intact. It
 * also checks that over-long text fields are cut to their field sizes on the list, single-user and
 * names-only save paths. MakeUser gives each user one enroll with a single 502-byte fingerprint
 * slot whose first byte and checksum both equal the DIN's low byte, so the checksum stays
 * consistent.
 */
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
            // The comment is "c" plus the DIN, which gives each user distinct text to compare.
            var user = new User { DIN = din, UserName = name, Privilege = 1, Enable = true, Comment = "c" + din };
            var finger = new byte[502];
            // (byte)din keeps only the low byte, so DIN 7 gives 7, and the slot's sum is that
            // single byte.
            finger[0] = (byte)din;
            finger[500] = (byte)din; // u16 sum of the first 500 bytes
            // EnrollType sets bit 0 for the one fingerprint slot, alongside bit 10.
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
                // Users load in the order they were saved.
                Assert.Equal(new ulong[] { 7, 9 }, users.ConvertAll(u => u.DIN).ToArray());
                Assert.Equal("Bob", users[1].UserName);
                Assert.Equal("99", users[1].Enrolls[0].Password);
                Assert.Equal(9, users[1].Enrolls[0].Fingerprint[0]);

                // a name, comment and password longer than their fields are saved cut to the field
                var longer = MakeUser(5, "Anneliese Koch", "123456789");
                longer.Comment = "Sales and Marketing";
                // The expected cuts: the 14-character name to 12, the 19-character comment to 18
                // and the 9-digit password to 8.
                var cut = new[] { "Anneliese Ko", "Sales and Marketin", "12345678" };
                Assert.True(management.SaveAllUserEnrollDataAsDB(file, new List<User> { longer }));
                users = new List<User>();
                Assert.True(management.LoadAllUserEnrollDataFromDB(file, ref users));
                Assert.Equal(cut, new[] { users[0].UserName, users[0].Comment, users[0].Enrolls[0].Password });
                // The single-user save and load cut the fields the same way as the list save.
                Assert.True(management.SaveUserEnrollDataAsDB(file, longer));
                var one = new User();
                Assert.True(management.LoadUserEnrollDataFromDB(file, ref one));
                Assert.Equal(cut, new[] { one.UserName, one.Comment, one.Enrolls[0].Password });
                // The names-only save keeps both users, and the long name is cut the same way
                // there.
                Assert.True(management.SaveUserNameData(file, new List<User> { longer, MakeUser(9, "Bob", "99") }));
                users = new List<User>();
                Assert.True(management.LoadUserNameData(file, ref users));
                Assert.Equal(new[] { "Anneliese Ko", "Bob" }, users.ConvertAll(u => u.UserName).ToArray());
            }
            finally
            {
                // finally removes the temp file even when an assert fails.
                File.Delete(file);
            }
        }
    }
}
