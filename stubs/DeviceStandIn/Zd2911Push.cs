// Device stand-in: what a simulated ZD2911 terminal sends over UDP on its own. It is not the device: it pushes the
// attendance records held in DeviceMemory.Logs to a real-time listener, and in server mode talks to a server
// socket (notify, enroll request) and answers the server's frames, keeping what it is sent in DeviceMemory.
// Server frames: [0..3] check code SimGen(S, key), [4..5] 0x02C9, [6..7] command, [L-4..L-1] S = byte sum of 8..L-5.
// Commands on standard input, one line of answer each:
//   push HOST PORT [HEX]   each attendance record as the 24-byte packet (+ the HEX bytes: an 8-byte serial or a
//                          6-byte MAC), then up to 4 s for the answers: "pushed N answers PREFIX..." (the prefix of
//                          each answer that carries a sent packet back)
//   server HOST PORT KEY MAC VERSION   opens the device's socket towards that server: "server LOCALPORT"
//   notify | enroll-request PIN        sends that packet to the server: "sent notify" | "sent enroll-request"
//   report time|power|message|firmware|user DIN   what the server sent, as memory keeps it
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    static class Zd2911Push
    {
        const uint GLogPrefix = 2012071004, NotifyPrefix = 1985021618, ProductMark = 1989071000, FlashSign = 538051329;
        const ushort Head = 0x02C9;
        const int UserHeader = 116, TemplateLength = 502;

        static UdpClient device;
        static IPEndPoint server;
        static uint key;
        static byte[] mac;

        public static void Register()
        {
            Program.Commands["push"] = Push;
            Program.Commands["server"] = Server;
            Program.Commands["notify"] = (memory, words) => Send("notify", Notify(memory));
            Program.Commands["enroll-request"] = (memory, words) => Send("enroll-request", Frame(0x0100, 54,
                Join(mac, Encoding.Unicode.GetBytes(words[1]))));
            Program.Commands["report"] = Report;
        }

        static void Push(DeviceMemory memory, string[] words)
        {
            byte[] extra = words.Length > 3 ? Hex(words[3]) : new byte[0];
            var sent = new List<byte[]>();
            lock (memory.Sync)
                foreach (LogRecord record in memory.LogsOf(LogKind.Attendance))
                    sent.Add(Join(RecordPacket(record, memory.DN), extra));
            var answers = new StringBuilder();
            int count = 0;
            using (var udp = new UdpClient(0))
            {
                var to = new IPEndPoint(IPAddress.Parse(words[1]), int.Parse(words[2]));
                foreach (byte[] packet in sent) udp.Send(packet, packet.Length, to);
                DateTime end = DateTime.Now.AddSeconds(4);
                while (count < sent.Count && DateTime.Now < end)
                {
                    udp.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds);
                    IPEndPoint from = null;
                    byte[] answer;
                    try { answer = udp.Receive(ref from); }
                    catch (SocketException) { break; }
                    if (!sent.Exists(p => Echoes(answer, p))) continue;
                    answers.Append(" ").Append(BitConverter.ToUInt32(answer, 0));
                    count++;
                }
            }
            Console.WriteLine("pushed " + sent.Count + " answers" + answers);
        }

        // The real-time packet: prefix, byte sum of 8..23, DIN, the packed attendance log.
        static byte[] RecordPacket(LogRecord r, int dn)
        {
            DateTime t = r.Time;
            ulong log = (ulong)(t.Year - 2000) | (ulong)t.Month << 7 | (ulong)t.Day << 11 | (ulong)r.Action << 16
                | (ulong)r.Verify << 20 | (ulong)dn << 33 | (ulong)t.Hour << 47 | (ulong)t.Minute << 52 | (ulong)t.Second << 58;
            var packet = new byte[24];
            BitConverter.GetBytes(GLogPrefix).CopyTo(packet, 0);
            BitConverter.GetBytes(r.DIN).CopyTo(packet, 8);
            BitConverter.GetBytes(log).CopyTo(packet, 16);
            BitConverter.GetBytes(Sum(packet, 8, 16)).CopyTo(packet, 4);
            return packet;
        }

        static bool Echoes(byte[] answer, byte[] packet)
        {
            if (answer.Length != packet.Length) return false;
            for (int i = 4; i < packet.Length; i++)
                if (answer[i] != packet[i]) return false;
            return true;
        }

        static void Server(DeviceMemory memory, string[] words)
        {
            if (device != null) device.Close();
            server = new IPEndPoint(IPAddress.Parse(words[1]), int.Parse(words[2]));
            key = (uint)Program.ParseNumber(words[3]);
            mac = Hex(words[4]);
            lock (memory.Sync) memory.Settings["udp.version"] = Encoding.ASCII.GetBytes(words[5]);
            var udp = device = new UdpClient(0);
            new Thread(() => Serve(memory, udp)) { IsBackground = true }.Start();
            Console.WriteLine("server " + ((IPEndPoint)udp.Client.LocalEndPoint).Port);
        }

        static byte[] Notify(DeviceMemory memory)
        {
            var packet = new byte[16];
            BitConverter.GetBytes(NotifyPrefix).CopyTo(packet, 0);
            mac.CopyTo(packet, 8);
            BitConverter.GetBytes((ushort)memory.DN).CopyTo(packet, 14);
            return packet;
        }

        static void Send(string name, byte[] packet)
        {
            device.Send(packet, packet.Length, server);
            Console.WriteLine("sent " + name);
        }

        // The device side of the server socket: checks each frame, keeps what it carries, answers the requests.
        static void Serve(DeviceMemory memory, UdpClient udp)
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] f = udp.Receive(ref from);
                    if (f.Length < 12 || BitConverter.ToUInt16(f, 4) != Head
                        || SimGen(Sum(f, 8, f.Length - 12), key) != BitConverter.ToUInt32(f, 0)) continue;
                    byte[] reply;
                    lock (memory.Sync) reply = Answer(memory, f);
                    if (reply != null) udp.Send(reply, reply.Length, from);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        static byte[] Answer(DeviceMemory memory, byte[] f)
        {
            switch (BitConverter.ToUInt16(f, 6))
            {
                case 0x0112: return Frame(0x0112, 22, memory.Setting("udp.version"));
                case 0x0107: return Frame(0x0107, 180, memory.Setting("udp.product") ?? Product(memory));
                case 0x0108: memory.Settings["udp.product"] = Slice(f, 8, 168); break;
                case 0x0105: memory.Now = new DateTime(2000 + f[8], f[9], f[10], f[11], f[12], f[13]); break;
                case 0x0104: memory.Settings["udp.power"] = Slice(f, 8, 1); break;
                case 0x0103: memory.Settings["udp.message"] = Slice(f, 8, 840); break;
                case 0x0101: Enroll(memory, f); break;
                case 0x0102: return Firmware(memory, f);
            }
            return null;
        }

        // The flash product information before a server sets it: its marks and the model.
        static byte[] Product(DeviceMemory memory)
        {
            var product = new byte[168];
            BitConverter.GetBytes(ProductMark).CopyTo(product, 0);
            BitConverter.GetBytes(FlashSign).CopyTo(product, 4);
            product[8] = (byte)memory.Model;
            return product;
        }

        // One finger of a user: the 116-byte user header, then the template up to the count and index bytes (the
        // 628-byte frame holds 498 of its 502 bytes), [L-6] finger count, [L-5] index among the user's fingers.
        static void Enroll(DeviceMemory memory, byte[] f)
        {
            UserData user = memory.User(BitConverter.ToUInt64(f, 8), true);
            user.Password = Encoding.ASCII.GetString(f, 36, 8).TrimEnd('\0');
            user.Card = BitConverter.ToUInt32(f, 44);
            user.Name = Encoding.Unicode.GetString(f, 48, 24).TrimEnd('\0');
            ushort info = BitConverter.ToUInt16(f, 108);
            user.Enable = (info & 1) != 0;
            user.Privilege = (info >> 1) & 0x1F;
            user.Blobs["udp.enroll"] = Slice(f, 8, UserHeader);
            int index = f[f.Length - 5];
            for (int i = 0; i < 10; i++)
            {
                if (BitConverter.ToUInt16(f, 16 + 2 * i) != index + 1) continue;
                user.Fingers[i] = new byte[TemplateLength];
                Array.Copy(f, 8 + UserHeader, user.Fingers[i], 0, f.Length - 14 - UserHeader);
            }
        }

        // A firmware chunk: [8] first file length, [12] second file length, [16] position, [20] length, [24] data;
        // the answer (0x0106) carries the MAC and the position received.
        static byte[] Firmware(DeviceMemory memory, byte[] f)
        {
            int total = (int)(BitConverter.ToUInt32(f, 8) + BitConverter.ToUInt32(f, 12));
            int position = BitConverter.ToInt32(f, 16);
            byte[] image = memory.Setting("udp.firmware");
            if (position == 0 || image == null || image.Length != total)
                image = memory.Settings["udp.firmware"] = new byte[total];
            Array.Copy(f, 24, image, position, BitConverter.ToInt32(f, 20));
            return Frame(0x0106, 22, Join(mac, BitConverter.GetBytes(position)));
        }

        static void Report(DeviceMemory memory, string[] words)
        {
            string line;
            lock (memory.Sync)
            {
                switch (words[1])
                {
                    case "time": line = memory.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); break;
                    case "power": line = memory.Setting("udp.power")[0].ToString(); break;
                    case "message":
                        byte[] m = memory.Setting("udp.message");
                        line = MessageTime(m, 6) + " " + MessageTime(m, 11) + " " + Encoding.Unicode.GetString(m, 24, 60).TrimEnd('\0');
                        break;
                    case "firmware":
                        byte[] image = memory.Setting("udp.firmware");
                        using (var md5 = MD5.Create())
                            line = image.Length + " " + BitConverter.ToString(md5.ComputeHash(image)).Replace("-", "");
                        break;
                    case "user":
                        UserData user = memory.User(ulong.Parse(words[2]), false);
                        line = user.DIN + " " + user.Name + " " + user.Password + " " + user.Privilege;
                        for (int i = 0; i < 10; i++)
                            if (user.Fingers[i] != null) line += " " + i + ":" + Sum(user.Fingers[i], 0, TemplateLength);
                        break;
                    default: line = "unknown"; break;
                }
            }
            Console.WriteLine(words[1] + " " + line);
        }

        static string MessageTime(byte[] m, int at)
        {
            return new DateTime(2000 + m[at], m[at + 1], m[at + 2], m[at + 3], m[at + 4], 0).ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
        }

        static byte[] Frame(ushort command, int length, byte[] payload)
        {
            var f = new byte[length];
            Array.Copy(payload, 0, f, 8, Math.Min(payload.Length, length - 12));
            uint sum = Sum(f, 8, length - 12);
            BitConverter.GetBytes(SimGen(sum, key)).CopyTo(f, 0);
            BitConverter.GetBytes(Head).CopyTo(f, 4);
            BitConverter.GetBytes(command).CopyTo(f, 6);
            BitConverter.GetBytes(sum).CopyTo(f, length - 4);
            return f;
        }

        // The frames' check code, as the library computes it.
        static uint SimGen(uint x, uint initKey)
        {
            uint g = x ^ initKey, e = g & 0xFFFF, b = g >> 16;
            g = ((e * e * e + b * b) & 0xFFFF0000) | ((e * e + b * b * b) & 0x0000FFFF);
            return g % (100000000 - 10000000) + 10000000;
        }

        static uint Sum(byte[] data, int start, int count)
        {
            uint sum = 0;
            for (int i = start; i < start + count; i++) sum += data[i];
            return sum;
        }

        static byte[] Slice(byte[] data, int start, int count)
        {
            var part = new byte[count];
            Array.Copy(data, start, part, 0, count);
            return part;
        }

        static byte[] Join(byte[] a, byte[] b)
        {
            var joined = new byte[a.Length + b.Length];
            a.CopyTo(joined, 0);
            b.CopyTo(joined, a.Length);
            return joined;
        }

        static byte[] Hex(string text)
        {
            text = text.Replace("-", "");
            var bytes = new byte[text.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(text.Substring(2 * i, 2), 16);
            return bytes;
        }
    }
}
