using System;
using System.Runtime.InteropServices;

namespace Velnoro.Devices
{
    /// <summary>
    /// Represents a class that sets and gets features of a device.
    /// </summary>
    [Guid("F282EC34-C902-43B0-9CC7-EB7FC9807779")]
    public interface IDevice
    {
        /// <summary>
        /// Gets or sets the device's identification number.
        /// </summary>
        [DispIdAttribute(1)]
        int DN { get; set; }

        /// <summary>
        /// Gets or sets the device's serial number.
        /// </summary>
        [DispIdAttribute(2)]
        string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the name of the device model, eg. "Zd2911","iClock260", "H-101"etc.
        /// </summary>
        /// <value>The name of the device model.</value>
        [DispIdAttribute(3)]
        string Model { get; set; }

        /// <summary>
        /// Gets or sets the type of the communication.
        /// </summary>
        /// <value>The type of the communication.</value>
        [DispIdAttribute(4)]
        CommunicationType CommunicationType { get; set; }

        /// <summary>
        /// Gets or sets the baudrate.
        /// </summary>
        /// <value>The baudrate.</value>
        [DispIdAttribute(5)]
        int Baudrate { get; set; }

        /// <summary>
        /// Gets or sets the serial port.
        /// </summary>
        /// <value>The serial port.</value>
        [DispIdAttribute(6)]
        int SerialPort { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>The password.</value>
        [DispIdAttribute(7)]
        string Password { get; set; }

        /// <summary>
        /// Gets or sets the IP port.
        /// </summary>
        /// <value>The IP port.</value>
        [DispIdAttribute(8)]
        int IpPort { get; set; }

        /// <summary>
        /// Gets or sets the IP address.
        /// </summary>
        /// <value>The IP address.</value>
        [DispIdAttribute(9)]
        string IpAddress { get; set; }

        /// <summary>
        /// Gets or sets the label.
        /// </summary>
        /// <value>The label.</value>
        [DispIdAttribute(10)]
        string Label { get; set; }

        /// <summary>
        /// Gets or sets the connection model.
        /// </summary>
        /// <value>The connection model.</value>
        [DispIdAttribute(11)]
        int ConnectionModel { get; set; }
    }


    /// <summary>
    /// Represents a class that sets and provides information about enrolls of a user.
    /// </summary>
    [Guid("1A8D64B8-5B67-4B26-92A7-E845A9F9D7D8")]
    public interface IEnrollExt
    {
        /// <summary>
        /// Gets or sets user id.
        /// </summary>
        [DispId(1)]
        string DIN { get; set; }

        /// <summary>
        /// Gets or sets user's enroll serial number.
        /// </summary>
        [DispId(2)]
        EnrollType EnrollType { get; set; }

        /// <summary>
        /// Gets or sets duress flag.
        /// </summary>
        [DispId(3)]
        bool IsDuress { get; set; }

        /// <summary>
        /// Gets or sets fingerprint data.
        /// </summary>
        [DispId(4)]
        byte[] Fingerprint { get; set; }

        /// <summary>
        /// Gets or sets password.
        /// </summary>
        [DispId(5)]
        string Password { get; set; }

        /// <summary>
        /// Gets or sets card number.
        /// </summary>
        [DispId(6)]
        string CardID { get; set; }

        /// <summary>
        /// Replaces the current fingerprint property with the given fingerprint data.
        /// </summary>
        /// <param name="fingerprint">New fingerprint data.</param>
        [DispId(7)]
        void SetFingerprint(ref byte[] fingerprint);
    }


    /// <summary>
    /// Represents a class that sets up network or serial communication between host and device(s) with monitor mode and parameter(s).
    /// </summary>
    /// <remarks>If there is one pin has already enrolled, you can not use, then enroll a new when you use monitor.</remarks>
    [Guid("C929500D-BD1A-478A-9038-76EEA452C792")]
    public interface IMonitor
    {
        /// <summary>
        /// Gets or sets the monitor mode. <c>0</c>,<c>1</c>,<c>2</c> or <c>3</c>
        /// </summary>
        /// <value>The monitor mode.</value>
        /// <remarks>
        /// <c>0</c>: idle<br/>
        /// <c>1</c>: UDP mode<br/>
        /// <c>2</c>: Serial mode<br/>
        /// <c>3</c>: hybrid mode(UDP & serial)
        /// </remarks>
        [DispId(1)]
        int Mode { get; set; }

