using System;
using System.Runtime.InteropServices;

namespace Velnoro.Devices
{
    /// <summary>
    /// Plain data holder for one enrollment of a user. Because of ClassInterfaceType.None, COM
    /// clients reach members only through IEnrollExt. A public member added here without a matching
    /// interface entry is invisible to them.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("FA689B01-3CD8-43D1-B005-98E0AC2E30BA")]
    public class EnrollExt : System.EnterpriseServices.ServicedComponent, IEnrollExt
    {
        /// <summary>
        /// All fields start at their defaults: null strings, a null fingerprint, no duress and the
        /// zero value of EnrollType.
        /// </summary>
        private string _din;
        private EnrollType _type;
        private bool _isDuress;
        private byte[] _fingerprint;
        private string _password;
        private string _card;



        /// <summary>
        /// Set or get user id.
        /// </summary>
        public string DIN
        {
            get { return _din; }
            set { _din = value; }
        }

        /// <summary>
        /// Set or get enroll type.
        /// </summary>
        /// <remarks>See <see cref="EnrollType"/> for details.</remarks>
        public EnrollType EnrollType
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// Set or get duress flag.
        /// </summary>
        public bool IsDuress
        {
            get { return _isDuress; }
            set { _isDuress = value; }
        }

        /// <summary>
        /// Set or get fingerprint data.
        /// </summary>
        public byte[] Fingerprint
        {
            get { return _fingerprint; }
            set { _fingerprint = value; }
        }

        /// <summary>
        /// Set or get password.
        /// </summary>
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Set or get card number.
        /// </summary>
        public string CardID
        {
            get { return _card; }
            set { _card = value; }
        }

        /// <summary>
        /// Replaces the fingerprint data with the given array.
        /// </summary>
        /// <param name="fingerprint">New fingerprint data.</param>
        public void SetFingerprint(ref byte[] fingerprint)
        {
            // Keeps the caller's array itself, not a copy. Later changes the caller makes to its
            // elements show up here, exactly as with the Fingerprint setter.
            _fingerprint = fingerprint;
        }
    }
}
