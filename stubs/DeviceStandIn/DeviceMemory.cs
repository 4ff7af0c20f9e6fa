// Device stand-in: the memory of the simulated terminal, shared by every protocol it speaks. What a job sets is
// kept here and read back from here; records come from the --records file and from what the jobs do.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DeviceStandIn
{
    class UserData
    {
        public ulong DIN;
        public string Name = "";
        public string Password = "";
        public uint Card;
        public byte[][] Fingers = new byte[10][];
        public int Privilege;
        public bool Enable = true;
        // Other per-user data a protocol keeps as it was sent (extended info, access control, face, photo...).
        public Dictionary<string, byte[]> Blobs = new Dictionary<string, byte[]>();
    }

    enum LogKind { Attendance, Management, Exception }

    class LogRecord
    {
        public LogKind Kind;
        public ulong DIN;
        public ulong ManagerDIN;
        public DateTime Time;
        public int Verify;
        public int Action;
        public bool Read;   // already downloaded ("new" records are the unread ones)
    }

    class DeviceMemory
    {
        public readonly object Sync = new object();
        public string Password = "0";
        public int Model;
        public int DN = 1;
        public bool Enabled = true;
        public TimeSpan ClockOffset = TimeSpan.Zero;
        public readonly SortedDictionary<ulong, UserData> Users = new SortedDictionary<ulong, UserData>();
        public readonly List<LogRecord> Logs = new List<LogRecord>();
        // Device settings a protocol keeps as they were sent, by a key of its own (command and index).
        public readonly Dictionary<string, byte[]> Settings = new Dictionary<string, byte[]>();

        public DateTime Now
        {
            get { return DateTime.Now + ClockOffset; }
            set { ClockOffset = value - DateTime.Now; }
        }

        public UserData User(ulong din, bool create)
        {
            UserData user;
            if (!Users.TryGetValue(din, out user) && create)
            {
                user = new UserData { DIN = din };
                Users[din] = user;
            }
            return user;
        }

        public List<LogRecord> LogsOf(LogKind kind)
        {
            return Logs.FindAll(r => r.Kind == kind);
        }

        public byte[] Setting(string key)
        {
            byte[] value;
            return Settings.TryGetValue(key, out value) ? value : null;
        }

        // Records file: one record a line, "A|M|E DIN yyyy-MM-ddTHH:mm:ss verify action [managerDIN]"
        // (A attendance, M management, E exception), or a user "U DIN NAME [PASSWORD [CARD]]"; '#' starts a comment.
        public void LoadRecords(string path)
        {
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f[0] == "U")
                {
                    UserData user = User(ulong.Parse(f[1]), true);
                    user.Name = f[2];
                    user.Password = f.Length > 3 ? f[3] : "";
                    user.Card = f.Length > 4 ? uint.Parse(f[4]) : 0;
                    continue;
                }
                var record = new LogRecord
                {
                    Kind = f[0] == "M" ? LogKind.Management : f[0] == "E" ? LogKind.Exception : LogKind.Attendance,
                    DIN = ulong.Parse(f[1]),
                    Time = DateTime.ParseExact(f[2], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                    Verify = int.Parse(f[3]),
                    Action = int.Parse(f[4]),
                    ManagerDIN = f.Length > 5 ? ulong.Parse(f[5]) : 0
                };
                Logs.Add(record);
            }
        }
    }
}