        /// <summary>
        /// Gets or sets host IP address, For instance, 172.16.6.231 (string type).
        /// </summary>
        [DispId(2)]
        string UDPAddress { get; set; }

        /// <summary>
        /// Gets or sets host UDP port, '0--65535'.
        /// </summary>
        [DispId(3)]
        int UDPPort { get; set; }

        /// <summary>
        /// Gets or sets serial port number within host, '1--16'.
        /// </summary>
        [DispId(4)]
        int SerialPort { get; set; }

        /// <summary>
        /// Gets or sets serial baudrate.
        /// </summary>
        [DispId(5)]
        int SerialBaudRate { get; set; }
    }


    /// <summary>
    /// Represents a class that gains arguments (features) for the <see cref="ReceiveHandlerExt"/> event.
    /// </summary>
    [Guid("7A3D809B-8D97-4411-9A91-504B806AF6EC")]
    public interface IReceiveEventArgExt
    {
        /// <summary>
        /// Gets a receiving <see cref="RecordExt"/> instance.
        /// </summary>
        /// <value>The record.</value>
        /// <remarks>If you want to use this event properly, you'd better to set monitor mode to UDP mode/hybrid mode by property <see cref="IMonitor.Mode"/> of a <see cref="Monitor"/>().</remarks>
        [DispId(1)]
        RecordExt record { get; set; }

        /// <summary>
        /// Gets host IP address.
        /// </summary>
        /// <value>The end point.</value>
        /// <remarks>If you want to use this event properly, you'd better to set monitor mode to UDP mode/hybrid mode by property <see cref="IMonitor.Mode"/>() of a <see cref="Monitor"/>,
        /// and then use <see cref="Zd2911Listener.OpenListen(Monitor)"/> to open UDP monitor mode.</remarks>
        System.Net.IPEndPoint endPoint { get; set; }
    }


    /// <summary>
    /// Represents a class that sets information for transaction.
    /// </summary>
    [Guid("8D242E69-0A61-4C3B-9557-C8BEFEAC875A")]
    public interface IRecordExt
    {
        /// <summary>
        /// Gets or sets the device's identification number.
        /// </summary>
        [DispIdAttribute(1)]
        int DN { get; set; }

        /// <summary>
        /// Gets or sets the user's unique identification number.
        /// </summary>
        [DispIdAttribute(2)]
        string DIN { get; set; }

        /// <summary>
        /// Gets or sets the transaction occurred time.
        /// </summary>
        [DispIdAttribute(3)]
        DateTime Clock { get; set; }

        /// <summary>
        /// Gets or sets the verify type.
        /// </summary>
        /// <remarks>Clock uses '0--15', and TFT device' fingerprint, card & password value is '1', '4' & '5'.</remarks>
        [DispIdAttribute(4)]
        int Verify { get; set; }

        /// <summary>
        /// Gets or sets the attendance state.
        /// </summary>
        /// <remarks>Clock uses '0--5', and TFT device uses '0--4 & 255'.</remarks>
        [DispIdAttribute(5)]
        int Action { get; set; }

        /// <summary>
        /// Gets or sets the remark.
        /// </summary>
        [DispIdAttribute(6)]
        string Remark { get; set; }

        /// <summary>
        /// Gets or sets M-DIN(Monitor PIN).
        /// </summary>
        [DispIdAttribute(7)]
        string MDIN { get; set; }

        /// <summary>
        /// Gets or sets door status.
        /// </summary>
        [DispIdAttribute(8)]
        int DoorStatus { get; set; }

        /// <summary>
        /// Gets or sets the device's job code.
        /// </summary>
        [DispIdAttribute(9)]
        int JobCode { get; set; }

