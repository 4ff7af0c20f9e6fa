using System;
using System.Runtime.InteropServices;

namespace Velnoro.Devices
{
    /// <summary>
    /// Represents a class that sets information for transaction.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("4425D88F-D4DE-4B4A-906E-5B6588615AED")]
    public class RecordExt : System.EnterpriseServices.ServicedComponent, IRecordExt
    {
        /// <summary>
        /// No field is checked. Every setter stores what it is given, so callers must keep the
        /// ranges noted on Verify and Action. A record that is never filled has null strings, zero
        /// numbers and a Clock of DateTime.MinValue.
        /// </summary>
        private int _dn;
        private string _din;
        private DateTime _clock;
        private int _verify;
        private int _action;
        private string _remark;
        private string _mdin;
        private int _doorStatus;
        private int _jobCode;
        private int _antipassback;



        /// <summary>
        /// Gets or sets the device's identification number.
        /// </summary>
        public int DN
        {
            get { return _dn; }
            set { _dn = value; }
        }

        /// <summary>
        /// Gets or sets the user's unique identification number.
        /// </summary>
        public string DIN
        {
            get { return _din; }
            set { _din = value; }
        }

        /// <summary>
        /// Gets or sets the transaction occurred time.
        /// </summary>
        public DateTime Clock
        {
            get { return _clock; }
            set { _clock = value; }
        }

        /// <summary>
        /// Gets or sets the verify type.
        /// </summary>
        /// <remarks>Clock uses <c>0--15</c>, and TFT device' fingerprint, card & password value is 1, 4 & 5.</remarks>
        public int Verify
        {
            get { return _verify; }
            set { _verify = value; }
        }

        /// <summary>
        /// Gets or sets the attendance state.
        /// </summary>
        /// <remarks>Clock uses <c>0--5</c>, and TFT device uses <c>0--4 & 255</c>.</remarks>
        public int Action
        {
            get { return _action; }
            set { _action = value; }
        }

        /// <summary>
        /// Gets or sets the remark.
        /// </summary>
        public string Remark
        {
            get { return _remark; }
            set { _remark = value; }
        }

        /// <summary>
        /// Gets or sets M-DIN(Monitor PIN).
        /// </summary>
        public string MDIN
        {
            get { return _mdin; }
            set { _mdin = value; }
        }

        /// <summary>
        /// Gets or sets door status.
        /// </summary>
        public int DoorStatus
        {
            get { return _doorStatus; }
            set { _doorStatus = value; }
        }

        /// <summary>
        /// Gets or sets the device's job code.
        /// </summary>
        public int JobCode
        {
            get { return _jobCode; }
            set { _jobCode = value; }
        }

        /// <summary>
        /// Gets or sets the device's anti-passback mode.
        /// </summary>
        public int Antipassback
        {
            get { return _antipassback; }
            set { _antipassback = value; }
        }
    }
}
