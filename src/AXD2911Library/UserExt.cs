using System;
using System.Runtime.InteropServices;

namespace Velnoro.Devices
{
    /// <summary>
    /// Represents a class for user's basic information supplying numerous properties.
    /// </summary>
    /// <remarks>This class provides more properties than <see cref="User"/>, you can use this class operating GalvaDor UBridge, but you are unlikely to use this class operating a device.</remarks>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("E28341BA-51C2-4C2B-8D27-9C63B1B70790")]
    public class UserExt : System.EnterpriseServices.ServicedComponent, IUserExt
    {
        /// <summary>
        /// Fields the constructor leaves alone keep their language defaults. IDNumber is null,
        /// Birthday is DateTime.MinValue, and privilege, department, access control and the flags
        /// are zero or false.
        /// </summary>
        private int _privilege;
        private string _din;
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
        private EnrollExt[] _enrolls;
        private int _accessTimeZone;
        private DateTime _validDate;
        private DateTime _invalidDate;
        private int _userGroup;
        private int _lockControl;

        /// <summary>
        /// The UserExt's constructor.
        /// </summary>
        public UserExt()
        {
            // These strings start empty rather than null; IDNumber is not among them and stays
            // null.
            _comment = string.Empty;
            _din = string.Empty;
            _username = string.Empty;
            _deptId = string.Empty;
            _userGroup = 0;
            _accessTimeZone = 0;
            // The default validity window runs from 2000-01-01 through 2099-12-31. A new user
            // therefore falls inside it for any current date until ValidDate or InvalidDate is
            // changed.
            _validDate = new DateTime(2000, 1, 1);
            _invalidDate = new DateTime(2099, 12, 31);
            _lockControl = 3;
        }

        /// <summary>
        /// Gets or sets a value that indicates the privilege settings of a user.
        /// </summary>
        /// <value>
        /// <c>0 (User)</c> : when <i>Admin_ID</i>≠1, all below;
        /// <c>1 (Enroller)</c> : one can only enroll user fingerprint;
        /// <c>2 (Manager)</c> : one has some management privileges;
        /// </value>
        public int Privilege
        {
            get { return _privilege; }
            set { _privilege = value; }
        }

        /// <summary>
        /// Gets or sets the user's PIN.
        /// </summary>
        /// <value>Must be an integer type, length less than 4 bits.</value>
        public string DIN
        {
            get { return _din; }
            set { _din = value; }
        }

        /// <summary>
        /// Gets or sets the user's name.
        /// </summary>
        /// <value>The maximum length allowed is 24 bits.</value>
        public string UserName
        {
            get { return _username; }
            // Null or empty values are ignored rather than stored. A name, once set, cannot be
            // cleared through this setter, and a new user keeps the empty starting value.
            set { if (string.IsNullOrEmpty(value)) return; _username = value; }
        }

        /// <summary>
        /// Gets or sets the identification number.
        /// </summary>
        /// <value>This represents the user computer ID code on ZDClock, but on TFT devices it is invaild.</value>
        public string IDNumber
        {
            get { return _IDNumber; }
            set { _IDNumber = value; }
        }