        /// <summary>
        /// Gets or sets the device's anti-passback mode.
        /// </summary>
        [DispIdAttribute(10)]
        int Antipassback { get; set; }
    }


    /// <summary>
    /// Represents a class that sets and gets various information of a user.
    /// </summary>
    /// <remarks>This class provides more properties than <see cref="User"/>, you can use this class operating GalvaDor UBridge, but you are unlikely to use this class operating a device.</remarks>
    [Guid("13E5AFC5-D6D7-452A-879B-06F134E07D82")]
    public interface IUserExt
    {
        /// <summary>
        /// Gets or sets a value that indicates the privilege settings of a user.
        /// </summary>
        /// <value>
        /// <c>0 (User)</c> : when <i>Admin_ID</i>≠1, all below;
        /// <c>1 (Enroller)</c> : one can only enroll user fingerprint;
        /// <c>2 (Manager)</c> : one has some management privileges;
        /// </value>
        [DispId(1)]
        int Privilege { get; set; }

        /// <summary>
        /// Gets or sets the user's PIN.
        /// </summary>
        /// <value>Must be an integer type, length less than 4 bits.</value>
        [DispId(2)]
        string DIN { get; set; }

        /// <summary>
        /// Gets or sets the user's name.
        /// </summary>
        /// <value>The maximum length allowed is 24 bits.</value>
        [DispId(3)]
        string UserName { get; set; }

        /// <summary>
        /// Gets or sets the identification number.
        /// </summary>
        /// <value>This represents the user computer ID code on ZDClock, but on TFT devices it is invaild.</value>
        [DispId(4)]
        string IDNumber { get; set; }

