/*
 * Data classes for user records. User holds a profile, access settings and a list of Enroll
 * objects, each one credential (fingerprint bytes, password or card ID) that also carries a DIN.
 * Sex only groups string constants. Every member stores what it is given, with two exceptions on
 * User: UserName ignores null or empty values, and Enrolls creates its list on first read. The
 * User constructor fills non-null defaults for most text fields and a fixed validity window, so a
 * new User can be read without null checks on those.
 */
using System;
using System.Collections.Generic;

namespace Velnoro.Devices
{
    /// <summary>
    /// Has no constructor defaults: DIN is 0, IsDuress is false, and Fingerprint, Password and
    /// CardID are null until set, so readers must check which credential is present.
    /// </summary>
    public class Enroll
    {
        private ulong _din;
        private EnrollType _type;
        private bool _isDuress;
        private byte[] _fingerprint;
        private string _password;
		private string _card;

        public Enroll()
        {
        }

        public ulong DIN
        {
            get
            {
                return _din;
            }
            set
            {
                _din = value;
            }
        }

        public EnrollType EnrollType
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        public bool IsDuress
        {
            get
            {
                return _isDuress;
            }
            set
            {
                _isDuress = value;
            }
        }

        /// <summary>
        /// The setter keeps the caller's array reference, not a copy, so later changes to that
        /// array show through this Enroll.
        /// </summary>
        public byte[] Fingerprint
        {
            get
            {
                return _fingerprint;
            }
            set
            {
                _fingerprint = value;
            }
        }

        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
            }
        }

		public string CardID
		{
			get
			{
				return _card;
			}
			set
			{
				_card = value;
			}
		}
    }

    /// <summary>
    /// The codes are strings reached as Sex.Female and Sex.Male, while User.Sex stores a Sex object
    /// reference, which starts null.
    /// </summary>
    public class Sex
    {
        public const string Female = "F";
        public const string Male = "M";
        public const string Unknown = "";
    }

    public class User
    {
        private int _privilege;
        private ulong _din;
        private string _username;
        private string _IDNumber;
        private Sex _sex;
        private bool _enable;
        private string _comment;
        private string _deptId;
        private int _attId;
        private DateTime _birthday;
        private int _accessControl;
        private bool _validityPeriod;
        private bool _useUserGroupACTZ;
        private bool _useUserGroupVM;
        private int _department;
        private List<Enroll> _enrolls;

        private int _accessTimeZone;
        private DateTime _validDate;
        private DateTime _invalidDate;
        private int _userGroup;
        private int _lockControl;

        private uint _res;

        /// <summary>
        /// DIN starts at 1 rather than 0, so every freshly built User carries DIN 1 until assigned.
        /// IDNumber, Birthday and Sex are left at null or DateTime.MinValue, unlike the other text
        /// fields.
        /// </summary>
        public User()
        {
            _comment = String.Empty;
            _din = 1;

            _username = String.Empty;
            _deptId = String.Empty;

            _userGroup = 0;
            _accessTimeZone = 0;
            // ValidDate and InvalidDate are stored as given; nothing in this class compares them
            // or consults ValidityPeriod.
            _validDate = new DateTime(2000, 1, 1);
            _invalidDate = new DateTime(2099, 12, 31);
            _lockControl = 3;

            _res = 0;
        }

        public int Privilege
        {
            get
            {
                return _privilege;
            }
            set
            {
                _privilege = value;
            }
        }

        public ulong DIN
        {
            get
            {
                return _din;
            }
            set
            {
                _din = value;
            }
        }

        public string UserName
        {
            get
            {
                return _username;
            }
            // Null or empty input is ignored and the previous name is kept, so once set, a name
            // cannot be cleared through this setter; setting "X1" and then "" leaves "X1".
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                }
                else
                {
                    _username = value;
                }
            }
        }

        public string IDNumber
        {
            get
            {
                return _IDNumber;
            }
            set
            {
                _IDNumber = value;
            }
        }

        public Sex Sex
        {
            get
            {
                return _sex;
            }
            set
            {
                _sex = value;
            }
        }

        public bool Enable
        {
            get
            {
                return _enable;
            }
            set
            {
                _enable = value;
            }
        }

        public string Comment
        {
            get
            {
                return _comment;
            }
            set
            {
                _comment = value;
            }
        }

        public string DeptId
        {
            get
            {
                return _deptId;
            }
            set
            {
                _deptId = value;
            }
        }

        public int AttType
        {
            get
            {
                return _attId;
            }
            set
            {
                _attId = value;
            }
        }

        public DateTime Birthday
        {
            get
            {
                return _birthday;
            }
            set
            {
                _birthday = value;
            }
        }

        public int AccessControl
        {
            get
            {
                return _accessControl;
            }
            set
            {
                _accessControl = value;
            }
        }

        public bool ValidityPeriod
        {
            get
            {
                return _validityPeriod;
            }
            set
            {
                _validityPeriod = value;
            }
        }

        public bool UseUserGroupACTZ
        {
            get
            {
                return _useUserGroupACTZ;
            }
            set
            {
                _useUserGroupACTZ = value;
            }
        }

        public bool UseUserGroupVM
        {
            get
            {
                return _useUserGroupVM;
            }
            set
            {
                _useUserGroupVM = value;
            }
        }

        public int Department
        {
            get
            {
                return _department;
            }
            set
            {
                _department = value;
            }
        }

        /// <summary>
        /// Never returns null: a null list, whether never set or assigned null, is replaced by a
        /// new empty one on the next read, so Enrolls.Add works on a fresh User.
        /// </summary>
        public List<Enroll> Enrolls
        {
            get
            {
                if (_enrolls == null)
                    _enrolls = new List<Enroll>();

                return _enrolls;
            }
            // Keeps the caller's list reference, so changes made through either reference affect
            // the same list.
            set
            {
                _enrolls = value;
            }
        }

        public int AccessTimeZone
        {
            get
            {
                return _accessTimeZone;
            }
            set
            {
                _accessTimeZone = value;
            }
        }

        public DateTime ValidDate
        {
            get
            {
                return _validDate;
            }
            set
            {
                _validDate = value;
            }
        }

        public DateTime InvalidDate
        {
            get
            {
                return _invalidDate;
            }
            set
            {
                _invalidDate = value;
            }
        }

        public int UserGroup
        {
            get
            {
                return _userGroup;
            }
            set
            {
                _userGroup = value;
            }
        }

        public int LockControl
        {
            get
            {
                return _lockControl;
            }
            set
            {
                _lockControl = value;
            }
        }

        public uint Res
        {
            get
            {
                return _res;
            }
            set
            {
                _res = value;
            }
        }
    }
}
