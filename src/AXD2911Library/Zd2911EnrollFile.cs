using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Velnoro.Devices
{
    /// <summary>
    /// Represents a instance of Zd2911EnrollFile.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("3BE9683B-9E12-4159-A5FB-A80790FCAB43")]
    public class Zd2911EnrollFile : System.EnterpriseServices.ServicedComponent, IZd2911EnrollFile
    {
        /// <summary>
        /// The Zd2911EnrollFile's constructor.
        /// </summary>
        public Zd2911EnrollFile()
        { }


        /// <summary>
        /// Saves all user ext enroll data as database.
        /// </summary>
        /// <param name="fileName">Target file name.</param>
        /// <param name="userExts">A <see cref="UserExt"/> array which includes user enroll data.</param>
        /// <returns>This method returns <c>true</c> , or <c>false</c> with the saving quality result.</returns>
        /// <remarks>The ref parameter 'userExts' has no meaning because this class has no access of any device.</remarks>
        public bool SaveAllUserExtEnrollDataAsDB(string fileName, ref UserExt[] userExts)
        {
            // A null or empty array returns false at once, before any file is touched.
            if (userExts == null || userExts.Length == 0)
                return false;
            // Each UserExt is converted into a fresh User, in the same order, because the storage
            // layer works only with User.
            List<User> tempUsers = new List<User>();
            foreach (UserExt userExt in userExts)
            {
                User temp = new User();
                Zd2911Utils.ConvertUserExtToUser(temp, userExt);
                tempUsers.Add(temp);
            }
            // A new file manager is made per call, so no state carries over between calls.
            Zd2911EnrollFileManagement efm = new Zd2911EnrollFileManagement();
            return efm.SaveAllUserEnrollDataAsDB(fileName, tempUsers);
        }

        /// <summary>
        /// Saves a <see cref="UserExt"/>'s enroll data as database.
        /// </summary>
        /// <param name="fileName">Target file name .</param>
        /// <param name="userExt">A <see cref="UserExt"/> instance which includes user enroll data.</param>
        /// <returns>This method returns <c>true</c> , or <c>false</c> with the saving quality result.</returns>
        /// <remarks>The ref parameter 'userExt' has no meaning because this class has no access to any device.</remarks>
        public bool SaveUserExtEnrollDataAsDB(string fileName, ref UserExt userExt)
        {
            // The caller's instance is only read; its data is copied into a new User for saving.
            User temp = new User();
            Zd2911Utils.ConvertUserExtToUser(temp, userExt);
            Zd2911EnrollFileManagement efm = new Zd2911EnrollFileManagement();
            return efm.SaveUserEnrollDataAsDB(fileName, temp);
        }


        /// <summary>
        /// Loads all user ext enroll data from a database.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="userExts">Target <see cref="UserExt"/> array which used to access user enroll data.</param>
        /// <returns>This method returns <c>true</c> , or <c>false</c> with the loading quality result.</returns>
        /// <remarks>The ref parameter 'userExts' used for outputting user enroll data.</remarks>
        public bool LoadAllUserExtEnrollDataFromDB(string fileName, ref UserExt[] userExts)
        {
            List<User> tempUsers = new List<User>();
            Zd2911EnrollFileManagement efm = new Zd2911EnrollFileManagement();
            bool result = efm.LoadAllUserEnrollDataFromDB(fileName, ref tempUsers);
            // On failure userExts is left exactly as the caller passed it. Only a successful load
            // replaces it with a new array.
            if (result)
            {
                // The size equals the loaded count, so a successful load of no users gives a
                // zero-length array rather than null.
                userExts = new UserExt[tempUsers.Count];
                int index = 0;
                foreach (User temp in tempUsers)
                {
                    userExts[index] = new UserExt();
                    Zd2911Utils.ConvertUserToUserExt(userExts[index], temp);
                    index++;
                }
            }
            return result;
        }

        /// <summary>
        /// Loads a user instance enroll data from a database.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="userExt">A <see cref="UserExt"/> instance which stands for the user id and enoll count to define the target user.</param>
        /// <returns>This method returns <c>true</c> , or <c>false</c> with the loading quality result.</returns>
        /// <remarks>The ref parameter 'userExt' used for outputting user enroll data.</remarks>
        public bool LoadUserExtEnrollDataFromDB(string fileName, ref UserExt userExt)
        {
            User temp = new User();
            Zd2911EnrollFileManagement efm = new Zd2911EnrollFileManagement();
            bool result = efm.LoadUserEnrollDataFromDB(fileName, ref temp);
            // On success the caller's existing UserExt is filled in place and the reference is not
            // replaced, so it must not be null. On failure it is left untouched.
            if (result)
                Zd2911Utils.ConvertUserToUserExt(userExt, temp);
            return result;
        }


        /// <summary>
        /// Saves user name as xml.
        /// </summary>
        /// <param name="fileName">Target file name.</param>
        /// <param name="userExts">A <see cref="UserExt"/> array which includes target user name data.</param>
        /// <returns>This method returns <c>true</c> , or <c>false</c> with the saving quality result.</returns>
        /// <remarks>The ref parameter 'userExts' has no meaning because this class has no access of any device.</remarks>
        public bool SaveUserExtNameData(string fileName, ref UserExt[] userExts)
        {
            // A null or empty array returns false before any file work, as in
            // SaveAllUserExtEnrollDataAsDB.
            if (userExts == null || userExts.Length == 0)
                return false;
            List<User> tempUsers = new List<User>();
            foreach (UserExt userExt in userExts)
            {
                User temp = new User();
                Zd2911Utils.ConvertUserExtToUser(temp, userExt);
                tempUsers.Add(temp);
            }
            Zd2911EnrollFileManagement efm = new Zd2911EnrollFileManagement();
            return efm.SaveUserNameData(fileName, tempUsers);
        }

        /// <summary>
        /// Loads user name as xml.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="userExts">A <see cref="UserExt"/> array which used to access user name data.</param>
        /// <returns>This method returns <c>true</c> , or <c>false</c> with the loading quality result.</returns>
        /// <remarks>The ref parameter 'userExts' used for outputting user name data.</remarks>
        public bool LoadUserExtNameData(string fileName, ref UserExt[] userExts)
        {
            List<User> tempUsers = new List<User>();
            Zd2911EnrollFileManagement efm = new Zd2911EnrollFileManagement();
            bool result = efm.LoadUserNameData(fileName, ref tempUsers);
            // userExts is replaced only when the load succeeds and keeps the order of the loaded
            // list.
            if (result)
            {
                userExts = new UserExt[tempUsers.Count];
                int index = 0;
                foreach (User temp in tempUsers)
                {
                    userExts[index] = new UserExt();
                    Zd2911Utils.ConvertUserToUserExt(userExts[index], temp);
                    index++;
                }
            }
            return result;
        }
    }
}