        /// <summary>
        /// Gets or sets the sex property.
        /// </summary>
        public Sex Sex
        {
            get { return _sex; }
            set { _sex = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether enabled.
        /// </summary>
        /// <value><c>true</c> if enable; otherwise, <c>false</c>.</value>
        public bool Enable
        {
            get { return _enable; }
            set { _enable = value; }
        }

        /// <summary>
        /// Gets or sets the user's comment.
        /// </summary>
        public string Comment
        {
            get { return _comment; }
            set { _comment = value; }
        }

        /// <summary>
        /// Gets or sets the department's id.
        /// </summary>
        /// <value>Department's character type id, '1' and '100' can be read or written casually, but other departments' id protected by GalvaDor Uniform Clock Architecture. "0": No department"</value>
        public string DeptId
        {
            get { return _deptId; }
            set { _deptId = value; }
        }

        /// <summary>
        /// Gets or sets the attendance type, “1” or “2”.
        /// </summary>
        /// <value><c>1</c> means Timetable, while <c>2</c> means Flexible Hour.</value>
        public int AttType
        {
            get { return _attId; }
            set { _attId = value; }
        }

        /// <summary>
        /// Gets or sets the birthday.
        /// </summary>
        /// <value>The birthday.</value>
        public DateTime Birthday
        {
            get { return _birthday; }
            set { _birthday = value; }
        }

        /// <summary>
        /// Gets or sets the access control flag.
        /// </summary>
        /// <value>0=>default. 255=>not using access control.; 0~254=> access control group.;</value>
        public int AccessControl
        {
            get { return _accessControl; }
            set { _accessControl = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the validity enabled.
        /// </summary>
        /// <value><c>true</c> if validity enabled; otherwise, <c>false</c>.</value>
        public bool ValidityPeriod
        {
            get { return _validityPeriod; }
            set { _validityPeriod = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the user's access time zone using user group access time zone.
        /// </summary>
        /// <value><c>true</c> if the user's access time zone using user group access time zone; otherwise, <c>false</c>.</value>
        public bool UseUserGroupACTZ
        {
            get { return _useUserGroupACTZ; }
            set { _useUserGroupACTZ = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether use user group verify mode or not.
        /// </summary>
        /// <value><c>true</c> if using user group vm; otherwise, <c>false</c>.</value>
        public bool UseUserGroupVM
        {
            get { return _useUserGroupVM; }
            set { _useUserGroupVM = value; }
        }


        /// <summary>
        /// Gets or sets the department.
        /// </summary>
        /// <value>Integer type, 0~64.</value>
        public int Department
        {
            get { return _department; }
            set { _department = value; }
        }

        /// <summary>
        /// Gets or sets the enroll.
        /// </summary>
        /// <value>The enroll.</value>
        public EnrollExt[] Enrolls
        {
            get
            {
                // Builds a one-element array holding a blank EnrollExt on first read, so readers
                // always get at least one entry. Setting Enrolls or calling SetEnrolls with null
                // only brings this default back on the next read.
                if (_enrolls == null)
                {
                    _enrolls = new EnrollExt[1];
                    _enrolls[0] = new EnrollExt();
                }
                return _enrolls;
            }
            // Stores the caller's array by reference; nothing is copied.
            set { _enrolls = value; }
        }

        /// <summary>
        /// Gets or sets the access zone value.
        /// </summary>
        /// <value>0=>default, 1=>only fixed access (No.50) time zone, 2~50=> user defined.</value>
        public int AccessTimeZone
        {
            get { return _accessTimeZone; }
            set { _accessTimeZone = value; }
        }

        /// <summary>
        /// Gets or sets the valid date.
        /// </summary>
        /// <value>The valid date.</value>
        public DateTime ValidDate
        {
            get { return _validDate; }
            set { _validDate = value; }
        }

        /// <summary>
        /// Gets or sets the invalid date.
        /// </summary>
        /// <value>The invalid date.</value>
        public DateTime InvalidDate
        {
            get { return _invalidDate; }
            set { _invalidDate = value; }
        }

        /// <summary>
        /// Gets or sets the user group.
        /// </summary>
        /// <value>The user group.</value>
        public int UserGroup
        {
            get { return _userGroup; }
            set { _userGroup = value; }
        }

        /// <summary>
        /// Gets or sets the lock control.
        /// </summary>
        /// <value>The lock control.</value>
        public int LockControl
        {
            get { return _lockControl; }
            set { _lockControl = value; }
        }


        /// <summary>
        /// Replaces the enroll array to new.
        /// </summary>
        /// <param name="enrolls">Enroll array array <remarks>the ref parameter is for inputting</remarks>.</param>
        /// <returns>This method returns no values.</returns>
        public void SetEnrolls(ref EnrollExt[] enrolls)
        {
            // Behaves like the setter: keeps the caller's array by reference. Null is accepted and
            // becomes the single default entry on the next read of Enrolls.
            _enrolls = enrolls;
        }
    }
}
