/*
 * Reads and writes user enrollment data as flat binary files in three layouts: a multi-user file
 * with a header, fixed-size user records and a shared fingerprint template section; a single-user
 * file with a check code followed by one serialized user; and a names-only file of 32-byte
 * DIN-plus-name records. Each file starts with a check code from Zd2911Utils, and each loader
 * rejects the file when the code does not match. In the multi-user layout, each user record holds
 * 1-based UInt16 indexes into the template section, so the writer and reader must number templates
 * in the same order. Bit packing and unpacking of dates, flags and templates is delegated to
 * Zd2911Utils. GetReadableLength caps every bulk read at the bytes actually left in the file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Velnoro.Devices
{
    /// <summary>
    /// 基于ZD2911SDK的用户注册数据文件管理类
    /// </summary>
    public class Zd2911EnrollFileManagement
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public Zd2911EnrollFileManagement()
        {
        }

        #region DB文件管理模块

        /// <summary>
        /// 保存多用户的注册数据到DB文件中
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="userList">要保存的用户列表</param>
        /// <returns>是否成功</returns>
        public bool SaveAllUserEnrollDataAsDB(string fileName, List<User> userList)
        {
            // 初始化文件变量
            FileStream fsSaveUserEnrollData;
            // The writer wraps the stream, and closing it at the end also releases the file; on an
            // exception midway the file stays open and partly written.
            BinaryWriter binWriterUserEnrollData;

            // Running count of templates over all users; its value plus one becomes the 1-based
            // position written into a user's table, so 0 can mean "no template".
            int intTotalFingerprintTemplateCount = 0;

            // 如果没有传入用户，返回
            if (0 == userList.Count)
            {
                // Returning before the FileStream is created leaves any existing file at fileName
                // untouched when the list is empty.
                return false;
            }

            // 文件打开写入操作
            fsSaveUserEnrollData = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
            // FileMode.Create truncates an existing file, so a previous export is fully replaced
            // rather than partly overwritten.
            binWriterUserEnrollData = new BinaryWriter(fsSaveUserEnrollData);
            binWriterUserEnrollData.Seek(0, SeekOrigin.Begin);

            // 填充文件头，包括文件判断码和用户个数信息
            byte[] bytesHead = new byte[Zd2911Utils.MaxAllEnrollDataHeaderLength];
            // The header buffer is MaxAllEnrollDataHeaderLength bytes; the check code goes first
            // and the user count right after it, and any remaining bytes stay zero.
            byte[] bytesCheckCode = BitConverter.GetBytes(Zd2911Utils.AllEnrollDataHeader);
            Array.Copy(bytesCheckCode, 0, bytesHead, 0, bytesCheckCode.Length);
            // The count is userList.Count, and the loader reads it back with ToInt32 at offset 4,
            // so it must match the number of records written below.
            byte[] bytesUserCount = BitConverter.GetBytes(userList.Count);
            Array.Copy(bytesUserCount, 0, bytesHead, bytesCheckCode.Length, bytesUserCount.Length);
            binWriterUserEnrollData.Write(bytesHead);

            // 创建字节数组，存储所有要存储的用户基本注册信息
            byte[] bytesContainer = new byte[Zd2911Utils.MaxExportUserLength * userList.Count];

            // 指纹数据数组，按分析到的模版个数动态变化
            List<byte[]> bytesFpList = new List<byte[]>();

            // 存储第一个索引量
            int intUserSaveCount = 0;
            // Records are laid out in list order: DIN, 20-byte template position table, password,
            // 4-byte card, 24-byte name, 36-byte comment, then the UserInfoLength validity block,
            // each at the running sum of the earlier lengths.
            foreach (User user in userList)
            {
                // 填充用户的密码、管理级别、考勤类型等基本信息
                byte[] bytesUser = new byte[Zd2911Utils.MaxExportUserLength];
                // The loader reads the DIN back as a UInt64 at offset 0 and starts the position
                // table at offset 8, so the DIN bytes must be exactly 8 long.
                byte[] bytesUserDIN = BitConverter.GetBytes(user.DIN);
                Array.Copy(bytesUserDIN, 0, bytesUser, 0, bytesUserDIN.Length);

                // 注册信息
                Enroll enrollUser = user.Enrolls[0];

                // 指纹模版的引用位置数组
                byte[] bytesFpPos = new byte[20];
                // 检查模版个数
                for (int i = 0; i < Zd2911Utils.MaxFingerprintCount; i++)
                {
                    // 按位检查是否包含指纹模版
                    if (0 != Zd2911Utils.BitCheck((int)enrollUser.EnrollType, i))
                    {
                        // 定位在模版数组中的位置
                        byte[] bytesFpP = BitConverter.GetBytes((UInt16)(intTotalFingerprintTemplateCount + 1));
                        // 将模版引用位置信息放入数组实例
                        Array.Copy(bytesFpP, 0, bytesFpPos, i * 2, bytesFpP.Length);

                        // 取出模版指纹
                        byte[] bytesFpT = new byte[Zd2911Utils.MaxFingerprintLength];
                        // Slot i of the template is taken from Enroll.Fingerprint at i *
                        // MaxFingerprintLength, so Fingerprint must hold a full block for every
                        // slot flagged in EnrollType. Example: user A with slots 0 and 2 gets
                        // positions 1 and 2, and a following user B with slot 1 gets position 3;
                        // the template section then holds A0, A2, B1 in that order.
                        Array.Copy(enrollUser.Fingerprint,
                            i * Zd2911Utils.MaxFingerprintLength,
                            bytesFpT,
                            0,
                            Zd2911Utils.MaxFingerprintLength);
                        // 将指纹模版放入用户模版列表中，以备写入DB文件
                        bytesFpList.Add(bytesFpT);

                        // 累计指纹模版总数
                        intTotalFingerprintTemplateCount++;
                    }
                }

                // 将模版引用信息放入用户基本信息数组
                Array.Copy(bytesFpPos, 0, bytesUser, bytesUserDIN.Length, bytesFpPos.Length);

                // 用户密码信息放入用户基本信息数组
                byte[] bytesPassword = new byte[Zd2911Utils.PasswordLength];
                // Bit 10 of EnrollType marks a password; when it is clear, the password field
                // stays all zero, and the loader treats a zero first byte as "no password".
                if (0 != Zd2911Utils.BitCheck((int)enrollUser.EnrollType, 10))
                {
                    byte[] bytesPwd = Encoding.ASCII.GetBytes(enrollUser.Password);
                    // ASCII bytes are cut to PasswordLength, so a longer password is silently
                    // truncated.
                    Array.Copy(bytesPwd, 0, bytesPassword, 0, Math.Min(bytesPwd.Length, bytesPassword.Length));
                }
                Array.Copy(bytesPassword,
                    0,
                    bytesUser,
                    bytesUserDIN.Length + bytesFpPos.Length,
                    bytesPassword.Length);

                // 卡号信息放入用户基本信息数组
                byte[] bytesCard = new byte[4];
                // Bit 11 marks a card; without it the 4 zero bytes read back as card 0, which the
                // loader treats as "no card".
                if (0 != Zd2911Utils.BitCheck((int)enrollUser.EnrollType, 11))
                {
                    // CardID is a string parsed with Convert.ToUInt32, so it must be a decimal
                    // number in the UInt32 range or this call throws.
                    bytesCard = BitConverter.GetBytes(Convert.ToUInt32(enrollUser.CardID));
                }
                Array.Copy(bytesCard,
                    0,
                    bytesUser,
                    bytesUserDIN.Length + bytesFpPos.Length + bytesPassword.Length,
                    bytesCard.Length);

                // 用户名信息放入用户基本信息数组
                byte[] bytesUserName = new byte[24];
                if (!string.IsNullOrEmpty(user.UserName))
                {
                    // UTF-16 names are cut to 24 bytes, that is 12 code units; a cut can split a
                    // surrogate pair.
                    byte[] bytesName = Encoding.Unicode.GetBytes(user.UserName);
                    Array.Copy(bytesName, 0, bytesUserName, 0, Math.Min(bytesName.Length, bytesUserName.Length));
                }
                Array.Copy(bytesUserName,
                    0,
                    bytesUser,
                    bytesUserDIN.Length + bytesFpPos.Length + bytesPassword.Length + bytesCard.Length,
                    bytesUserName.Length);

                // 用户备注信息放入用户基本信息数组
                byte[] bytesComment = new byte[36];
                if (!string.IsNullOrEmpty(user.Comment))
                {
                    // The comment field follows the same UTF-16 truncation rule, with 36 bytes or
                    // 18 code units.
                    byte[] bytesComm = Encoding.Unicode.GetBytes(user.Comment);
                    Array.Copy(bytesComm, 0, bytesComment, 0, Math.Min(bytesComm.Length, bytesComment.Length));
                }
                Array.Copy(bytesComment,
                    0,
                    bytesUser,
                    bytesUserDIN.Length + bytesFpPos.Length + bytesPassword.Length + bytesCard.Length + bytesUserName.Length,
                    bytesComment.Length);

                // 有效期信息放入用户基本信息数组
                byte[] bytesValidDate = new byte[Zd2911Utils.UserInfoLength];
                // 打包成bit位，返回一个包含两个字节的信息数组
                byte[] bytesBasicInfo1 = Zd2911Utils.SetUserInnerInfo(user.Enable ? 1 : 0, user.Privilege, user.UserGroup);
                // 将用户信息放入有效期数组
                Array.Copy(bytesBasicInfo1, 0, bytesValidDate, 0, bytesBasicInfo1.Length);
                // 将考勤类型放入考勤产品类型
                byte[] bytesAttTypeInfo = Zd2911Utils.SetAccessTimeZone(user.AccessTimeZone, user.AttType);
                // 将考勤类型放入有效期数组
                Array.Copy(bytesAttTypeInfo, 0, bytesValidDate, 2, bytesAttTypeInfo.Length);
                // 将有效期起始日期放入有效期数组
                byte[] bytesStartDate = Zd2911Utils.SetStartDate(user.ValidDate.Year,
                    user.ValidDate.Month,
                    user.ValidDate.Day);
                // 将信息放入有效期数组
                Array.Copy(bytesStartDate, 0, bytesValidDate, 4, bytesStartDate.Length);
                // 构造包含有效期起始结束时间的字符数组
                byte[] bytesInfoExt = Zd2911Utils.SetAccessControl(user.ValidDate.Hour,
                    user.ValidDate.Minute,
                    user.AccessControl,
                    user.ValidityPeriod ? 1 : 0,
                    user.UseUserGroupACTZ ? 1 : 0,
                    user.UseUserGroupVM ? 1 : 0);
                // 将起始时间放入有效期数组
                Array.Copy(bytesInfoExt, 0, bytesValidDate, 6, bytesInfoExt.Length);
                // 将有效期结束日期放入有效期数组
                byte[] bytesEndDate = Zd2911Utils.SetEndDate(user.InvalidDate.Year,
                    user.InvalidDate.Month,
                    user.InvalidDate.Day);
                // 将信息放入有效期数组
                Array.Copy(bytesEndDate, 0, bytesValidDate, 8, bytesEndDate.Length);
                // 构造包含部门信息和有效期结束时间的字符数组
                byte[] bytesInfoExt1 = Zd2911Utils.SetEndTime(user.InvalidDate.Hour,
                    user.InvalidDate.Minute,
                    user.Department);
                // 将结束时间放入有效期数组
                Array.Copy(bytesInfoExt1, 0, bytesValidDate, 10, bytesInfoExt1.Length);
                // 将信息放入有效期数组
                Array.Copy(bytesValidDate,
                    0,
                    bytesUser,
                    bytesUserDIN.Length + bytesFpPos.Length + bytesPassword.Length + bytesCard.Length + bytesUserName.Length + bytesComment.Length,
                    bytesValidDate.Length);

                // 将一个用户放入数组结构中
                Array.Copy(bytesUser, 0, bytesContainer, intUserSaveCount * bytesUser.Length, bytesUser.Length);

                // 增加保存索引
                intUserSaveCount++;
            }

            // 开始向文件中写入数据
            binWriterUserEnrollData.Write(bytesContainer);

            // The template section is every collected template back to back, in the order
            // positions were assigned, so position p starts at (p - 1) * MaxFingerprintLength
            // after the user records.
            int intFpSaveCount = 0;
            byte[] contFp = new byte[Zd2911Utils.MaxFingerprintLength * bytesFpList.Count];
            foreach (byte[] bytesFp in bytesFpList)
            {
                Array.Copy(bytesFp, 0, contFp, intFpSaveCount * Zd2911Utils.MaxFingerprintLength, bytesFp.Length);
                intFpSaveCount++;
            }
            // When no user has a fingerprint, contFp is empty and the file ends right after the
            // user records.
            binWriterUserEnrollData.Write(contFp);

            // Flushing before Close ensures the buffered writer output reaches the FileStream
            // before it is closed.
            binWriterUserEnrollData.Flush();
            binWriterUserEnrollData.Close();
            fsSaveUserEnrollData.Close();

            return true;
        }

        /// <summary>
        /// 保存单用户的注册数据到DB文件中
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="user">要保存的用户</param>
        /// <returns>是否成功</returns>
        public bool SaveUserEnrollDataAsDB(string fileName, User user)
        {
            // 初始化文件变量
            FileStream fsSaveUserEnrollData;
            // The single-user file has no count or template section: only a check code followed by
            // the bytes from ConvertUserToBytes.
            BinaryWriter binWriterUserEnrollData;

            // 文件打开写入操作
            fsSaveUserEnrollData = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
            binWriterUserEnrollData = new BinaryWriter(fsSaveUserEnrollData);
            binWriterUserEnrollData.Seek(0, SeekOrigin.Begin);

            // 将文件判断码写入文件
            byte[] bytesCheckCode = BitConverter.GetBytes(Zd2911Utils.OneEnrollDataHeader);
            // The check code is written with its full BitConverter length;
            // LoadUserEnrollDataFromDB reads MaxEnrollDataHeaderLength bytes and compares them as
            // a UInt32 at offset 0.
            binWriterUserEnrollData.Write(bytesCheckCode);

            // 将用户注册信息写入文件
            byte[] bytesUserInfo = Zd2911Utils.ConvertUserToBytes(user);
            // 开始向文件中写入数据
            binWriterUserEnrollData.Write(bytesUserInfo);

            binWriterUserEnrollData.Flush();
            binWriterUserEnrollData.Close();
            fsSaveUserEnrollData.Close();

            return true;
        }

        /// <summary>
        /// 从DB文件中读取所有用户的注册数据
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="userList">用户列表</param>
        /// <returns>是否成功</returns>
        public bool LoadAllUserEnrollDataFromDB(string fileName, ref List<User> userList)
        {
            // 初始化文件变量
            Dictionary<User, UInt16[]> dictUserFpPos = new Dictionary<User, UInt16[]>();

            // 打开文件
            FileStream fsSaveUserEnrollData = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            // Every early return below closes the reader, which also closes the FileStream it
            // wraps.
            BinaryReader binReaderUserEnrollData = new BinaryReader(fsSaveUserEnrollData);

            // 第一步读取文件头信息，20字节
            byte[] bytesHead = binReaderUserEnrollData.ReadBytes(Zd2911Utils.MaxAllEnrollDataHeaderLength);
            // ReadBytes returns an empty array at end of file, so an empty file fails here.
            if (null == bytesHead ||
                0 == bytesHead.Length)
            {
                binReaderUserEnrollData.Close();
                return false;
            }
            // 检查文件判断码
            UInt32 uintFileHead = BitConverter.ToUInt32(bytesHead, 0);
            // 用户个数
            Int32 intUserCount = BitConverter.ToInt32(bytesHead, 4);
            // A wrong check code means the file is not a multi-user export, so nothing is parsed
            // and userList is left unchanged.
            if (Zd2911Utils.AllEnrollDataHeader != uintFileHead)
            {
                binReaderUserEnrollData.Close();
                return false;
            }
            // A count of zero or less is rejected. A count larger than the file can hold is not
            // rejected; GetReadableLength shrinks the read to what is left.
            if (intUserCount <= 0)
            {
                binReaderUserEnrollData.Close();
                return false;
            }
            // 取基本用户信息，存储到数组中
            byte[] bytesUser = binReaderUserEnrollData.ReadBytes(
                GetReadableLength(fsSaveUserEnrollData, (long)intUserCount * Zd2911Utils.MaxExportUserLength));

            // The (long) cast keeps count * MaxExportUserLength from overflowing int before
            // GetReadableLength caps it.
            if (null == bytesUser ||
                0 == bytesUser.Length)
            {
                binReaderUserEnrollData.Close();
                return false;
            }

            // Counts the nonzero template positions over all users; it sets how many bytes of the
            // template section are read after the records.
            int intTotalFpT = 0;
            // 将读取到的数组，转换成用户信息
            List<byte[]> lstBytesUser = Zd2911Utils.GetArrayList(bytesUser, Zd2911Utils.MaxExportUserLength);
            foreach (byte[] bytesUserInfo in lstBytesUser)
            {
                // 初始化转换变量
                int intBytesUserIndex = 0;
                // 注册类型，按位标记指纹、密码和卡号
                int intEnrollType = 0;

                // 初步解析用户基本信息，用户唯一标识DIN
                User userSave = new User();
                // DIN sits at offset 0 as a UInt64; intBytesUserIndex then moves to 8, where the
                // position table begins.
                userSave.DIN = BitConverter.ToUInt64(bytesUserInfo, 0);

                // 模版处理
                intBytesUserIndex = 8;
                // 取出模版引用信息
                byte[] bytesPos = new byte[20];
                Array.Copy(bytesUserInfo, intBytesUserIndex, bytesPos, 0, bytesPos.Length);
                // 创建模版引用数组
                UInt16[] intFpPos = new UInt16[Zd2911Utils.MaxFingerprintCount];
                // 解析用户使用的模版数量，并将其在模版文件中的位置保存到内存
                for (int i = 0; i < Zd2911Utils.MaxFingerprintCount; i++)
                {
                    // Each slot uses two bytes at i * 2; a nonzero value is a 1-based template
                    // index and also sets fingerprint bit i in the rebuilt EnrollType.
                    UInt16 intFpTemp = BitConverter.ToUInt16(bytesPos, i * 2);
                    intFpPos[i] = intFpTemp;

                    if (0 != intFpTemp)
                    {
                        // 如果采集到模版，则认为更新模版量+1
                        intTotalFpT++;
                        // 设置成1，表示采集到该模版
                        intEnrollType = Zd2911Utils.SetBit(intEnrollType, i);
                    }
                }

                // The offset moves past the 20-byte table regardless of MaxFingerprintCount,
                // keeping the password at the same offset the writer used.
                intBytesUserIndex += bytesPos.Length;

                // 初始化，创建一个注册信息
                Enroll enrollUser = new Enroll();
                enrollUser.DIN = userSave.DIN;

                // 解析用户密码
                if (0 != bytesUserInfo[intBytesUserIndex])
                {
                    // NUL padding is stripped, so a password shorter than PasswordLength reads
                    // back without trailing zeros.
                    enrollUser.Password = Encoding.ASCII.GetString(
                        bytesUserInfo,
                        intBytesUserIndex,
                        Zd2911Utils.PasswordLength).Replace("\0", "");
                    // 设置对应的bit位，表示用户使用密码
                    intEnrollType = Zd2911Utils.SetBit(intEnrollType, 10);
                }
                // The offset always moves by the full field width, whether or not a value was
                // present, so later fields stay aligned.
                intBytesUserIndex += Zd2911Utils.PasswordLength;

                // 解析卡号
                UInt32 uintCardId = BitConverter.ToUInt32(bytesUserInfo, intBytesUserIndex);
                // Card 0 counts as "no card"; CardID is kept as the decimal string of the UInt32.
                if (0 != uintCardId)
                {
                    enrollUser.CardID = uintCardId.ToString();
                    // 设置对应的bit位，表示用户使用卡号
                    intEnrollType = Zd2911Utils.SetBit(intEnrollType, 11);
                }
                // EnrollType is rebuilt from the data found (fingerprint slots, bit 10 and bit
                // 11), not read from the file.
                enrollUser.EnrollType = (EnrollType)intEnrollType;
                intBytesUserIndex += 4;

                // 解析用户名
                if (0 != BitConverter.ToUInt16(bytesUserInfo, intBytesUserIndex))
                {
                    userSave.UserName = Encoding.Unicode.GetString(
                        bytesUserInfo,
                        intBytesUserIndex,
                        24).Replace("\0", "");
                }
                intBytesUserIndex += 24;

                // 解析备注
                if (0 != BitConverter.ToUInt16(bytesUserInfo, intBytesUserIndex))
                {
                    userSave.Comment = Encoding.Unicode.GetString(
                        bytesUserInfo,
                        intBytesUserIndex,
                        36).Replace("\0", "");
                }
                intBytesUserIndex += 36;

                // 解析有效期、部门、是否启用等信息
                Byte[] bArrValidDate = new Byte[Zd2911Utils.UserInfoLength];
                // The validity block is copied out so each 2-byte field can be read at the fixed
                // offsets used by the writer.
                Array.Copy(bytesUserInfo, intBytesUserIndex, bArrValidDate, 0, bArrValidDate.Length);

                // 用户启用、管理级别、用户组信息解析
                UInt16 uintInfo1 = BitConverter.ToUInt16(bArrValidDate, 0);
                // Offset 0 holds enable, privilege and user group; offset 2 holds access time zone
                // and attendance type.
                userSave.Enable = Zd2911Utils.GetEnable(uintInfo1);
                userSave.Privilege = Zd2911Utils.GetRoleType(uintInfo1);
                userSave.UserGroup = Zd2911Utils.GetUserGroup(uintInfo1);
                // 考勤类型信息
                UInt16 uintInfo2 = BitConverter.ToUInt16(bArrValidDate, 2);
                userSave.AccessTimeZone = Zd2911Utils.GetAccessTimeZone(uintInfo2);
                userSave.AttType = Zd2911Utils.GetAttType(uintInfo2);
                // 取出有效期起止日期
                UInt16 uintStartDate = BitConverter.ToUInt16(bArrValidDate, 4);
                int intStartYear = Zd2911Utils.GetStartYear(uintStartDate);
                int intStartMonth = Zd2911Utils.GetStartMonth(uintStartDate);
                int intStartDay = Zd2911Utils.GetStartDay(uintStartDate);
                // 取出有效期起止时间
                UInt16 uintAccessControl = BitConverter.ToUInt16(bArrValidDate, 6);
                int intStartHour = Zd2911Utils.GetStartHour(uintAccessControl);
                int intStartMinute = Zd2911Utils.GetStartMinute(uintAccessControl);
                // A packed date that does not form a valid DateTime (for example day 0 or month
                // 13) throws here; the empty catch then leaves ValidDate as the new User had it.
                try
                {
                    userSave.ValidDate = new DateTime(intStartYear, intStartMonth, intStartDay, intStartHour, intStartMinute, 0);
                }
                catch { }
                // 有效期等信息
                userSave.AccessControl = Zd2911Utils.GetAccessControl(uintAccessControl);
                // Offset 6 holds the start hour and minute plus the access-control value and three
                // 1-bit flags; a getter result of 1 maps to true.
                userSave.ValidityPeriod = Zd2911Utils.GetValidityPeriod(uintAccessControl) == 1 ? true : false;
                userSave.UseUserGroupACTZ = Zd2911Utils.GetUseUserGroupACTZ(uintAccessControl) == 1 ? true : false;
                userSave.UseUserGroupVM = Zd2911Utils.GetUseUserGroupVM(uintAccessControl) == 1 ? true : false;
                // 取出有效期止止日期
                UInt16 uintEndDate = BitConverter.ToUInt16(bArrValidDate, 8);
                int intEndYear = Zd2911Utils.GetEndYear(uintEndDate);
                int intEndMonth = Zd2911Utils.GetEndMonth(uintEndDate);
                int intEndDay = Zd2911Utils.GetEndDay(uintEndDate);
                // 取出有效期止止时间与部门
                UInt16 uintDepartment = BitConverter.ToUInt16(bArrValidDate, 10);
                int intEndHour = Zd2911Utils.GetEndHour(uintDepartment);
                int intEndMinute = Zd2911Utils.GetEndMinute(uintDepartment);
                // The end date uses the same try and catch rule as the start date, so InvalidDate
                // is kept unchanged on a bad value.
                try
                {
                    userSave.InvalidDate = new DateTime(intEndYear, intEndMonth, intEndDay, intEndHour, intEndMinute, 0);
                }
                catch { }
                // Offset 10 holds the end hour and minute together with the department.
                userSave.Department = Zd2911Utils.GetDepartment(uintDepartment);

                // 将用户添加至列表对象中
                userSave.Enrolls.Add(enrollUser);
                // Users are appended to the caller's list as they are parsed, so existing entries
                // in userList are kept ahead of the new ones.
                userList.Add(userSave);
                // The position table is kept per user so templates can be attached after the whole
                // template section has been read.
                dictUserFpPos.Add(userSave, intFpPos);
            }

            // intTotalFpT templates are expected right after the records; a shorter file gives
            // fewer blocks than positions refer to.
            byte[] bytesFingerprint = binReaderUserEnrollData.ReadBytes(
                GetReadableLength(fsSaveUserEnrollData, (long)intTotalFpT * Zd2911Utils.MaxFingerprintLength));
            // 将读取到的数组，转换成用户信息
            List<byte[]> lstBytesFp = Zd2911Utils.GetArrayList(bytesFingerprint, Zd2911Utils.MaxFingerprintLength);
            // A single template failing CheckTemplate makes the whole load return false, but the
            // users appended above stay in userList.
            foreach (byte[] bytesFp in lstBytesFp)
            {
                // 检查模版数据是否合法
                if (!Zd2911Utils.CheckTemplate(bytesFp))
                {
                    binReaderUserEnrollData.Close();
                    return false;
                }
            }

            // 对每个用户进行指纹模版对应
            Enroll tempEnrollUser;
            byte[] bytesTp;
            // The second pass gives each user a full MaxFingerprintCount * MaxFingerprintLength
            // buffer, with each template placed back in its original slot.
            foreach (KeyValuePair<User, UInt16[]> keyValuePair in dictUserFpPos)
            {
                tempEnrollUser = keyValuePair.Key.Enrolls[0];
                bytesTp = new byte[Zd2911Utils.MaxFingerprintCount * Zd2911Utils.MaxFingerprintLength];
                for (int i = 0; i < Zd2911Utils.MaxFingerprintCount; i++)
                {
                    UInt16 intTe = keyValuePair.Value[i];
                    if (0 != intTe)
                    {
                        try
                        {
                            // Position p maps to lstBytesFp[p - 1]; a position past the templates
                            // read throws, is caught, and leaves that slot zero-filled.
                            Array.Copy(lstBytesFp[intTe - 1], 0, bytesTp, i * Zd2911Utils.MaxFingerprintLength, Zd2911Utils.MaxFingerprintLength);
                        }
                        catch { }
                    }
                }
                // Enrolls[0] is read into a local, changed, then stored back, so the new
                // Fingerprint takes effect even when Enroll is a value type.
                tempEnrollUser.Fingerprint = bytesTp;
                keyValuePair.Key.Enrolls[0] = tempEnrollUser;
            }

            // 关闭文件
            binReaderUserEnrollData.Close();
            // The reader was already closed just above, and this Close is for the FileStream it
            // wrapped.
            fsSaveUserEnrollData.Close();

            return true;
        }

        /// <summary>
        /// 从DB文件中读取单用户的注册数据
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="user">用户对象</param>
        /// <returns>是否成功</returns>
        public bool LoadUserEnrollDataFromDB(string fileName, ref User user)
        {
            // 打开文件
            FileStream fsSaveUserEnrollData = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            // The single-user loader fills the caller's User through ConvertBytesToUser instead of
            // building a new one.
            BinaryReader binReaderUserEnrollData = new BinaryReader(fsSaveUserEnrollData);

            // 第一步读取文件头信息，4字节
            byte[] bytesHead = binReaderUserEnrollData.ReadBytes(Zd2911Utils.MaxEnrollDataHeaderLength);
            // Only an empty read is rejected here; a header shorter than four bytes is not checked
            // before ToUInt32.
            if (null == bytesHead ||
                0 == bytesHead.Length)
            {
                binReaderUserEnrollData.Close();
                return false;
            }
            // 检查文件判断码
            UInt32 uintFileHead = BitConverter.ToUInt32(bytesHead, 0);
            // A multi-user or names-only file carries a different check code and is rejected at
            // this step.
            if (Zd2911Utils.OneEnrollDataHeader != uintFileHead)
            {
                binReaderUserEnrollData.Close();
                return false;
            }
            // 取基本用户信息，存储到数组中
            byte[] bytesUser =
                binReaderUserEnrollData.ReadBytes(Zd2911Utils.MaxUserEnrollLength);
            // Up to MaxUserEnrollLength bytes are read; a short read is passed on, and
            // ConvertBytesToUser decides whether it is usable.
            if (null == bytesUser ||
                0 == bytesUser.Length)
            {
                binReaderUserEnrollData.Close();
                return false;
            }

            // 将用户注册数据解析成用户注册信息
            if (!Zd2911Utils.ConvertBytesToUser(bytesUser, ref user))
            {
                binReaderUserEnrollData.Close();
                return false;
            }

            // 关闭文件
            binReaderUserEnrollData.Close();
            // Both Close calls release the file; closing the reader has already closed the stream.
            fsSaveUserEnrollData.Close();

            return true;
        }

        /// <summary>
        /// 保存多用户姓名信息
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="userList">用户列表</param>
        /// <returns>是否成功</returns>
        public bool SaveUserNameData(string fileName, List<User> userList)
        {
            // 初始化文件变量
            FileStream fsSaveUserName;
            // The names-only file holds just DIN and name for each user who has a non-empty
            // UserName.
            BinaryWriter binWriterUserEnrollData;

            // Users without a name are skipped, so the header count and record count come from
            // this tally and not from userList.Count.
            int intUserNewNameCount = 0;
            User tempUserNew;

            // 如果没有传入用户，返回
            if (0 == userList.Count)
            {
                return false;
            }

            // First pass: only counts named users, so the container can be sized before any bytes
            // are written.
            foreach (User user in userList)
            {
                tempUserNew = user;
                if (!string.IsNullOrEmpty(tempUserNew.UserName))
                {
                    intUserNewNameCount++;
                }
            }

            // When no user has a name, false is returned before the file is created, so an
            // existing file is left as it was.
            if (0 == intUserNewNameCount)
            {
                return false;
            }

            // 文件打开写入操作
            fsSaveUserName = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
            // FileMode.Create replaces any previous names file completely.
            binWriterUserEnrollData = new BinaryWriter(fsSaveUserName);
            binWriterUserEnrollData.Seek(0, SeekOrigin.Begin);

            // 填充文件头，包括文件判断码和用户个数信息
            byte[] bytesCheckCode = BitConverter.GetBytes(Zd2911Utils.UserNameDataHeader);
            // The header is the check code, then the named-user count at offset 4, padded to
            // MaxUserNameDataHeaderLength.
            byte[] bytesUserCount = BitConverter.GetBytes(intUserNewNameCount);
            byte[] bytesHead = new byte[Zd2911Utils.MaxUserNameDataHeaderLength];
            Array.Copy(bytesCheckCode, 0, bytesHead, 0, bytesCheckCode.Length);
            Array.Copy(bytesUserCount, 0, bytesHead, bytesCheckCode.Length, bytesUserCount.Length);
            binWriterUserEnrollData.Write(bytesHead, 0, bytesHead.Length);

            // 用户信息数组
            byte[] bytesContainer = new byte[32 * intUserNewNameCount];
            // Second pass: it uses the same IsNullOrEmpty test as the first, so exactly
            // intUserNewNameCount records are filled.
            int intUserNewNameSaveCount = 0;
            foreach (User user in userList)
            {
                tempUserNew = user;
                if (!string.IsNullOrEmpty(tempUserNew.UserName))
                {
                    byte[] bytesUserNameData = new byte[32];

                    // Each 32-byte record is the DIN bytes followed by the name; the loader
                    // expects the DIN to be 8 bytes, which leaves 24 bytes for the name.
                    byte[] bytesDin = BitConverter.GetBytes(tempUserNew.DIN);
                    Array.Copy(bytesDin, 0, bytesUserNameData, 0, bytesDin.Length);

                    byte[] bytesUserName = Encoding.Unicode.GetBytes(tempUserNew.UserName);
                    // The name is cut to the space left after the DIN: with an 8-byte DIN, 24
                    // bytes or 12 UTF-16 code units.
                    Array.Copy(bytesUserName, 0, bytesUserNameData, bytesDin.Length, Math.Min(bytesUserName.Length, bytesUserNameData.Length - bytesDin.Length));

                    // Record k starts at k * 32 in the container, keeping the records in list
                    // order with unnamed users removed.
                    Array.Copy(bytesUserNameData, 0, bytesContainer, intUserNewNameSaveCount * bytesUserNameData.Length, bytesUserNameData.Length);

                    intUserNewNameSaveCount++;
                }
            }

            // 开始向文件中写入数据
            binWriterUserEnrollData.Write(bytesContainer, 0, bytesContainer.Length);

            // 关闭文件
            binWriterUserEnrollData.Flush();
            // Closing the writer also closes fsSaveUserName; the extra Close on the stream is
            // harmless.
            binWriterUserEnrollData.Close();
            fsSaveUserName.Close();

            return true;
        }

        /// <summary>
        /// 读取多用户姓名信息
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="userList">用户列表</param>
        /// <returns>是否成功</returns>
        public bool LoadUserNameData(string fileName, ref List<User> userList)
        {
            // 打开文件
            FileStream fsSaveUserEnrollData = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            // Records read here are appended to the caller's list as new User objects that have
            // only DIN and UserName set.
            BinaryReader binReaderUserEnrollData = new BinaryReader(fsSaveUserEnrollData);

            // 第一步读取文件头信息，8字节
            byte[] bytesHead = binReaderUserEnrollData.ReadBytes(Zd2911Utils.MaxUserNameDataHeaderLength);
            // Unlike the other loaders, a header shorter than the full header length is rejected,
            // so both the check code and the count are present.
            if (bytesHead.Length < Zd2911Utils.MaxUserNameDataHeaderLength)
            {
                binReaderUserEnrollData.Close();
                return false;
            }
            // 检查文件判断码
            UInt32 uintFileHead = BitConverter.ToUInt32(bytesHead, 0);
            // 用户个数
            Int32 intUserCount = BitConverter.ToInt32(bytesHead, 4);
            // The check code must be UserNameDataHeader; enrollment files use other codes and fail
            // here.
            if (Zd2911Utils.UserNameDataHeader != uintFileHead)
            {
                binReaderUserEnrollData.Close();
                return false;
            }
            // A header count of zero or less is rejected, even though the writer never produces a
            // zero-count file.
            if (intUserCount <= 0)
            {
                binReaderUserEnrollData.Close();
                return false;
            }

            // 取基本用户名信息，存储到数组中
            byte[] bytesUser = binReaderUserEnrollData.ReadBytes(
                GetReadableLength(fsSaveUserEnrollData, (long)intUserCount * 32));

            // 将读取到的数组，转换成用户信息
            List<byte[]> lstBytesUser = Zd2911Utils.GetArrayList(bytesUser, 32);
            // Each entry is parsed as one 32-byte record: DIN at offset 0 and name in the 24 bytes
            // from offset 8.
            foreach (byte[] bytesUserInfo in lstBytesUser)
            {
                User userSave = new User();
                userSave.DIN = BitConverter.ToUInt64(bytesUserInfo, 0);
                // The NUL padding after shorter names is removed; a full 24-byte name has no
                // padding to strip.
                userSave.UserName = Encoding.Unicode.GetString(
                    bytesUserInfo,
                    8,
                    24).Replace("\0", "");

                // Records are appended in file order after any users already in the list, with no
                // merging by DIN.
                userList.Add(userSave);
            }

            // 关闭文件
            binReaderUserEnrollData.Close();
            fsSaveUserEnrollData.Close();

            return true;
        }

        /// <summary>
        /// 计算可从文件当前位置读取的字节数，不超过文件剩余长度
        /// </summary>
        private static int GetReadableLength(Stream stream, long count)
        {
            // remaining is clamped at zero in case Position is past Length. Example: Length 100
            // and Position 20 give remaining 80.
            long remaining = Math.Max(0L, stream.Length - stream.Position);
            // The result is min(count, remaining), kept between 0 and int.MaxValue for ReadBytes.
            // Example: count 200 with 80 remaining returns 80; a negative count returns 0.
            return (int)Math.Max(0L, Math.Min(Math.Min(count, remaining), int.MaxValue));
        }
        #endregion
    }
}