        /// <summary>
        /// Gets or sets the sex property.
        /// </summary>
        [DispId(5)]
        Sex Sex { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether enabled.
        /// </summary>
        /// <value><c>true</c> if enable; otherwise, <c>false</c>.</value>
        [DispId(6)]
        bool Enable { get; set; }

        /// <summary>
        /// Gets or sets the user's comment.
        /// </summary>
        [DispId(7)]
        string Comment { get; set; }

        /// <summary>
        /// Gets or sets the department's id.
        /// </summary>
        /// <value>Department's character type id, '1' and '100' can be read or written casually, but other departments' id protected by GalvaDor Uniform Clock Architecture. "0": No department"</value>
        [DispId(8)]
        string DeptId { get; set; }

        /// <summary>
        /// Gets or sets the attendance type, “1” or “2”.
        /// </summary>
        /// <value><c>1</c> means Timetable, while <c>2</c> means Flexible Hour.</value>
        [DispId(9)]
        int AttType { get; set; }

        /// <summary>
        /// Gets or sets the birthday.
        /// </summary>
        /// <value>The birthday.</value>
        [DispId(10)]
        DateTime Birthday { get; set; }

        /// <summary>
        /// Gets or sets the access control flag.
        /// </summary>
        /// <value>0=>default. 255=>not using access control.; 0~254=> access control group.;</value>
        [DispId(11)]
        int AccessControl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the validity enabled.
        /// </summary>
        /// <value><c>true</c> if validity enabled; otherwise, <c>false</c>.</value>
        [DispId(12)]
        bool ValidityPeriod { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the user's access time zone using user group access time zone.
        /// </summary>
        /// <value><c>true</c> if the user's access time zone using user group access time zone; otherwise, <c>false</c>.</value>
        [DispId(13)]
        bool UseUserGroupACTZ { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether use user group verify mode or not.
        /// </summary>
        /// <value><c>true</c> if using user group vm; otherwise, <c>false</c>.</value>
        [DispId(14)]
        bool UseUserGroupVM { get; set; }

        /// <summary>
        /// Gets or sets the department.
        /// </summary>
        /// <value>Integer type, 0~64.</value>
        [DispId(15)]
        int Department { get; set; }

        /// <summary>
        /// Gets or sets the enroll.
        /// </summary>
        /// <value>The enroll.</value>
        [DispId(16)]
        EnrollExt[] Enrolls { get; set; }

        /// <summary>
        /// Gets or sets the access zone value.
        /// </summary>
        /// <value>0=>default, 1=>only fixed access (No.50) time zone, 2~50=> user defined.</value>
        [DispId(17)]
        int AccessTimeZone { get; set; }

        /// <summary>
        /// Gets or sets the valid date.
        /// </summary>
        /// <value>The valid date.</value>
        [DispId(18)]
        DateTime ValidDate { get; set; }

        /// <summary>
        /// Gets or sets the invalid date.
        /// </summary>
        /// <value>The invalid date.</value>
        [DispId(19)]
        DateTime InvalidDate { get; set; }

        /// <summary>
        /// Gets or sets the user group.
        /// </summary>
        /// <value>The user group.</value>
        [DispId(20)]
        int UserGroup { get; set; }

        /// <summary>
        /// Gets or sets the lock control.
        /// </summary>
        /// <value>The lock control.</value>
        [DispId(21)]
        int LockControl { get; set; }

        /// <summary>
        /// Replaces the enroll array by a new one.
        /// </summary>
        /// <param name="enrolls">A new enroll array <remarks>the ref parameter is for inputting</remarks>.</param>
        [DispId(22)]
        void SetEnrolls(ref EnrollExt[] enrolls);
    }


    /// <summary>
    /// Represents a class that controls the connection between host computer and devices, and supplies all features.
    /// </summary>
    [Guid("AA9A9F67-97BB-49FD-A3BE-59D3635BDD10")]
    public interface IZd2911DeviceConnection
    {
        /// <summary>
        /// Creates a available connection instance, and opens the connection with a existing device.
        /// </summary>
        /// <param name="device">A <see cref="Device"/> instance.</param>
        /// <returns>This method returns 0 if the parameters are as the same as the device's, otherwise a Windows Error-Code would returned.</returns>
        /// <remarks>The ref parameter 'device' is for inputting the communication settings.</remarks>
        [DispId(1)]
        int Open(Device device);

        /// <summary>
        /// Closes the connection after all the operations have completed.
        /// </summary>
        [DispId(2)]
        void Close();

        /// <summary>
        /// Sets some property values of a user.
        /// </summary>
        /// <param name="property">A user's property type flag which imports to the <see cref="UserProperty"/> class, used to indicate the target property of the user.</param>
        /// <param name="extraProperty">Several byte[] type arrays, extra device setting values, which are relative to the device's model.</param>
        /// <param name="user">A <see cref="UserExt"/> instance, used to define the target user and includes the setting value and user and fingerprint information.</param>
        /// <param name="extraData">Extra data array of finger.</param>
        /// <returns>This method returns <c>true</c> if succeed, or <c>false</c> if failed.</returns>
        /// <remarks>The ref parameter 'extraProperty' & 'extraData' are for inputting the extra & fingerprint data.</remarks>
        [DispId(3)]
        bool SetPropertyExt(UserProperty property, ref byte[] extraProperty, UserExt user, ref byte[] extraData);

        /// <summary>
        /// Gets some property values of a user.
        /// </summary>
        /// <param name="property">A user's property type flag which imports to the <see cref="UserProperty"/> class, used to indicate the target property of the user.</param>
        /// <param name="extraProperty">Several byte[] type array, used to output extra device setting values, which are relative to the device's model.</param>
        /// <param name="user">A <see cref="UserExt"/> instance, required for inputting the special user instance,
        /// in this method it is used for outputting the target user instance.</param>
        /// <param name="extraData">Extra data array of finger.</param>
        /// <returns>This method returns <c>true</c> if succeed, or <c>false</c> if failed.</returns>
        /// <remarks>The ref parameter 'user', 'extraProperty' & 'extraData' are for inputting and outputting.</remarks>
        [DispId(4)]
        bool GetPropertyExt(UserProperty property, ref byte[] extraProperty, ref UserExt user, ref byte[] extraData);

        /// <summary>
        /// Sets some property values of a device.
        /// </summary>
        /// <param name="property">A device’s property type flag which imports the <see cref="DeviceProperty"/> class, used to indicate the target property of the device.</param>
        /// <param name="extraProperty">Several byte[] type arrays, extra device setting values, which are relative to the device's model.</param>
        /// <param name="device">A <see cref="Device"/> instance, required for inputting the special device instance.</param>
        /// <param name="extraData">Extra device setting values.</param>
        /// <returns>This method returns <c>true</c> if succeed, or <c>false</c> if failed.</returns>
        /// <remarks>The ref parameter 'device', 'extraProperty' & 'extraData' are for inputting.</remarks>
        [DispId(5)]
        bool SetPropertyExt(DeviceProperty property, ref byte[] extraProperty, Device device, ref byte[] extraData);

        /// <summary>
        /// Gets some property values of a device.
        /// </summary>
        /// <param name="property">A device’s property type flag which imports to the <see cref="DeviceProperty"/> class, used to indicate the target property of the device.</param>
        /// <param name="extraProperty">Several byte[] type array, used to output extra device setting values, which are relative to the device's model.</param>
        /// <param name="device">A <see cref="Device"/> instance, required for inputting the special device instance, finally, it was used for outputting the target device instance.</param>
        /// <param name="extraData">Extra device setting values.</param>
        /// <returns>This method returns <c>true</c> if succeed, or <c>false</c> if failed.</returns>
        /// <remarks>The ref parameter 'device', 'extraProperty' & 'extraData' are for inputting and outputting.</remarks>
        [DispId(6)]
        bool GetPropertyExt(DeviceProperty property, ref byte[] extraProperty, ref Device device, ref byte[] extraData);
    }


    /// <summary>
    /// COM contract for the enroll file tool. COM clients bind to the Guid and to each DispId, so
    /// renumbering or reusing an id changes which method a script actually calls. New members
    /// should take new ids. The save methods take their arrays and objects by ref only for COM
    /// marshalling; the implementation only reads them and never reassigns them. The load methods
    /// report the outcome as a bool and fill the ref argument only when it is true.
    /// </summary>
    [Guid("E21860DC-55D6-42DF-A999-DC4FB3EE959D")]
    public interface IZd2911EnrollFile
    {
        /// <summary>
        /// Saves all user ext enroll data as database.
        /// </summary>
        /// <param name="fileName">Target file name.</param>
        /// <param name="userExts">A <see cref="UserExt"/> array which includes user enroll data.</param>
        /// <returns>This method returns <c>true</c> , or <c>false</c> with the saving quality result.</returns>
        /// <remarks>The ref parameter 'userExts' has no meaning because this class has no access of any device.</remarks>
        [DispIdAttribute(1)]
        bool SaveAllUserExtEnrollDataAsDB(string fileName, ref UserExt[] userExts);

        /// <summary>
        /// Saves a <see cref="UserExt"/>'s enroll data as database.
        /// </summary>
        /// <param name="fileName">Target file name .</param>
        /// <param name="userExt">A <see cref="UserExt"/> instance which includes user enroll data.</param>
        /// <returns>This method returns <c>true</c> , or <c>false</c> with the saving quality result.</returns>
        /// <remarks>The ref parameter 'userExt' has no meaning because this class has no access to any device.</remarks>
        [DispIdAttribute(2)]
        bool SaveUserExtEnrollDataAsDB(string fileName, ref UserExt userExt);

        /// <summary>
        /// Loads all user ext enroll data from a database.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="userExts">Target <see cref="UserExt"/> array which used to access user enroll data.</param>
        /// <returns>This method returns <c>true</c> , or <c>false</c> with the loading quality result.</returns>
        /// <remarks>The ref parameter 'userExts' used for outputting user enroll data.</remarks>
        [DispIdAttribute(3)]
        bool LoadAllUserExtEnrollDataFromDB(string fileName, ref UserExt[] userExts);

        /// <summary>
        /// Loads a user instance enroll data from a database.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="userExt">A <see cref="UserExt"/> instance which stands for the user id and enoll count to define the target user.</param>
        /// <returns>This method returns <c>true</c> , or <c>false</c> with the loading quality result.</returns>
        /// <remarks>The ref parameter 'userExt' used for outputting user enroll data.</remarks>
        [DispIdAttribute(4)]
        bool LoadUserExtEnrollDataFromDB(string fileName, ref UserExt userExt);

        /// <summary>
        /// Saves user name as xml.
        /// </summary>
        /// <param name="fileName">Target file name.</param>
        /// <param name="userExts">A <see cref="UserExt"/> array which includes target user name data.</param>
        /// <returns>This method returns <c>true</c> , or <c>false</c> with the saving quality result.</returns>
        /// <remarks>The ref parameter 'userExts' has no meaning because this class has no access of any device.</remarks>
        [DispIdAttribute(5)]
        bool SaveUserExtNameData(string fileName, ref UserExt[] userExts);

        /// <summary>
        /// Loads user name as xml.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="userExts">A <see cref="UserExt"/> array which used to access user name data.</param>
        /// <returns>This method returns <c>true</c> , or <c>false</c> with the loading quality result.</returns>
        /// <remarks>The ref parameter 'userExts' used for outputting user name data.</remarks>
        [DispIdAttribute(6)]
        bool LoadUserExtNameData(string fileName, ref UserExt[] userExts);
    }


    /// <summary>
    /// Represents a class that controls the monitor to listen for slog records.
    /// </summary>
    [Guid("433ABD46-80F4-4ABC-A80D-C365F93F1297")]
    public interface IZd2911Listener
    {
        /// <summary>
        /// Gets a value that indicates whether this instance is busy by listening to slog records.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is busy; otherwise, <c>false</c>.
        /// </value>
        [DispIdAttribute(1)]
        bool IsBusy { get; }

        /// <summary>
        /// Occurs when slog record has been received.
        /// </summary>
        [DispIdAttribute(2)]
        event ReceiveHandlerExt ReceiveHandlerExt;

        /// <summary>
        /// Opens listen activity.
        /// </summary>
        /// <param name="m">A Monitor instance supplies UDP & serial port communication information between host and device(s).</param>
        /// <returns>This method returns <c>true</c> , or <c>false</c> with the operation result.</returns>
        [DispIdAttribute(3)]
        bool OpenListen(Monitor m);

        /// <summary>
        /// Closes listen activity.
        /// </summary>
        [DispIdAttribute(4)]
        void CloseListen();
    }


    /// <summary>
    /// Represents a class that provides tools for operating on devices.
    /// </summary>
    [Guid("9CD049BD-DE2D-49DD-A1BD-F2BCFB4E4C3E")]
    public interface IZd2911Tools
    {
        /// <summary>
        /// Compares a byte type number (bit index) with a bit position (number).
        /// </summary>
        /// <param name="num">Byte type number.</param>
        /// <param name="index">Bit position, it should be 0~7.</param>
        /// <returns>This method returns <c>1</c> if the bit position (1) and the byte type number’s value (num) are equal, or <c>0</c> if not.</returns>
        /// <remarks>Bit position (1) from right to left, its value should be 0~7.</remarks>
        [DispIdAttribute(1)]
        int BitCheck(int num, int index);

        /// <summary>
        /// This method is useful when comparing one byte type number with a bit position, it can make the verification result ‘<c>true</c> ’.
        /// </summary>
        /// <param name="num">Byte type number.</param>
        /// <param name="index">Target bit position.</param>
        /// <returns>This method returns 1 if the bit position (1) and the byte type number’s value (num) are equal, or 0 if not.</returns>
        /// <remarks>Bit position (1) from right to left, its value should be 0~7.</remarks>
        [DispIdAttribute(2)]
        int SetBit(int num, int index);

        /// <summary>
        /// Assembles the data-chunk header and data command packet.
        /// </summary>
        /// <param name="buffer">A byte format command, which is gained from the <c>GetGLogList(ref byte[])</c>
        /// or <c>GetSLogList(ref byte[])</c> method exported by the objects of <c>Zd2911Tools</c> class.</param>
        /// <param name="dataChunk">The number of chunks.</param>
        /// <returns>The new command, whose first four bytes are the number represented by the data-chunk, and last '<c>command.Length-4</c>' bytes comes from the original command.</returns>
        /// <remarks>
        /// If the command data is composed by two or more bytes (example: like time), it's very necessary to convert them to the byte type number by using the method called <c>CreateChunkHeader(ref byte[],int)</c>.
        /// After this converting work you can execute the GetRecordList method again and get the correct result.
        /// The ref parameter 'buffer' is for inputting command bytes.
        /// </remarks>
        [DispIdAttribute(3)]
        byte[] CreateChunkHeader(ref byte[] buffer, int dataChunk);

        /// <summary>
        /// Gets the sLog list from a byte type command packet.
        /// </summary>
        /// <param name="buffer">A byte format command, which is gained from the <c>GetGLogList(int,int)</c> or <c>GetSLogList(int,int)</c> method
        /// exported by the objects of <c>ZD2911DevcieConnection</c> class.</param>
        /// <returns>This method return all <see cref="RecordExt"/> instances by resolving input command <i>buffer</i>, and it would return <c>null | empty</c> if not slog command found.</returns>
        /// <remarks>If the command data is composed by two or more bytes (example: like time), it's very necessary to convert them to the byte type number by using the method called <c>CreateChunkHeader(ref byte[],int)</c>.
        /// After this converting work you can execute the GetRecordList method again and get the correct result.
        /// The ref parameter 'buffer' is for inputting command bytes.</remarks>
        [DispIdAttribute(4)]
        RecordExt[] GetSLogList(ref byte[] buffer);

        /// <summary>
        /// Gets the <see cref="UserExt"/> instance from the input command.
        /// </summary>
        /// <param name="buffer">A byte format user command, if it returns <c> null</c>, it means there is no user information found here.</param>
        /// <returns>This method returns a <see cref="UserExt"/> instance by resolving input command if user information found or <c>null</c> if not.</returns>
        /// <remarks>The user information gained from this method has no finger data and just one Enroll instance contained by <see cref="UserExt"/>'s Enrolls property.
        /// The ref parameter 'buffer' is for inputting command bytes.</remarks>
        [DispIdAttribute(5)]
        UserExt GetUserExtWithoutEnroll(ref byte[] buffer);

        /// <summary>
        /// Gets the <see cref="UserExt"/> instance list from a byte type command packet.
        /// </summary>
        /// <param name="buffer">A byte format command contains a list of user information.</param>
        /// <returns>This method returns an user instance list by resolving input command.</returns>
        /// <remarks>
        /// The user information gained from this method has no finger data and just one Enroll instance contained by UserExt's Enrolls property.
        /// The ref parameter 'buffer' is for inputting command bytes.
        /// </remarks>
        [DispIdAttribute(6)]
        UserExt[] GetAllUserExtWithoutEnroll(ref byte[] buffer);

        /// <summary>
        /// Gets the glog list from a byte type command packet.
        /// </summary>
        /// <param name="buffer">A byte format command, which is gained from the <c>GetGLogList(int,int)</c> or <c>GetSLogList(int,int)</c> method
        /// exported by the objects of <c>ZD2911DevcieConnection</c> class.</param>
        /// <returns>This method returns all <see cref="RecordExt"/> instances by resolving input command <i>buffer</i>, and it would return <c>null | empty</c> if not glog command found.</returns>
        /// <remarks>If the command data is composed by two or more bytes (example: like time), it's very necessary to convert them to the byte type number by using the method called <c>CreateChunkHeader(ref byte[],int)</c>.
        /// After this converting work you can execute the <c>GetRecordList</c> method again and get the correct result.
        /// The ref parameter 'buffer' is for inputting command bytes.</remarks>
        [DispIdAttribute(7)]
        RecordExt[] GetGLogList(ref byte[] buffer);

        /// <summary>
        /// This method provides the automatic converting between string[] type and byte type.
        /// </summary>
        /// <param name="input">String type characters.</param>
        /// <returns>This method returns byte type array.</returns>
        /// <remarks>This method uses the Unicode encoding standard to convert the string type array to Unicode code point array, they are one-to-one correspondence.</remarks>
        [DispIdAttribute(8)]
        byte[] GetBytes(string input);

        /// <summary>
        /// This method provides the automatic converting between byte[] type and string type.
        /// </summary>
        /// <param name="bs">Byte type array.</param>
        /// <returns>This method returns string type characters.</returns>
        /// <remarks>This method uses the Unicode encoding standard to convert the byte type array to string type array, they are one-to-one correspondence.</remarks>
        [DispIdAttribute(9)]
        string GetString(ref byte[] bs);

        /// <summary>
        /// Converts from byte type data to ASCII encoding characters.
        /// </summary>
        /// <param name="bs">Source byte type array.</param>
        /// <param name="index">Start position.</param>
        /// <param name="length">Converted length.</param>
        /// <returns>This method returns ASCII encoding characters.</returns>
        [DispIdAttribute(10)]
        string GetASCII(ref byte[] bs, int index, int length);

        /// <summary>
        /// Converts from byte type data (length=1~8) to string type characters(string.Format("{0}",number)), Note: the length must be the same with the type of the converted data (like: UInt16, Int16,...).
        /// </summary>
        /// <param name="bs">Source byte type array.</param>
        /// <param name="index">Start position.</param>
        /// <param name="type">The type of converted data.</param>
        /// <returns>This method returns string type characters.</returns>
        /// <remarks>Only support several types: UInt16/Int16/UInt32/Int32/UInt64/Int64.</remarks>
        [DispIdAttribute(11)]
        string GetStringByNum(ref byte[] bs, int index, NumberType type);

        /// <summary>
        /// Converts from string type characters to byte type data.
        /// </summary>
        /// <param name="input">String type characters.</param>
        /// <param name="type">Target byte type data.</param>
        /// <returns>This method returns byte type array.</returns>
        /// <remarks>Only supports several types:UInt16/Int16/UInt32/Int32/UInt64/Int64.</remarks>
        [DispIdAttribute(12)]
        byte[] GetBytesByNum(string input, NumberType type);

        /// <summary>
        /// Converts string type IP address to string type 32 bit number.
        /// </summary>
        /// <param name="strIPAddress">String type IP address.</param>
        /// <returns>This method returns string type 32 bit number.</returns>
        [DispIdAttribute(13)]
        int ConvertIPAddressToNumber(string strIPAddress);

        /// <summary>
        /// Converts string type 32 bit number to IP address.
        /// </summary>
        /// <param name="intIPAddress">32 bit number.</param>
        /// <returns>This method returns a string type IP address.</returns>
        [DispIdAttribute(14)]
        string ConvertNumberToIPAddress(int intIPAddress);

        /// <summary>
        /// Converts byte type finger data to string type characters.
        /// </summary>
        /// <param name="fingerprint">Byte type finger data.</param>
        /// <returns>This method returns string type characters</returns>
        /// <remarks>It returns zero length string if input byte type finger data.</remarks>
        [DispIdAttribute(15)]
        string ConvertFingerprintToString(ref byte[] fingerprint);

        /// <summary>
        /// Converts string type characters to byte type finger data.
        /// </summary>
        /// <param name="fingerprint">String type characters.</param>
        /// <returns>This method returns byte type finger data.</returns>
        [DispIdAttribute(16)]
        byte[] ConvertStringFingerprintToBytes(string fingerprint);

        /// <summary>
        /// Sets P2P server IP address.
        /// </summary>
        /// <param name="ip">String IP address or host name of the P2P server.</param>
        /// <returns>This method always returns 0.</returns>
        [DispIdAttribute(17)]
        int SetP2pServerIpAddress(string ip);
    }
}
