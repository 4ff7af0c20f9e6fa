/*
 * Plain mutable holder for one record: a DN and DIN, a Clock timestamp, Verify and Action codes, a
 * Remark, and the MDIN, DoorStatus, JobCode and Antipassback fields grouped under V2000EX. Every
 * property is a direct get/set over its backing field with no validation or conversion.
 */
using System;

namespace Velnoro.Devices
{
    public class Record
    {
        private int _dn;
        private ulong _din;
        private DateTime _clock;
        private int _verify;
        private int _action;
        private string _remark;

        //v2000ex
        private ulong _mdin;
        private int _doorStatus;
        private int _jobCode;
        private int _antipassback;

        /// <summary>
        /// Remark starts as String.Empty, so it reads as empty text rather than null until
        /// assigned; every other field keeps its default, which is 0 for numbers and
        /// DateTime.MinValue for Clock.
        /// </summary>
        public Record()
        {
            _remark = String.Empty;
        }

        public int DN
        {
            get
            {
                return _dn;
            }
            set
            {
                _dn = value;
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

        public DateTime Clock
        {
            get
            {
                return _clock;
            }
            set
            {
                _clock = value;
            }
        }

        public int Verify
        {
            get
            {
                return _verify;
            }
            set
            {
                _verify = value;
            }
        }

        public int Action
        {
            get
            {
                return _action;
            }
            set
            {
                _action = value;
            }
        }

        /// <summary>
        /// The setter accepts null, so the empty-string start is lost once a caller assigns null.
        /// </summary>
        public string Remark
        {
            get
            {
                return _remark;
            }
            set
            {
                _remark = value;
            }
        }

        #region V2000EX
        /// <summary>
        /// These V2000EX values stay 0 when a record is filled without them, so 0 here cannot be
        /// told apart from an unset value.
        /// </summary>
        public ulong MDIN
        {
            get
            {
                return _mdin;
            }
            set
            {
                _mdin = value;
            }
        }

        public int DoorStatus
        {
            get
            {
                return _doorStatus;
            }
            set
            {
                _doorStatus = value;
            }
        }

        public int JobCode
        {
            get
            {
                return _jobCode;
            }
            set
            {
                _jobCode = value;
            }
        }

        public int Antipassback
        {
            get
            {
                return _antipassback;
            }
            set
            {
                _antipassback = value;
            }
        } 
        #endregion
    }
}
