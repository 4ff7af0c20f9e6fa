// Device stand-in: the ZD3000 / ZD2910 ("Staff") protocol over TCP on 127.0.0.1, as Zd3000DeviceComm speaks it.
// A simulator for the tests and the example, not the device: it answers every command from DeviceMemory.
//
// A Staff is 12 bytes LE {head1, head2, u16 dn, u32 data, u16 0, u16 byte sum of bytes 0..9}; heads 55 AA command,
// AA 55 ack, A5 5A nack, 5A A5 sum. A data block is its bytes then a Sum staff whose data is the u16 byte sum of the
// block. Every staff and every block is XORed on its own with the 4 low bytes of (password + 0x4F03).
// A connection begins with command 0x52: ack, the host sends the password (4 bytes), ack whose data is the model
// (--model: 0x2910 or 0x2912 makes the host a ZD2910, another value a ZD3000). Then commands; the host opens a new
// connection for each one, and may close it anywhere.
// Input commands: "zd3000-log A|M DIN verify action [managerDIN]" adds a record made now;
// "zd3000-photo NAME TEXT" keeps an attendance photo (a LogPhoto data file) named NAME holding TEXT;
// "zd3000-clock yyyy-MM-ddTHH:mm:ss" sets the clock, as at the terminal's menu.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    static class Zd3000Device
    {
        static readonly DateTime Epoch = new DateTime(2000, 1, 1);
        // Blocks that GetDeviceInfo answers with data, by info type, and their size.
        static readonly Dictionary<int, int> InfoBlocks = new Dictionary<int, int>
        {
            { 55, 20 }, { 56, 720 }, { 57, 60 }, { 71, 128 }, { 72, 320 }, { 73, 224 }
        };
        static readonly string[] StatusTexts =
            { "2024-01-01", "STANDIN-{1:D4}", "Velnoro stand-in", "{0}", "{0}", "1.0", "{0} stand-in 1.0" };

        public static int Start(DeviceMemory memory, int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Program.Commands["zd3000-log"] = AddLog;
            Program.Commands["zd3000-photo"] = (m, w) =>
            {
                lock (m.Sync) m.Settings[FileKey(5, w[1])] = Encoding.ASCII.GetBytes(string.Join(" ", w.Skip(2)));
                Console.WriteLine("ok");
            };
            Program.Commands["zd3000-clock"] = (m, w) =>
            {
                lock (m.Sync) m.Now = DateTime.ParseExact(w[1], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                Console.WriteLine("ok");
            };
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(memory, client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static void AddLog(DeviceMemory memory, string[] w)
        {
            lock (memory.Sync)
                memory.Logs.Add(new LogRecord
                {
                    Kind = w[1] == "M" ? LogKind.Management : LogKind.Attendance,
                    DIN = ulong.Parse(w[2]),
                    Time = memory.Now,
                    Verify = int.Parse(w[3]),
                    Action = int.Parse(w[4]),
                    ManagerDIN = w.Length > 5 ? ulong.Parse(w[5]) : 0
                });
            Console.WriteLine("ok");
        }

        static string FileKey(int type, string name)
        {
            return "zd3000.file." + type + "." + name;
        }

        static void Serve(DeviceMemory memory, TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 60000;
                    var session = new Session(memory, stream);
                    while (session.Step()) { }
                }
                catch (Exception)
                {
                    // end of stream or a broken exchange: the host opens a new connection for its next command
                }
            }
        }

        sealed class Session
        {
            readonly DeviceMemory memory;
            readonly Stream stream;
            readonly byte[] key;
            bool loggedIn;

            public Session(DeviceMemory memory, Stream stream)
            {
                this.memory = memory;
                this.stream = stream;
                key = BitConverter.GetBytes(Password(memory) + 0x4F03);
            }

            static ulong Password(DeviceMemory memory)
            {
                return (ulong)(string.IsNullOrEmpty(memory.Password) ? 0 : Convert.ToInt64(memory.Password));
            }

            bool Is29xx { get { return memory.Model == 0x2910 || memory.Model == 0x2912; } }

            // A ZD3000 keeps 1 for an ordinary user, as for the users it creates; users loaded from --records hold 0.
            int Privilege(UserData user) { return !Is29xx && user.Privilege == 0 ? 1 : user.Privilege; }

            // Reads one command staff and answers it; false ends the connection.
            public bool Step()
            {
                byte[] staff = Crypt(ReadExact(12));
                if (!IsStaff(staff, 0x55, 0xAA))
                {
                    Nack();
                    return false;
                }
                uint command = BitConverter.ToUInt32(staff, 4);
                if (command == 0x52)
                {
                    Send(Staff(0xAA, 0x55, 0));
                    loggedIn = BitConverter.ToUInt32(ReadData(4), 0) == (uint)Password(memory);
                    if (loggedIn) Ack((uint)memory.Model);
                    else Nack();
                    return loggedIn;
                }
                if (!loggedIn)
                {
                    Nack();
                    return false;
                }
                lock (memory.Sync) Answer(command);
                return true;
            }

            void Answer(uint command)
            {
                switch (command)
                {
                    case 0x801: Ack(0); SendEnrolls(); break;
                    case 0x803: GetUserInfo(); break;
                    case 0x804: SetUserInfo(); break;
                    case 0x805:
                        Ack(0);
                        List<LogRecord> logs = Logs(ReadInt() == 0);
                        SendBlock(Join(BitConverter.GetBytes(logs.Count), BitConverter.GetBytes(logs.Count(r => r.Read))));
                        break;
                    case 0x806:
                    case 0x807: SendLogs(command == 0x806); break;
                    case 0x808: Ack(0); GetStatus(ReadInt()); break;
                    case 0x809: Ack(0); GetInfo(ReadInt()); break;
                    case 0x80A: Ack(0); SetInfo(ReadData(8)); break;
                    case 0x80B:
                        Ack(0);
                        if (Is29xx) DataFile2910(); else GetDataFile();
                        break;
                    case 0x80C: Ack(0); SetDataFile(); break;
                    case 0x80D: Ack(0); memory.Enabled = ReadInt() != 0; Ack(0); break;
                    case 0x80E: Ack(0); memory.Settings["zd3000.power"] = ReadData(4); Ack(0); break;
                    case 0x80F: Ack(0); Empty(ReadInt()); Ack(0); break;
                    case 0x810:
                        Ack(0);
                        int size = ReadInt();
                        Ack((uint)size);   // the size of the pieces it takes: all at once
                        memory.Settings["zd3000.firmware"] = ReadData(size);
                        Ack(0);
                        break;
                    case 0x811: Ack(0); PhotoList(ReadData(8)); break;
                    case 0x503:
                        byte[] init = memory.Setting("zd3000.init");
                        if (init == null) { Nack(); break; }
                        Ack(0);
                        SendBlock(init);
                        break;
                    case 0x504:
                        Ack(0);
                        ReadData(4);
                        memory.Settings["zd3000.init"] = ReadBlock();
                        Ack(0);
                        break;
                    case 0x509:
                        Ack(0);
                        int splash = ReadInt();
                        Ack(0);
                        memory.Settings["zd3000.splash"] = ReadData(splash);
                        Ack(0);
                        break;
                    case 0x601: Ack(0); memory.Settings["zd3000.power"] = BitConverter.GetBytes(2); break;
                    case 0x607: Firmware2910(); break;
                    case 0x609: Ack(0); memory.Settings["zd3000.init"] = ReadBlock(); Ack(0); break;
                    default: Nack(); break;
                }
            }

            #region users

            void SendEnrolls()
            {
                var list = new List<byte>();
                foreach (UserData user in memory.Users.Values)
                {
                    uint bits = 0;
                    for (int f = 0; f < 10; f++)
                        if (user.Fingers[f] != null) bits |= 1u << (Is29xx ? f : 2 * f);
                    if (user.Password.Length > 0) bits |= 1u << (Is29xx ? 10 : 20);
                    if (user.Card != 0) bits |= 1u << (Is29xx ? 11 : 22);
                    if (bits == 0) continue;
                    bits |= (uint)(Privilege(user) & 7) << 28;
                    if (user.Enable == Is29xx) bits |= 1u << 31;
                    list.AddRange(BitConverter.GetBytes((uint)user.DIN));
                    list.AddRange(BitConverter.GetBytes(bits));
                }
                Ack((uint)(list.Count / 8));
                if (list.Count > 0) SendBlock(list.ToArray());
            }

            void GetUserInfo()
            {
                Ack(0);
                byte[] head = ReadData(8);
                UserData user = memory.User(BitConverter.ToUInt32(head, 0), false);
                int type = BitConverter.ToInt32(head, 4);
                if (user == null) { Nack(); return; }
                if (type >= 1 && type <= 10 && user.Fingers[type - 1] != null)
                {
                    Ack(0);
                    SendBlock(user.Fingers[type - 1]);
                }
                else if (type == 11 && user.Password.Length > 0)
                {
                    Ack(0);
                    SendBlock(Fixed(Encoding.ASCII.GetBytes(user.Password), 6));
                }
                else if (type == 12 && user.Card != 0) Ack(user.Card);
                else if (type == 15) Ack((uint)Privilege(user));
                else if (type == 19)
                {
                    Ack(0);
                    SendBlock(NameAnswer(user));
                }
                else Nack();
            }

            void SetUserInfo()
            {
                Ack(0);
                byte[] head = ReadData(8);
                ulong din = BitConverter.ToUInt32(head, 0);
                int type = BitConverter.ToInt32(head, 4);
                UserData user = memory.User(din, false);
                bool known = (type >= 1 && type <= 12) || type == 15 || type == 19;
                if (!known && (user == null || type < 1001 || type > 1012) && (type < 2000 || type > 2002))
                {
                    Nack();
                    return;
                }
                Ack(0);
                if (!known)
                {
                    // a delete, or a remote enroll the host asks the terminal to take: kept as asked
                    if (type >= 2000) memory.User(din, true).Blobs["zd3000.remote"] = BitConverter.GetBytes(type);
                    else if (type <= 1010) user.Fingers[type - 1001] = null;
                    else if (type == 1011) user.Password = "";
                    else user.Card = 0;
                    return;
                }
                if (user == null)
                {
                    user = memory.User(din, true);
                    user.Privilege = Is29xx ? 0 : 1;
                }
                if (type <= 10) user.Fingers[type - 1] = ReadData(1404);
                else if (type == 11) user.Password = Encoding.ASCII.GetString(ReadData(6)).TrimEnd('\0');
                else if (type == 12) user.Card = BitConverter.ToUInt32(ReadData(4), 0);
                else if (type == 15) user.Privilege = ReadInt();
                else SetName(user, ReadData(Is29xx ? 448 : 24));
                Ack(0);
            }

            // ZD3000: 24 bytes UTF-16. ZD2910/2912: SB2912_NAME_INFO (448 bytes): the ZD2910 keeps the UTF-16 name,
            // padded with 0x20 bytes, in Data (offset 64); the ZD2912 keeps the low bytes of NameW (offset 12) as
            // name bytes, [22] the coding (1 single byte, 2 UTF-16), [23] the length.
            void SetName(UserData user, byte[] data)
            {
                if (!Is29xx)
                {
                    user.Name = Encoding.Unicode.GetString(data).TrimEnd('\0');
                    return;
                }
                byte[] info = new byte[24];
                for (int i = 0; i < 24; i++) info[i] = data[memory.Model == 0x2910 ? 64 + i : 12 + 2 * i];
                if (memory.Model == 0x2910)
                {
                    user.Name = Encoding.Unicode.GetString(info).TrimEnd('\u2020', '\0', ' ');
                    return;
                }
                user.Name = Decoded(info);
                user.Blobs["zd2912.name"] = info;
            }

            // ZD3000 and ZD2910: 24 bytes UTF-16; ZD2912: 50 bytes, the name bytes at the even offsets, [48] the
            // length, [49] the coding.
            byte[] NameAnswer(UserData user)
            {
                if (memory.Model != 0x2912) return Fixed(Encoding.Unicode.GetBytes(user.Name), 24);
                byte[] info;
                if (!user.Blobs.TryGetValue("zd2912.name", out info) || Decoded(info) != user.Name)
                {
                    bool single = user.Name.All(c => c < 128);
                    byte[] bytes = single ? Encoding.ASCII.GetBytes(user.Name) : Encoding.Unicode.GetBytes(user.Name);
                    info = Fixed(bytes, 24);
                    info[22] = (byte)(single ? 1 : 2);
                    info[23] = (byte)Math.Min(bytes.Length, 22);
                }
                byte[] answer = new byte[50];
                for (int i = 0; i < 24; i++) answer[2 * i] = info[i];
                answer[48] = info[23];
                answer[49] = info[22];
                return answer;
            }

            static string Decoded(byte[] info)
            {
                int length = Math.Min((int)info[23], 22);
                return info[22] == 2 ? Encoding.Unicode.GetString(info, 0, length) : Encoding.Default.GetString(info, 0, length);
            }

            #endregion

            #region device information and settings

            void GetStatus(int status)
            {
                var users = memory.Users.Values.ToList();
                // privilege as the host reads it: 0 user, 1 manager, 2 super manager (a ZD3000 keeps 1, 6, 7)
                Func<UserData, int> level = u => Is29xx ? u.Privilege : u.Privilege <= 1 ? 0 : u.Privilege - 5;
                uint value;
                switch (status)
                {
                    case 1: value = 10000; break;
                    case 2: value = 10000; break;
                    case 3: value = 500000; break;
                    case 4: value = 16 << 20; break;
                    case 5: value = (uint)users.Count; break;
                    case 6: value = (uint)users.Count(u => level(u) > 0); break;
                    case 7: value = (uint)users.Count(u => level(u) > 1); break;
                    case 8: value = (uint)users.Sum(u => u.Fingers.Count(f => f != null)); break;
                    case 9: value = (uint)users.Count(u => u.Password.Length > 0); break;
                    case 10: value = (uint)users.Count(u => u.Card != 0); break;
                    case 11: value = (uint)((16 << 20) - memory.Logs.Count * 16 - users.Count * 2048); break;
                    case 19: value = InfoValue(44); break;
                    default:
                        if (status < 12 || status > 18) { Nack(); return; }
                        Ack(0);
                        string name = memory.Model == 0x2910 ? "ZD2910" : memory.Model == 0x2912 ? "ZD2912" : "ZD3000";
                        string text = string.Format(StatusTexts[status - 12], name, memory.DN);
                        SendBlock(Fixed(Encoding.ASCII.GetBytes(text), 32));
                        return;
                }
                Ack(value);
            }

            uint InfoValue(int type)
            {
                byte[] stored = memory.Setting("zd3000.info." + type);
                return stored == null ? 0 : BitConverter.ToUInt32(stored, 0);
            }

            void GetInfo(int type)
            {
                int size;
                if (type == 2) Ack((uint)(memory.Now - Epoch).TotalSeconds);
                else if (!InfoBlocks.TryGetValue(type, out size)) Ack(InfoValue(type));
                else
                {
                    Ack(0);
                    SendBlock(Fixed(memory.Setting("zd3000.info." + type) ?? new byte[0], size));
                }
            }

            void SetInfo(byte[] head)
            {
                int type = BitConverter.ToInt32(head, 0);
                if (type == 2) memory.Now = Epoch.AddSeconds(BitConverter.ToUInt32(head, 4));
                else memory.Settings["zd3000.info." + type] = head.Skip(4).ToArray();
                Ack(0);
                if (!InfoBlocks.ContainsKey(type)) return;
                memory.Settings["zd3000.info." + type] = ReadBlock();
                Ack(0);
            }

            void Empty(int kinds)
            {
                if ((kinds & 1) != 0) memory.Users.Clear();
                if ((kinds & 2) != 0) memory.Logs.RemoveAll(r => r.Kind == LogKind.Management);
                if ((kinds & 4) != 0) memory.Logs.RemoveAll(r => r.Kind == LogKind.Attendance);
            }

            void Firmware2910()
            {
                Ack(0);
                int size = ReadInt();
                Ack(0);
                var image = new List<byte>();
                while (image.Count < size)
                {
                    image.AddRange(ReadData(0x1000));
                    Ack(0);
                }
                memory.Settings["zd3000.firmware"] = image.Take(size).ToArray();
            }

            #endregion

            #region records

            List<LogRecord> Logs(bool management)
            {
                return memory.LogsOf(management ? LogKind.Management : LogKind.Attendance);
            }

            // {u32 skip, u32 count, u32 1} -> ack(N) [N records, host ack]; what is sent is read.
            void SendLogs(bool management)
            {
                Ack(0);
                byte[] head = ReadData(12);
                List<LogRecord> logs = Logs(management).Skip(BitConverter.ToInt32(head, 0))
                    .Take(BitConverter.ToInt32(head, 4)).ToList();
                Ack((uint)logs.Count);
                if (logs.Count == 0) return;
                SendBlock(logs.SelectMany(r => management ? Management(r) : Attendance(r)).ToArray());
                ReadExact(12);
                foreach (LogRecord record in logs) record.Read = true;
            }

            byte[] Attendance(LogRecord r)
            {
                byte[] seconds = BitConverter.GetBytes((uint)(r.Time - Epoch).TotalSeconds);
                if (Is29xx) return Join(seconds, BitConverter.GetBytes((ushort)r.DIN), new byte[] { 0, (byte)r.Verify });
                return Join(seconds, BitConverter.GetBytes((uint)r.DIN), new byte[4], new byte[] { (byte)r.Action, (byte)r.Verify, 0, 0 });
            }

            byte[] Management(LogRecord r)
            {
                byte[] seconds = BitConverter.GetBytes((uint)(r.Time - Epoch).TotalSeconds);
                byte[] manager = BitConverter.GetBytes((ushort)r.ManagerDIN), user = BitConverter.GetBytes((ushort)r.DIN);
                if (Is29xx)   // the ZD2910 and the ZD2912 differ only in where the result byte (0 here) lies
                    return Join(seconds, manager, new byte[] { (byte)r.Action, 0 }, user, new byte[2]);
                return Join(seconds, BitConverter.GetBytes((uint)r.ManagerDIN), BitConverter.GetBytes((uint)r.DIN),
                    new byte[] { (byte)r.Action, 0, 0, 0 }, new byte[8]);
            }

            #endregion

            #region data files

            void PhotoList(byte[] head)
            {
                int start = BitConverter.ToInt32(head, 0), count = BitConverter.ToInt32(head, 4);
                string prefix = FileKey(5, "");
                List<string> names = memory.Settings.Keys.Where(k => k.StartsWith(prefix))
                    .Select(k => k.Substring(prefix.Length)).OrderBy(n => n, StringComparer.Ordinal).ToList();
                if (count == 0)
                {
                    Ack((uint)names.Count);
                    return;
                }
                names = names.Skip(start).Take(count).ToList();
                Ack((uint)names.Count);
                if (names.Count > 0) SendBlock(names.SelectMany(n => Fixed(Encoding.ASCII.GetBytes(n), 24)).ToArray());
            }

            // ZD3000: {type, length or -1, name[24]} -> ack(size of the file) [the file when length > 0].
            void GetDataFile()
            {
                byte[] head = ReadData(32);
                byte[] file = memory.Setting(FileKey(BitConverter.ToInt32(head, 0), FileName(head)));
                if (file == null) { Nack(); return; }
                Ack((uint)file.Length);
                if (BitConverter.ToInt32(head, 4) > 0) SendBlock(file);
            }

            // ZD3000: {type, size or -1 (delete), name[24]} -> ack [the file -> ack].
            void SetDataFile()
            {
                byte[] head = ReadData(32);
                string key = FileKey(BitConverter.ToInt32(head, 0), FileName(head));
                int size = BitConverter.ToInt32(head, 4);
                Ack(0);
                if (size < 0)
                {
                    memory.Settings.Remove(key);
                    return;
                }
                memory.Settings[key] = ReadData(size);
                Ack(0);
            }

            static string FileName(byte[] head)
            {
                return Encoding.ASCII.GetString(head, 8, 24).TrimEnd('\0');
            }

            // ZD2910: {0 enroll data | 1 management log | 2 attendance log} ack {0 read | 1 write} ack -> the length
            // of the file, host ack, {0 go on | 1 stop} ack; then the file (a magic number before it) is sent, or
            // taken in pieces, each acked, until the host leaves.
            void DataFile2910()
            {
                int kind = ReadInt();
                Ack(0);
                bool write = ReadInt() != 0;
                Ack(0);
                string key = FileKey(7 + kind, new[] { "ENROLLDB", "SLOG", "GLOG" }[kind]);
                byte[] file = memory.Setting(key) ?? new byte[0];
                SendBlock(BitConverter.GetBytes(write ? 0 : file.Length));
                ReadExact(12);
                bool stop = ReadInt() != 0;
                Ack(0);
                if (stop) return;
                if (!write)
                {
                    uint magic = new uint[] { 0x52454744, 0x534c4f47, 0x474c4f47 }[kind];
                    SendBlock(Join(BitConverter.GetBytes(magic), file));
                    return;
                }
                memory.Settings[key] = new byte[0];
                while (true)
                {
                    memory.Settings[key] = Join(memory.Settings[key], ReadBlock());
                    Ack(0);
                }
            }

            #endregion

            #region framing

            byte[] Crypt(byte[] buffer)
            {
                for (int i = 0; i < buffer.Length; i++) buffer[i] ^= key[i % 4];
                return buffer;
            }

            bool IsStaff(byte[] staff, byte head1, byte head2)
            {
                return staff[0] == head1 && staff[1] == head2 && BitConverter.ToUInt16(staff, 2) == memory.DN
                    && BitConverter.ToUInt16(staff, 10) == Sum(staff, 10);
            }

            static ushort Sum(byte[] buffer, int size)
            {
                ushort sum = 0;
                for (int i = 0; i < size; i++) sum += buffer[i];
                return sum;
            }

            byte[] Staff(byte head1, byte head2, uint data)
            {
                byte[] staff = Join(new[] { head1, head2 }, BitConverter.GetBytes((ushort)memory.DN),
                    BitConverter.GetBytes(data), new byte[4]);
                BitConverter.GetBytes(Sum(staff, 10)).CopyTo(staff, 10);
                return staff;
            }

            void Send(byte[] plain)
            {
                byte[] buffer = Crypt((byte[])plain.Clone());
                stream.Write(buffer, 0, buffer.Length);
            }

            void Ack(uint data)
            {
                Send(Staff(0xAA, 0x55, data));
            }

            void Nack()
            {
                Send(Staff(0xA5, 0x5A, 0));
            }

            void SendBlock(byte[] data)
            {
                Send(data);
                Send(Staff(0x5A, 0xA5, Sum(data, data.Length)));
            }

            byte[] ReadExact(int size)
            {
                byte[] buffer = new byte[size];
                for (int got = 0; got < size; )
                {
                    int n = stream.Read(buffer, got, size - got);
                    if (n <= 0) throw new EndOfStreamException();
                    got += n;
                }
                return buffer;
            }

            // A host block of a known size; a wrong sum is refused with a nack and ends the exchange.
            byte[] ReadData(int size)
            {
                byte[] data = Crypt(ReadExact(size));
                byte[] staff = Crypt(ReadExact(12));
                if (!IsStaff(staff, 0x5A, 0xA5) || BitConverter.ToUInt32(staff, 4) != Sum(data, size))
                {
                    Nack();
                    throw new InvalidDataException("bad sum");
                }
                return data;
            }

            int ReadInt()
            {
                return BitConverter.ToInt32(ReadData(4), 0);
            }

            // A host block whose size the device is not told: its bytes up to the Sum staff that closes them.
            byte[] ReadBlock()
            {
                var received = new MemoryStream();
                byte[] chunk = new byte[8192];
                while (true)
                {
                    int n = stream.Read(chunk, 0, chunk.Length);
                    if (n <= 0) throw new EndOfStreamException();
                    received.Write(chunk, 0, n);
                    byte[] all = received.ToArray();
                    if (all.Length < 12) continue;
                    byte[] data = Crypt(all.Take(all.Length - 12).ToArray());
                    byte[] staff = Crypt(all.Skip(all.Length - 12).ToArray());
                    if (IsStaff(staff, 0x5A, 0xA5) && BitConverter.ToUInt32(staff, 4) == Sum(data, data.Length))
                        return data;
                }
            }

            #endregion
        }

        static byte[] Fixed(byte[] data, int size)
        {
            byte[] buffer = new byte[size];
            Array.Copy(data, buffer, Math.Min(size, data.Length));
            return buffer;
        }

        static byte[] Join(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }
    }
}
