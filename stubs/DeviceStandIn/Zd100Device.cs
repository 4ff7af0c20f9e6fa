// Device stand-in: the ZD100 protocol exactly as Zd100DeviceComm documents it, on a TCP port of 127.0.0.1. It is a
// simulator for the tests, not the device and not its firmware; every answer comes from DeviceMemory.
//   Command 55 AA | DN | u16 cmd | u16 a | u32 b | sum      Ack    AA 55 | DN | u16 response (0 = ACK) | sum
//   Result  A5 5A | DN | u16 0 | u16 ret | u32 out | sum    Data   5A A5 | DN | u32 n | n bytes | sum
// (little-endian; sum = u16 byte sum of all bytes before it). Big data travels in data frames of 4096 bytes, the last
// one shorter (maybe empty), each answered by an Ack. Login: command 0x52 with b = the password, answered by a result
// whose out is DeviceMemory.Model; 0x2910, 0x2912 and 0x01122962 take the V2 (ZD2910/ZD2912/ZDS300) layouts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    static class Zd100Device
    {
        const int Chunk = 4096;
        const int ZD2910 = 0x2910, ZD2912 = 0x2912, ZDS300 = 0x01122962;
        static readonly DateTime Epoch = new DateTime(2000, 1, 1);

        // Verify / action codes as Zd100Connection maps the bytes it reads (Glog, GeneralLogActionMap, SuperLogActionMap).
        static readonly int[] Glog = { 4, 1, 2, 3, 10, 11, 12, 13, 14, 20, 21, 15, 23, 24, 25, 26, 27, 40, 41, 42,
            43, 44, 45, 46, 47, 48, 49, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59, 60, 61, 62, 63, 64 };
        static readonly int[] GlogV2 = { 15, 23, 24, 25, 27, 26, 46, 47, 1, 1 };
        static readonly int[] Slog = { 0, 3, 3, 3, 4, 4, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13 };
        static readonly int[] SlogV2 = { 255, 255, 255, 255, 255, 9, 3, 3, 3, 255, 5, 6, 7, 8, 10, 255, 255, 255, 255,
            255, 255, 255, 255, 3, 255, 255, 255, 255 };

        // Fixed-size settings blocks: set and get commands (plain and V2) by setting key, and their sizes.
        static readonly Dictionary<int, string> BlockSet = new Dictionary<int, string>
        {
            { 0x601, "passtime" }, { 0x610, "passtime" }, { 0x603, "grouptime" }, { 0x612, "grouptime" },
            { 0x605, "timezone" }, { 0x614, "timezone" }, { 0x609, "doorkey" }, { 0x618, "doorkey" }, { 0x60E, "lockgroup" }
        };
        static readonly Dictionary<int, string> BlockGet = new Dictionary<int, string>
        {
            { 0x602, "passtime" }, { 0x611, "passtime" }, { 0x604, "grouptime" }, { 0x613, "grouptime" },
            { 0x606, "timezone" }, { 0x615, "timezone" }, { 0x60A, "doorkey" }, { 0x619, "doorkey" }, { 0x60F, "lockgroup" }
        };
        static readonly Dictionary<string, int> BlockSize = new Dictionary<string, int>
        {
            { "passtime", 128 }, { "grouptime", 320 }, { "timezone", 224 }, { "doorkey", 20 }, { "lockgroup", 40 }
        };

        public static int Start(DeviceMemory memory, int port)
        {
            // "zd100-clock SECONDS" moves the device clock (a caller then sets it back through the protocol).
            Program.Commands["zd100-clock"] = (m, words) =>
            {
                lock (m.Sync) m.Now = m.Now.AddSeconds(long.Parse(words[1]));
                Console.WriteLine("ok");
            };
            // "zd100-disable DIN" disables a user, as the device's own menu does (the user list then flags it 0x10).
            Program.Commands["zd100-disable"] = (m, words) =>
            {
                lock (m.Sync) m.User(ulong.Parse(words[1]), false).Enable = false;
                Console.WriteLine("ok");
            };
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var accept = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new Session(memory, client).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true };
            accept.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        class Session
        {
            readonly DeviceMemory memory;
            readonly TcpClient client;
            readonly NetworkStream stream;
            bool loggedIn, acked;

            public Session(DeviceMemory memory, TcpClient client)
            {
                this.memory = memory;
                this.client = client;
                stream = client.GetStream();
            }

            int Model { get { return memory.Model; } }
            bool V2 { get { return Model == ZD2910 || Model == ZD2912 || Model == ZDS300; } }

            public void Run()
            {
                try
                {
                    while (Handle()) { }
                }
                catch (Exception e)
                {
                    if (!(e is IOException || e is ObjectDisposedException)) Console.Error.WriteLine("zd100: " + e.Message);
                }
                client.Close();
            }

            // One command; false ends the connection (power off).
            bool Handle()
            {
                byte[] c = Read(14);
                if (!Valid(c, 0x55, 0xAA))
                {
                    Ack(1);
                    return true;
                }
                int cmd = BitConverter.ToUInt16(c, 4), a = BitConverter.ToUInt16(c, 6);
                uint b = BitConverter.ToUInt32(c, 8);
                acked = false;
                lock (memory.Sync)
                {
                    if (cmd == 0x52)
                    {
                        loggedIn = b == (uint)(string.IsNullOrEmpty(memory.Password) ? 0 : long.Parse(memory.Password));
                        Result(loggedIn, (uint)Model);
                    }
                    else if (!loggedIn) Ack(2);
                    else return Command(cmd, a, b);
                }
                return true;
            }

            bool Command(int cmd, int a, uint b)
            {
                UserData user;
                byte[] data;
                string key;
                switch (cmd)
                {
                    case 0x101: GetEnroll(a, b); break;
                    case 0x102: SetEnroll(a, b); break;
                    case 0x103: Result(DeleteEnroll(a, b), 0); break;
                    case 0x104:
                    case 0x106:
                        List<LogRecord> logs = memory.LogsOf(cmd == 0x104 ? LogKind.Management : LogKind.Attendance);
                        Result(true, (uint)logs.Count);
                        Frame(U32(logs.FindAll(r => r.Read).Count));
                        break;
                    case 0x105: SendLogs(LogKind.Management, a, b); break;
                    case 0x107:
                        data = RecvFrame();
                        if (data != null && data.Length == 4) SendLogs(LogKind.Attendance, (int)BitConverter.ToUInt32(data, 0), b);
                        else Result(false, 0);
                        break;
                    case 0x108:
                        long status = Status(a);
                        Result(status >= 0, (uint)status);
                        break;
                    case 0x10B:
                    case 0x10C:
                        memory.Enabled = cmd == 0x10C;
                        Result(true, 0);
                        break;
                    case 0x10E:
                        Frame(U32(Seconds(memory.Now)));
                        Result(true, 0);
                        break;
                    case 0x10F:
                        data = RecvFrame();
                        if (data != null && data.Length == 4) memory.Now = Epoch.AddSeconds(BitConverter.ToUInt32(data, 0));
                        Result(data != null && data.Length == 4, 0);
                        break;
                    case 0x110:
                        Result(true, 0);
                        return false;
                    case 0x111:
                        user = memory.User(b & 0x0FFFFFFF, false);
                        if (user != null) user.Privilege = a;
                        Result(user != null, 0);
                        break;
                    case 0x112: AllUserID(a, b); break;
                    case 0x116:
                        data = memory.Setting("zd100.product") ?? Encoding.ASCII.GetBytes(Model == ZD2910 ? "ZD2910"
                            : Model == ZD2912 ? "ZD2912" : Model == ZDS300 ? "ZDS300" : "ZD100");
                        Result(true, 0);
                        Frame(Fit(data, 32));
                        break;
                    case 0x117:
                        memory.Users.Clear();
                        Result(true, 0);
                        break;
                    case 0x118:
                    case 0x119:
                        LogKind kind = cmd == 0x118 ? LogKind.Attendance : LogKind.Management;
                        memory.Logs.RemoveAll(r => r.Kind == kind);
                        Result(true, 0);
                        break;
                    case 0x11A:
                        user = memory.User(b, false);
                        data = user == null ? null : user.Blobs.ContainsKey("zd100.name") ? NameOf(user.Blobs["zd100.name"]) : NameOf(user.Name);
                        Result(data != null, 0);
                        if (data != null) Frame(data);
                        break;
                    case 0x11B:
                        data = RecvBig();
                        if (data == null) break;
                        if (data.Length >= 4)
                            memory.User(Model == ZDS300 ? BitConverter.ToUInt32(data, 0) : BitConverter.ToUInt16(data, 0), true)
                                .Blobs["zd100.name"] = data;
                        Result(data.Length >= 4, 0);
                        break;
                    case 0x11D:
                    case 0x501:
                    case 0x503:
                        data = RecvBig();
                        if (data == null) break;
                        // A firmware image or init settings that hold nothing (no byte but the erased 0xFF) are refused.
                        bool blank = cmd != 0x11D && Array.TrueForAll(data, x => x == 0xFF);
                        if (!blank) memory.Settings[cmd == 0x11D ? "zd100.company" : cmd == 0x501 ? "zd100.firmware" : "zd100.init"] = data;
                        Result(!blank, 0);
                        break;
                    case 0x502:
                        if (SendBig(memory.Setting("zd100.init") ?? new byte[0])) Result(true, 0);
                        break;
                    case 0x11E:
                        Result(true, Number("zd100.door"));
                        break;
                    case 0x11F:
                    case 0x123:
                        memory.Settings[cmd == 0x11F ? "zd100.door" : "zd100.brightness"] = U32(a);
                        Result(true, 0);
                        break;
                    case 0x120:
                        Frame(memory.Setting("zd100.bell") ?? new byte[V2 ? 40 : 32]);
                        Result(true, Number("zd100.bellindex"));
                        break;
                    case 0x121:
                        data = RecvFrame();
                        if (data != null)
                        {
                            memory.Settings["zd100.bell"] = data;
                            memory.Settings["zd100.bellindex"] = U32(a);
                        }
                        Result(data != null, 0);
                        break;
                    case 0x607:
                        data = RecvFrame();
                        if (data != null) memory.User(b, true).Blobs["zd100.access"] = data;
                        Result(data != null, 0);
                        break;
                    case 0x608:
                        user = memory.User(b, false);
                        Frame(user == null ? new byte[14] : Access(user));
                        Result(user != null, 0);
                        break;
                    case 0x616:
                        data = Access(memory.User(b, true));
                        data[2] = (byte)a;
                        data[3] = (byte)(a >> 8);
                        Result(true, 0);
                        break;
                    case 0x617:
                        user = memory.User(b, false);
                        Result(user != null, user == null ? 0u : BitConverter.ToUInt16(Access(user), 2));
                        break;
                    case 0x60B: LogWatch(a, b); break;
                    default:
                        if (BlockSet.TryGetValue(cmd, out key))
                        {
                            data = RecvFrame();
                            if (data != null) memory.Settings["zd100." + key] = data;
                            Result(data != null, 0);
                        }
                        else if (BlockGet.TryGetValue(cmd, out key))
                        {
                            Frame(memory.Setting("zd100." + key) ?? new byte[BlockSize[key]]);
                            Result(true, 0);
                        }
                        else Ack(3);
                        break;
                }
                return true;
            }

            #region commands
            // a: 1 finger (b = DIN | finger << 28), 2 password, 3 card; result out = privilege, then the data.
            void GetEnroll(int a, uint b)
            {
                UserData user = memory.User(b & 0x0FFFFFFF, false);
                int finger = (int)(b >> 28);
                byte[] data = null;
                if (user != null && a == 1 && finger < 10 && user.Fingers[finger] != null) data = Fit(user.Fingers[finger], 1416);
                if (user != null && a == 2 && user.Password != "") data = U32(ParseUInt(user.Password));
                if (user != null && a == 3 && user.Card != 0) data = U32(user.Card);
                Result(data != null, data == null ? 0 : (uint)user.Privilege);
                if (data != null && a == 1) SendBig(data);
                else if (data != null) Frame(data);
            }

            // a: privilege << 4 | kind (1 finger, 2 password, 3 card); result, data, result.
            void SetEnroll(int a, uint b)
            {
                int kind = a & 0x0F, finger = (int)(b >> 28);
                bool ok = kind == 1 ? finger < 10 : kind == 2 || kind == 3;
                Result(ok, 0);
                if (!ok) return;
                byte[] data = kind == 1 ? RecvBig() : RecvFrame();
                if (data == null && kind == 1) return;
                if (data == null || data.Length < 4)
                {
                    Result(false, 0);
                    return;
                }
                UserData user = memory.User(b & 0x0FFFFFFF, true);
                user.Privilege = a >> 4;
                if (kind == 1) user.Fingers[finger] = data;
                else if (kind == 2) user.Password = BitConverter.ToUInt32(data, 0).ToString();
                else user.Card = BitConverter.ToUInt32(data, 0);
                Result(true, 0);
            }

            // a: 1 finger, 2 password, 3 card, 4 all fingers, 5 the whole user.
            bool DeleteEnroll(int a, uint b)
            {
                UserData user = memory.User(b & 0x0FFFFFFF, false);
                int finger = (int)(b >> 28);
                if (user == null) return false;
                switch (a)
                {
                    case 1:
                        if (finger > 9 || user.Fingers[finger] == null) return false;
                        user.Fingers[finger] = null;
                        return true;
                    case 2:
                        if (user.Password == "") return false;
                        user.Password = "";
                        return true;
                    case 3:
                        if (user.Card == 0) return false;
                        user.Card = 0;
                        return true;
                    case 4:
                        user.Fingers = new byte[10][];
                        return true;
                    case 5:
                        return memory.Users.Remove(user.DIN);
                }
                return false;
            }

            // a = 0: result out = number of entries; a = 1 (b = count): result out = M, then M entries of 8 bytes.
            void AllUserID(int a, uint b)
            {
                var entries = new List<byte[]>();
                foreach (UserData user in memory.Users.Values)
                {
                    for (int i = 0; i < 12; i++)
                    {
                        bool has = i < 10 ? user.Fingers[i] != null : i == 10 ? user.Password != "" : user.Card != 0;
                        if (has) entries.Add(Concat(U32((uint)user.DIN), new byte[] { 1, (byte)i, (byte)user.Privilege, (byte)(user.Enable ? 0 : 0x10) }));
                    }
                }
                if (a == 0)
                {
                    Result(true, (uint)entries.Count);
                    return;
                }
                int count = Math.Min(entries.Count, (int)b);
                Result(true, (uint)count);
                SendBig(Concat(entries.GetRange(0, count).ToArray()));
            }

            // Records start..start+count-1 (from 1): result out = M, M records, [V2: the host's count], result; they are read then.
            void SendLogs(LogKind kind, int start, uint count)
            {
                List<LogRecord> all = memory.LogsOf(kind);
                int from = Math.Max(start, 1) - 1;
                List<LogRecord> part = from < all.Count ? all.GetRange(from, (int)Math.Min(count, (uint)(all.Count - from))) : new List<LogRecord>();
                Result(true, (uint)part.Count);
                if (!SendBig(Concat(part.ConvertAll(LogBytes).ToArray()))) return;
                bool took = !V2 || RecvFrame() != null;
                if (took) part.ForEach(r => r.Read = true);
                Result(took, 0);
            }

            byte[] LogBytes(LogRecord r)
            {
                byte[] time = U32(Seconds(r.Time));
                if (r.Kind == LogKind.Attendance)
                {
                    if (Model == ZDS300) return Concat(time, U32((uint)r.DIN & 0x7FFFFFFF), new[] { (byte)(Index(GlogV2, r.Verify) << 4) });
                    if (V2) return Concat(time, U16((int)r.DIN), new[] { (byte)Index(GlogV2, r.Verify), (byte)r.Action });
                    return Concat(time, U16((int)r.DIN), new[] { (byte)Index(Glog, r.Verify), (byte)0 });
                }
                byte action = (byte)Index(SlogV2, r.Action);
                if (Model == ZD2912) return Concat(time, U16((int)r.ManagerDIN), new[] { action, (byte)r.Verify }, U16((int)r.DIN), U16(0));
                if (V2) return Concat(time, U16((int)r.ManagerDIN), new[] { action, (byte)0 }, U16((int)r.DIN), new[] { (byte)r.Verify, (byte)0 }, new byte[4]);
                return Concat(time, U16((int)r.ManagerDIN), U16((int)r.DIN), new[] { (byte)r.Verify, (byte)Index(Slog, r.Action) }, U16(0));
            }

            long Status(int a)
            {
                int count = 0;
                foreach (UserData user in memory.Users.Values)
                {
                    if (a == 1 && user.Privilege > 0 || a == 2 || a == 4 && user.Password != "" || a == 7 && user.Card != 0) count++;
                    if (a == 3) count += Array.FindAll(user.Fingers, f => f != null).Length;
                }
                if (a == 5 || a == 6)
                    count = memory.LogsOf(a == 5 ? LogKind.Management : LogKind.Attendance).FindAll(r => !r.Read).Count;
                return a >= 1 && a <= 7 ? count : -1;
            }

            // a = 0: the next attendance record not yet watched (12 bytes), result out = its position; a = 1: watched up to b.
            void LogWatch(int a, uint b)
            {
                if (a == 1)
                {
                    memory.Settings["zd100.watch"] = U32(b);
                    Result(true, 0);
                    return;
                }
                List<LogRecord> logs = memory.LogsOf(LogKind.Attendance);
                int next = (int)Number("zd100.watch");
                byte[] data = new byte[12];
                if (next < logs.Count)
                {
                    LogRecord r = logs[next];
                    data = Concat(U32(Seconds(r.Time)), U16((int)r.DIN), new[] { (byte)Index(Glog, r.Verify), (byte)r.Action }, U32(Number("zd100.door")));
                }
                Frame(data);
                Result(true, (uint)next + 1);
            }

            // The name bytes the model's name get returns, out of the block the name set sent.
            byte[] NameOf(byte[] block)
            {
                int length = Model == ZD2910 ? 24 : Model == ZD2912 ? 50 : Model == ZDS300 ? 26 : block.Length >= 264 ? 22 : 10;
                int offset = V2 ? 12 : 2;
                if (block.Length < offset + length) return null;
                byte[] name = new byte[length];
                Array.Copy(block, offset, name, 0, length);
                return name;
            }

            // The name bytes for a user no name set reached (loaded from --records): the memory's name, single-byte on a
            // plain ZD100 (0-ended) and a ZD2912 (the even bytes, then the length and 1), UTF-16 padded with 0x20 bytes
            // on a ZD2910 and a ZDS300.
            byte[] NameOf(string name)
            {
                if (!V2) return Fit(Fit(Encoding.ASCII.GetBytes(name), 9), 10);
                if (Model != ZD2912) return Fit(Encoding.Unicode.GetBytes(name.PadRight(13, '\u2020')), Model == ZD2910 ? 24 : 26);
                byte[] chars = Fit(Encoding.ASCII.GetBytes(name), 24), packed = new byte[50];
                for (int i = 0; i < 24; i++) packed[2 * i] = chars[i];
                packed[48] = (byte)Math.Min(name.Length, 24);
                packed[49] = 1;
                return packed;
            }

            static byte[] Access(UserData user)
            {
                byte[] block;
                if (!user.Blobs.TryGetValue("zd100.access", out block) || block.Length < 14)
                {
                    block = Fit(U16((int)user.DIN), 14);
                    user.Blobs["zd100.access"] = block;
                }
                return block;
            }
            #endregion

            #region framing
            void Send(byte head1, byte head2, byte[] body)
            {
                byte[] packet = Concat(new[] { head1, head2 }, U16(memory.DN), body, new byte[2]);
                U16(Sum(packet, packet.Length - 2)).CopyTo(packet, packet.Length - 2);
                stream.Write(packet, 0, packet.Length);
            }

            // The command's Ack goes before whatever answers it.
            void Accept()
            {
                if (!acked) Ack(0);
                acked = true;
            }

            void Ack(int response)
            {
                Send(0xAA, 0x55, U16(response));
            }

            void Result(bool ok, uint outParam)
            {
                Accept();
                Send(0xA5, 0x5A, Concat(U16(0), U16(ok ? 1 : 0), U32(outParam)));
            }

            void Frame(byte[] data)
            {
                Accept();
                Send(0x5A, 0xA5, Concat(U32(data.Length), data));
            }

            byte[] RecvFrame()
            {
                Accept();
                byte[] head = Read(8);
                uint length = BitConverter.ToUInt32(head, 4);
                if (head[0] != 0x5A || head[1] != 0xA5 || length > Chunk) return null;
                byte[] frame = Concat(head, Read((int)length + 2));
                if (!Valid(frame, 0x5A, 0xA5)) return null;
                byte[] data = new byte[length];
                Array.Copy(frame, 8, data, 0, (int)length);
                return data;
            }

            bool SendBig(byte[] data)
            {
                for (int offset = 0; ; offset += Chunk)
                {
                    int length = Math.Min(Chunk, data.Length - offset);
                    byte[] chunk = new byte[length];
                    Array.Copy(data, offset, chunk, 0, length);
                    Frame(chunk);
                    byte[] ack = Read(8);
                    if (!Valid(ack, 0xAA, 0x55) || BitConverter.ToUInt16(ack, 4) != 0) return false;
                    if (length < Chunk) return true;
                }
            }

            byte[] RecvBig()
            {
                var all = new MemoryStream();
                while (true)
                {
                    byte[] chunk = RecvFrame();
                    Ack(chunk == null ? 1 : 0);
                    if (chunk == null) return null;
                    all.Write(chunk, 0, chunk.Length);
                    if (chunk.Length < Chunk) return all.ToArray();
                }
            }

            bool Valid(byte[] packet, byte head1, byte head2)
            {
                return packet[0] == head1 && packet[1] == head2 && BitConverter.ToUInt16(packet, 2) == (ushort)memory.DN
                    && BitConverter.ToUInt16(packet, packet.Length - 2) == Sum(packet, packet.Length - 2);
            }

            byte[] Read(int size)
            {
                byte[] buffer = new byte[size];
                for (int got = 0; got < size; )
                {
                    int n = stream.Read(buffer, got, size - got);
                    if (n <= 0) throw new IOException("closed");
                    got += n;
                }
                return buffer;
            }

            uint Number(string key)
            {
                byte[] value = memory.Setting(key);
                return value == null ? 0 : BitConverter.ToUInt32(value, 0);
            }
            #endregion
        }

        static uint ParseUInt(string text)
        {
            uint value;
            return uint.TryParse(text, out value) ? value : 0;
        }

        static int Index(int[] table, int value)
        {
            return Math.Max(Array.IndexOf(table, value), 0);
        }

        static uint Seconds(DateTime time)
        {
            return (uint)(time - Epoch).TotalSeconds;
        }

        static ushort Sum(byte[] buffer, int size)
        {
            ushort sum = 0;
            for (int i = 0; i < size; i++) sum += buffer[i];
            return sum;
        }

        static byte[] U16(int value) { return BitConverter.GetBytes((ushort)value); }

        static byte[] U32(long value) { return BitConverter.GetBytes((uint)value); }

        static byte[] Fit(byte[] data, int size)
        {
            byte[] fitted = new byte[size];
            Array.Copy(data, fitted, Math.Min(size, data.Length));
            return fitted;
        }

        static byte[] Concat(params byte[][] parts)
        {
            var all = new MemoryStream();
            foreach (byte[] part in parts) all.Write(part, 0, part.Length);
            return all.ToArray();
        }
    }
}
