// Device stand-in: the ZD2911 protocol (ConnectionModel 5), a plain simulator written from what Zd2911Connection and
// Zd2911DeviceComm send; it is not the device nor its firmware. One UDP socket on 127.0.0.1; every answer comes from
// DeviceMemory (what was set is kept and read back).
//
// Frames are little-endian: u16 head, u16 DN, u16 cmd, u16 len, then the payload and a u16 byte-sum checksum.
// Host command: head 0xAA55, one 28-byte datagram, payload at 8..25, checksum of bytes 0..25 at 26.
// Host data: head 0xA55A, len payload bytes, checksum of bytes 0..len+7 at len+8, rounded up to a multiple of 4 and
// sent in datagrams of at most 1024 bytes. A raw sound upload starts with EF 05 (its own framing, see Sound).
// Replies: "A" = one 28-byte datagram {0x55AA, DN, cmd, len}, u16 result code at 8 (0 = OK), data at 10..25,
// checksum at 26; "B" = an 8-byte datagram {0x5AA5, DN, cmd, L}, then L payload bytes + u16 checksum (over header
// and payload) in 1024-byte datagrams. B payload: u16 code, for reads 2 spare bytes, then the data.
// Datagrams of one reply are paced a few ms apart (the host reads each with one Receive into an 8 KB buffer).
// The socket also echoes P2P connect packets (head 0x0398 at 4, command 5; see P2pServer.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    static class Zd2911Device
    {
        // A = command answered by A; B = data answered by B (code only); AB = A then B with a 4-byte prefix (reads);
        // AB2 = A then B with a 2-byte prefix (log data).
        public enum Kind { A, B, AB, AB2 }

        public class Request
        {
            public DeviceMemory M;
            public UdpClient Udp;
            public IPEndPoint Remote;
            public int Head, Cmd, Sent;
            public byte[] P;            // the payload (for a command: its 18 bytes)
            public Kind Kind;           // a handler may change it (0x0230 comes as command and as data)
            public byte[] AckData;      // data of the A that precedes a B, when it carries some
        }

        public class Entry
        {
            public Kind Kind;
            public Func<Request, byte[]> Handle;   // returns the reply data; null or an exception refuses
        }

        const int DeviceType = 30000;
        const string Prefix = "2911.";
        static readonly byte[] None = new byte[0];
        // Commands by code (filled by On); other protocols riding on this socket (P2P, server mode) may add theirs.
        public static readonly Dictionary<int, Entry> Table = new Dictionary<int, Entry>();
        // Long parameters: index -> size (Zd2911Utils.GetSysLongParamSize); 62, 63, 67 are the device's identity.
        static readonly Dictionary<int, int> LongParams = new Dictionary<int, int>
        {
            { 60, 64 }, { 61, 64 }, { 62, 16 }, { 63, 16 }, { 64, 840 }, { 65, 192 }, { 66, 48 }, { 67, 16 },
            { 68, 128 }, { 69, 320 }, { 70, 224 }, { 71, 40 }, { 72, 32 }, { 73, 8 }, { 0x30, 800 }, { 0x31, 800 }
        };
        static readonly string[] Identity = { "lp.62", "lp.63", "lp.67", "mac" };

        public static int Start(DeviceMemory memory, int port)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            lock (memory.Sync)
            {
                Seed(memory, "lp.62", Encoding.ASCII.GetBytes("ZD2911"), 16);
                Seed(memory, "lp.63", Encoding.ASCII.GetBytes("StandIn-1.0"), 16);
                Seed(memory, "lp.67", Encoding.ASCII.GetBytes("SI2911-" + memory.DN.ToString("D4")), 16);
                Seed(memory, "mac", new byte[] { 0x02, 0, 0, 0, 0x29, 0x11 }, 6);
            }
            // "setting KEY": prints a kept setting (e.g. 2911.sound.3, 2911.res.TYPE.INDEX) as hex.
            Program.Commands["setting"] = (m, words) =>
            {
                lock (m.Sync) Console.WriteLine(BitConverter.ToString(m.Setting(words[1]) ?? None).Replace("-", ""));
            };
            new Thread(() => Serve(memory, udp)) { IsBackground = true, Name = "zd2911" }.Start();
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        static void Seed(DeviceMemory m, string key, byte[] value, int size)
        {
            if (m.Setting(Prefix + key) == null) m.Settings[Prefix + key] = Fit(value, size);
        }

        // The one receive loop: gathers each host frame (a data frame comes in several datagrams) and dispatches it.
        static void Serve(DeviceMemory memory, UdpClient udp)
        {
            var pending = new Dictionary<IPEndPoint, List<byte>>();
            while (true)
            {
                IPEndPoint remote = null;
                byte[] datagram;
                try
                {
                    datagram = udp.Receive(ref remote);
                }
                catch (SocketException)
                {
                    continue;   // an ICMP "port unreachable" from a host that went away
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                List<byte> frame;
                if (!pending.ContainsKey(remote) && P2pServer.IsP2p(datagram, 5))
                {
                    udp.Send(datagram, datagram.Length, remote);    // a P2P connect (P2pServer.cs): echoed
                    continue;
                }
                if (!pending.TryGetValue(remote, out frame)) pending[remote] = frame = new List<byte>();
                frame.AddRange(datagram);
                int expected = FrameLength(frame);
                if (expected > 0 && frame.Count < expected) continue;
                pending.Remove(remote);
                if (expected == 0) continue;
                lock (memory.Sync) Dispatch(new Request { M = memory, Udp = udp, Remote = remote }, frame.ToArray());
            }
        }

        // Bytes of the whole frame that begins in f; 0 for what this protocol does not know.
        static int FrameLength(List<byte> f)
        {
            if (f.Count < 8) return 0;
            if (f[0] == 0xEF && f[1] == 0x05) return 6 + (f[4] | f[5] << 8);
            int head = f[0] | f[1] << 8, len = f[6] | f[7] << 8;
            if (head == 0xAA55) return 28;
            if (head == 0xA55A) return (len + 10 + 3) / 4 * 4;
            return 0;
        }

        static void Dispatch(Request r, byte[] f)
        {
            if (f[0] == 0xEF)
            {
                Sound(r, f);
                return;
            }
            r.Head = U16(f, 0);
            r.Cmd = U16(f, 4);
            int len = U16(f, 6), sumAt = r.Head == 0xAA55 ? 26 : len + 8;
            r.P = Slice(f, 8, r.Head == 0xAA55 ? 18 : len);
            Entry entry;
            byte[] result = null;
            if (!Table.TryGetValue(r.Cmd, out entry)) entry = new Entry { Kind = Kind.A };
            r.Kind = entry.Kind;
            if (entry.Handle == null || Sum(f, sumAt) != U16(f, sumAt))
                Console.Error.WriteLine("zd2911 0x{0:X4} refused: unknown or bad checksum", r.Cmd);
            else
            {
                try
                {
                    result = entry.Handle(r);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("zd2911 0x{0:X4} refused: {1}", r.Cmd, e.Message);
                }
            }
            ushort code = (ushort)(result == null ? 1 : 0);
            if (r.Kind != Kind.B) Ack(r, code, r.Kind == Kind.A ? result : r.AckData);
            if (r.Kind == Kind.B || (result != null && r.Kind != Kind.A))
                Data(r, Concat(BitConverter.GetBytes(code), r.Kind == Kind.AB ? new byte[2] : None, result ?? None));
        }

        static void Ack(Request r, ushort code, byte[] data)
        {
            data = data ?? None;
            var f = new byte[28];
            Header(r, f, 0x55AA, 2 + data.Length);
            Put(f, 8, BitConverter.GetBytes(code));
            Array.Copy(data, 0, f, 10, Math.Min(data.Length, 16));
            Put(f, 26, BitConverter.GetBytes(Sum(f, 26)));
            Send(r, f, 0, 28);
        }

        static void Data(Request r, byte[] payload)
        {
            var f = new byte[8 + payload.Length + 2];
            Header(r, f, 0x5AA5, payload.Length);
            Put(f, 8, payload);
            Put(f, 8 + payload.Length, BitConverter.GetBytes(Sum(f, 8 + payload.Length)));
            Send(r, f, 0, 8);
            for (int off = 8; off < f.Length; off += 1024) Send(r, f, off, Math.Min(1024, f.Length - off));
        }

        static void Header(Request r, byte[] f, int head, int len)
        {
            Put(f, 0, BitConverter.GetBytes((ushort)head));
            Put(f, 2, BitConverter.GetBytes((ushort)r.M.DN));
            Put(f, 4, BitConverter.GetBytes((ushort)r.Cmd));
            Put(f, 6, BitConverter.GetBytes((ushort)len));
        }

        static void Send(Request r, byte[] f, int off, int n)
        {
            if (r.Sent++ > 0) Thread.Sleep(3);
            r.Udp.Send(Slice(f, off, n), n, r.Remote);
        }

        // Sound upload: EF 05 00 01 u16(n+12), i32 type, i32 offset, i32 n, n bytes; answered EF code 00 02 + 6 bytes.
        static void Sound(Request r, byte[] f)
        {
            int type = BitConverter.ToInt32(f, 6), offset = BitConverter.ToInt32(f, 10), n = BitConverter.ToInt32(f, 14);
            bool ok = offset >= 0 && n >= 0 && 18 + n <= f.Length;
            if (ok) Assemble(r.M.Settings, Prefix + "sound." + type, offset, Slice(f, 18, n));
            Send(r, new byte[] { 0xEF, (byte)(ok ? 0 : 1), 0, 0x02, 4, 0, 0, 0, 0, 0 }, 0, 10);
        }

        public static void On(int cmd, Kind kind, Func<Request, byte[]> handle)
        {
            Table[cmd] = new Entry { Kind = kind, Handle = handle };
        }

        static Zd2911Device()
        {
            // Connection, clock, device.
            On(0x024D, Kind.A, r => BitConverter.GetBytes(DeviceType));
            On(0x0215, Kind.A, r => { int pw; return int.TryParse(r.M.Password, out pw) && pw == I32(r.P, 0) ? None : null; });
            On(0x0241, Kind.A, r => { r.M.Enabled = r.P[0] != 0; return None; });
            On(0x0249, Kind.A, r => { var t = r.M.Now; return new[] { (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second }; });
            On(0x024A, Kind.A, r => { r.M.Now = new DateTime(2000 + r.P[0], r.P[1], r.P[2], r.P[3], r.P[4], r.P[5]); return None; });
            On(0x024B, Kind.A, r => Set(r, "param." + U32(r.P, 0), Slice(r.P, 4, 4)));
            On(0x024C, Kind.A, r => Get(r, "param." + U32(r.P, 0), 4));
            On(0x0254, Kind.A, r => Set(r, "status", Slice(r.P, 0, 8)));
            On(0x0218, Kind.A, r => Set(r, "mac", Slice(r.P, 0, 6)));
            On(0x0219, Kind.A, r => Get(r, "mac", 6));
            On(0x0217, Kind.A, r =>
            {
                foreach (string key in r.M.Settings.Keys.Where(k => k.StartsWith(Prefix) && !Identity.Contains(k.Substring(Prefix.Length))).ToList())
                    r.M.Settings.Remove(key);
                return None;
            });
            On(0x0205, Kind.B, Status);
            On(0x0300, Kind.B, r => LongSize(U32(r.P, 0)) > 0 ? Set(r, "lp." + U32(r.P, 0), Slice(r.P, 8, r.P.Length - 8)) : null);
            On(0x0301, Kind.AB, r => { int size = LongSize(U32(r.P, 0)); return size > 0 ? Get(r, "lp." + U32(r.P, 0), size) : null; });
            On(0x0310, Kind.B, r =>
            {
                Assemble(r.M.Settings, Prefix + "res." + U16(r.P, 0) + "." + U16(r.P, 2), (int)U32(r.P, 4), Slice(r.P, 12, (int)U32(r.P, 8)));
                return None;
            });
            // Attendance settings: holidays (30 x 8 bytes), valid log times (type, 24 x 4), time zones (3 x 12).
            On(0x023A, Kind.A, r => Set(r, "holiday." + r.P[0], Slice(r.P, 2, 8)));
            On(0x023B, Kind.A, r => Get(r, "holiday." + r.P[0], 8));
            On(0x022C, Kind.A, r => Set(r, "logtime." + r.P[0] + "." + r.P[1], Slice(r.P, 2, 4)));
            On(0x022D, Kind.A, r => Get(r, "logtime." + r.P[0] + "." + r.P[1], 4));
            On(0x0230, Kind.A, r =>
            {
                if (r.Head == 0xAA55) return None;     // announces the 14-byte item that follows as data
                r.Kind = Kind.B;
                return Set(r, "attzone." + U16(r.P, 0), Slice(r.P, 2, 12));
            });
            On(0x0231, Kind.AB, r => Get(r, "attzone." + U16(r.P, 0), 12));

            // Logs.
            On(0x023F, Kind.A, r => Positions(r.M.LogsOf(LogKindOf(r.P[0])), x => !x.Read));
            On(0x0240, Kind.A, r =>
            {
                DateTime from = new DateTime(2000 + r.P[1], r.P[2], r.P[3]), to = new DateTime(2000 + r.P[4], r.P[5], r.P[6]);
                return Positions(r.M.LogsOf(LogKindOf(r.P[0])), x => x.Time.Date >= from && x.Time.Date <= to);
            });
            On(0x020E, Kind.AB2, LogData);
            On(0x021C, Kind.A, r => { r.M.Logs.RemoveAll(x => x.Kind == LogKind.Management); return None; });
            On(0x021B, Kind.A, r => { r.M.Logs.RemoveAll(x => x.Kind == LogKind.Attendance); return None; });

            // Users: list, whole record, delete.
            On(0x0242, Kind.AB, r =>
            {
                var users = r.M.Users.Values.Take(U16(r.P, 2)).ToList();
                r.AckData = BitConverter.GetBytes((ushort)users.Count);
                return Concat(users.Select(ListRecord).ToArray());
            });
            On(0x021D, Kind.A, r => Concat(new byte[4], ListRecord(User(r))));
            On(0x0255, Kind.AB, r => EnrollRecord(User(r)));
            On(0x0256, Kind.B, r => { StoreRecord(User(r, true), r.P); return None; });
            On(0x0203, Kind.A, r => r.M.Users.Remove(U64(r.P, 0)) ? None : null);
            On(0x0204, Kind.A, r => { r.M.Users.Clear(); return None; });
            // Name, extended info, privilege, attendance type, access-control info.
            On(0x0220, Kind.B, r => { User(r, true).Name = Text(Encoding.Unicode, r.P, 8, 24); return None; });
            On(0x0221, Kind.AB, r => Fit(Encoding.Unicode.GetBytes(User(r).Name), 24));
            On(0x0302, Kind.B, r => { User(r, true).Blobs["comment"] = Slice(r.P, 8, 36); return None; });
            On(0x0303, Kind.AB, r => Blob(User(r), "comment", 36));
            On(0x0248, Kind.A, r => { User(r).Privilege = r.P[8]; return None; });
            On(0x0236, Kind.A, r => { var u = User(r); var info = Info(u); info[3] = r.P[8]; SetInfo(u, info); return None; });
            On(0x0237, Kind.A, r => new[] { Info(User(r))[3] });
            On(0x021E, Kind.A, r => { SetInfo(User(r), Slice(r.P, 8, 12)); return None; });
            On(0x021F, Kind.A, r => Info(User(r)));
            // Fingerprints, password, card.
            On(0x0206, Kind.AB, r => User(r).Fingers[r.P[8]] ?? throw new InvalidOperationException("no fingerprint " + r.P[8]));
            On(0x0207, Kind.B, r => { var u = User(r, true); u.Fingers[r.P[8]] = Slice(r.P, 10, 502); u.Privilege = r.P[9]; return None; });
            On(0x0201, Kind.A, r => { User(r).Fingers[r.P[8]] = null; return None; });
            On(0x0209, Kind.B, r => { var u = User(r, true); u.Password = Text(Encoding.ASCII, r.P, 10, 8); u.Privilege = r.P[8]; return None; });
            On(0x020A, Kind.A, r => User(r).Password.Length > 0 ? Fit(Encoding.ASCII.GetBytes(User(r).Password), 8) : null);
            On(0x0202, Kind.A, r => { User(r).Password = ""; return None; });
            On(0x0211, Kind.A, r => { var u = User(r, true); u.Card = U32(r.P, 8); u.Privilege = r.P[12]; return None; });
            On(0x0212, Kind.A, r => User(r).Card != 0 ? Concat(new byte[2], BitConverter.GetBytes(User(r).Card)) : null);
            On(0x021A, Kind.A, r => { User(r).Card = 0; return None; });
            // Per-user blobs: IC card contents (record bytes 28..115), face, photo, enroll requests.
            On(0x025E, Kind.B, r => { User(r, true).Blobs["iccard"] = Slice(r.P, 8, 88); return None; });
            On(0x025D, Kind.AB, r => Concat(Slice(r.P, 0, 8), User(r).Blobs["iccard"]));
            On(0x025F, Kind.A, r => User(r).Blobs.Remove("iccard") ? None : null);
            On(0x0501, Kind.B, r => { var u = User(r, true); u.Blobs["face"] = Slice(r.P, 10, 4168); u.Privilege = r.P[9]; return None; });
            On(0x0500, Kind.AB, r => User(r).Blobs["face"]);
            On(0x0502, Kind.A, r => User(r).Blobs.Remove("face") ? None : null);
            On(0x0511, Kind.B, r => { var u = User(r, true); u.Blobs["photo"] = Slice(r.P, 10, 30696); u.Privilege = r.P[9]; return None; });
            On(0x0510, Kind.AB, r => User(r).Blobs["photo"]);
            On(0x0512, Kind.A, r => User(r).Blobs.Remove("photo") ? None : null);
            On(0x0259, Kind.B, r =>
            {
                var u = User(r, true);
                u.Name = Text(Encoding.Unicode, r.P, 8, 24);
                u.Blobs["online enroll"] = Slice(r.P, 32, 1);
                return None;
            });
            On(0x025A, Kind.B, r =>
            {
                var u = User(r, true);
                u.Privilege = r.P[9];
                Assemble(u.Blobs, "fp image", U16(r.P, 10), Slice(r.P, 14, U16(r.P, 12)));
                return None;
            });
        }

        static UserData User(Request r, bool create = false)
        {
            return r.M.User(U64(r.P, 0), create) ?? throw new InvalidOperationException("no user " + U64(r.P, 0));
        }

        static byte[] Set(Request r, string key, byte[] value)
        {
            r.M.Settings[Prefix + key] = value;
            return None;
        }

        static byte[] Get(Request r, string key, int size)
        {
            return r.M.Setting(Prefix + key) ?? new byte[size];
        }

        static int LongSize(uint index)
        {
            int size;
            return LongParams.TryGetValue((int)index, out size) ? size : 0;
        }

        // Status counters: users, password users, fingerprint users, card users, managers (u16 each); management,
        // access, attendance, exception records and faces (u32 each).
        static byte[] Status(Request r)
        {
            var u = r.M.Users.Values;
            var counts = new[] { u.Count, u.Count(x => x.Password.Length > 0), u.Count(x => x.Fingers.Any(f => f != null)),
                u.Count(x => x.Card != 0), u.Count(x => x.Privilege != 0) };
            return Concat(Concat(counts.Select(c => BitConverter.GetBytes((ushort)c)).ToArray()),
                BitConverter.GetBytes(r.M.LogsOf(LogKind.Management).Count), BitConverter.GetBytes(0),
                BitConverter.GetBytes(r.M.LogsOf(LogKind.Attendance).Count), BitConverter.GetBytes(r.M.LogsOf(LogKind.Exception).Count),
                BitConverter.GetBytes(u.Count(x => x.Blobs.ContainsKey("face"))));
        }

        #region Logs
        static LogKind LogKindOf(int type)
        {
            return type == 0 ? LogKind.Management : type == 1 ? LogKind.Attendance : type == 2 ? LogKind.Exception : (LogKind)(-1);
        }

        // int32 first and last position (inclusive) of the records that match, -1 and -1 for none.
        static byte[] Positions(List<LogRecord> logs, Predicate<LogRecord> match)
        {
            int first = logs.FindIndex(match), last = logs.FindLastIndex(match);
            return Concat(BitConverter.GetBytes(first), BitConverter.GetBytes(first < 0 ? -1 : last));
        }

        // UP_LOG_DATA: u32 start, u32 end (inclusive), type, clear flag; at most 100 records. The clear flag marks
        // every record up to end as read (the device's "new records" begin after it).
        static byte[] LogData(Request r)
        {
            var logs = r.M.LogsOf(LogKindOf(r.P[8]));
            uint start = U32(r.P, 0), end = U32(r.P, 4);
            if (start > end || end >= logs.Count || end - start >= 100) return null;
            var records = logs.GetRange((int)start, (int)(end - start + 1)).Select(x => PackLog(x, r.M.DN)).ToArray();
            if (r.P[9] == 1) for (int i = 0; i <= end; i++) logs[i].Read = true;
            return Concat(records);
        }

        // Management record 28 bytes; attendance / exception 16 bytes (DIN, then packed bits).
        public static byte[] PackLog(LogRecord x, int dn)
        {
            DateTime t = x.Time;
            if (x.Kind == LogKind.Management)
                return Concat(BitConverter.GetBytes(x.DIN), BitConverter.GetBytes(x.ManagerDIN), BitConverter.GetBytes((ushort)dn),
                    new[] { (byte)x.Verify, (byte)x.Action, (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second, (byte)0, (byte)0 });
            ulong v = (ulong)(t.Year - 2000) | (ulong)t.Month << 7 | (ulong)t.Day << 11 | (ulong)(x.Action & 15) << 16
                | (ulong)(x.Verify & 31) << 20 | (ulong)(dn & 0x3FFF) << 33 | (ulong)t.Hour << 47 | (ulong)t.Minute << 52 | (ulong)t.Second << 58;
            return Concat(BitConverter.GetBytes(x.DIN), BitConverter.GetBytes(v));
        }
        #endregion

        #region User records
        // 12-byte user info: u16 enable b0 / role b1-5 / group b6-15, u16 access zone / attendance type, u16 start date,
        // u16 start time, u16 end date, u16 end time. A new user is valid from 2000-01-01 to 2099-12-31.
        static byte[] Info(UserData u)
        {
            byte[] info = (byte[])Blob(u, "info", 12).Clone();
            if (!u.Blobs.ContainsKey("info"))
            {
                Put(info, 4, BitConverter.GetBytes((ushort)(0 | 1 << 7 | 1 << 11)));
                Put(info, 8, BitConverter.GetBytes((ushort)(99 | 12 << 7 | 31 << 11)));
            }
            int w = (U16(info, 0) & 0xFFC0) | (u.Enable ? 1 : 0) | (u.Privilege & 31) << 1;
            Put(info, 0, BitConverter.GetBytes((ushort)w));
            return info;
        }

        static void SetInfo(UserData u, byte[] info)
        {
            u.Blobs["info"] = info;
            u.Enable = (info[0] & 1) != 0;
            u.Privilege = info[0] >> 1 & 31;
        }

        static int EnrollType(UserData u)
        {
            int type = 0;
            for (int i = 0; i < 10; i++) if (u.Fingers[i] != null) type |= 1 << i;
            return type | (u.Password.Length > 0 ? 1 << 10 : 0) | (u.Card != 0 ? 1 << 11 : 0);
        }

        // User-list record: DIN u64, enroll type u16, privilege u8, spare.
        static byte[] ListRecord(UserData u)
        {
            return Concat(BitConverter.GetBytes(u.DIN), BitConverter.GetBytes((ushort)EnrollType(u)), new[] { (byte)u.Privilege, (byte)0 });
        }

        // 5136-byte user record: 0 DIN, 8 u16 x10 finger present, 28 password, 36 card, 40 name, 64 comment,
        // 100 user info, 112 reserved, 116 ten 502-byte templates.
        public static byte[] EnrollRecord(UserData u)
        {
            var b = new byte[5136];
            Put(b, 0, BitConverter.GetBytes(u.DIN));
            for (int i = 0, n = 0; i < 10; i++)
            {
                if (u.Fingers[i] == null) continue;
                Put(b, 8 + 2 * i, BitConverter.GetBytes((ushort)++n));
                Put(b, 116 + 502 * i, u.Fingers[i]);
            }
            Put(b, 28, Fit(Encoding.ASCII.GetBytes(u.Password), 8));
            Put(b, 36, BitConverter.GetBytes(u.Card));
            Put(b, 40, Fit(Encoding.Unicode.GetBytes(u.Name), 24));
            Put(b, 64, Blob(u, "comment", 36));
            Put(b, 100, Info(u));
            Put(b, 112, Blob(u, "reserved", 4));
            return b;
        }

        static void StoreRecord(UserData u, byte[] b)
        {
            for (int i = 0; i < 10; i++) u.Fingers[i] = U16(b, 8 + 2 * i) != 0 ? Slice(b, 116 + 502 * i, 502) : null;
            u.Password = Text(Encoding.ASCII, b, 28, 8);
            u.Card = U32(b, 36);
            u.Name = Text(Encoding.Unicode, b, 40, 24);
            u.Blobs["comment"] = Slice(b, 64, 36);
            SetInfo(u, Slice(b, 100, 12));
            u.Blobs["reserved"] = Slice(b, 112, 4);
        }

        static byte[] Blob(UserData u, string key, int size)
        {
            byte[] value;
            return u.Blobs.TryGetValue(key, out value) ? value : new byte[size];
        }
        #endregion

        #region Bytes
        static void Assemble(Dictionary<string, byte[]> store, string key, int offset, byte[] part)
        {
            byte[] old;
            if (!store.TryGetValue(key, out old)) old = None;
            var all = new byte[Math.Max(old.Length, offset + part.Length)];
            Put(all, 0, old);
            Put(all, offset, part);
            store[key] = all;
        }

        static string Text(Encoding encoding, byte[] b, int at, int n)
        {
            return encoding.GetString(b, at, n).Split('\0')[0];
        }

        static byte[] Fit(byte[] b, int size)
        {
            var r = new byte[size];
            Array.Copy(b, r, Math.Min(b.Length, size));
            return r;
        }

        static byte[] Concat(params byte[][] parts)
        {
            var s = new MemoryStream();
            foreach (byte[] p in parts) s.Write(p, 0, p.Length);
            return s.ToArray();
        }

        static byte[] Slice(byte[] b, int at, int n)
        {
            var r = new byte[n];
            Array.Copy(b, at, r, 0, n);
            return r;
        }

        static void Put(byte[] dst, int at, byte[] src)
        {
            Array.Copy(src, 0, dst, at, src.Length);
        }

        static ushort Sum(byte[] b, int n)
        {
            ushort s = 0;
            for (int i = 0; i < n; i++) s += b[i];
            return s;
        }

        static ushort U16(byte[] b, int at) { return BitConverter.ToUInt16(b, at); }
        static uint U32(byte[] b, int at) { return BitConverter.ToUInt32(b, at); }
        static int I32(byte[] b, int at) { return BitConverter.ToInt32(b, at); }
        static ulong U64(byte[] b, int at) { return BitConverter.ToUInt64(b, at); }
        #endregion
    }
}
