// Velnoro.Devices example: connects to a terminal, prints its firmware version, clock, users and attendance
// records, then closes.
//
//   mono Velnoro.Devices.Example.exe MODEL ADDRESS PORT PASSWORD
//
// MODEL is the ConnectionModel (5 = ZD2911 over UDP; 0/1/2 = ZD100/ZD101, 3 = ZD2910, 4 = ZD3000 over TCP).
using System;
using System.Collections.Generic;
using System.IO;
using Velnoro.Devices;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.Error.WriteLine("usage: Velnoro.Devices.Example MODEL ADDRESS PORT PASSWORD");
            return 2;
        }
        TextWriter output = Console.Out;
        Console.SetOut(TextWriter.Null);   // the library writes its protocol traces to the console
        var device = new Device
        {
            ConnectionModel = int.Parse(args[0]),
            CommunicationType = CommunicationType.Tcp,
            IpAddress = args[1],
            IpPort = int.Parse(args[2]),
            Password = args[3],
            DN = 1
        };
        DeviceConnection connection = DeviceConnection.CreateConnection(ref device);
        if (connection == null || connection.Open() <= 0)
        {
            output.WriteLine("cannot connect to {0}:{1}", args[1], args[2]);
            return 1;
        }
        try
        {
            // The ZD2911 reads its firmware version as long parameter 63; the other families ignore the index.
            object extra = Zd2911Utils.DeviceFirmwareVersion;
            output.WriteLine("firmware: {0}", connection.GetProperty(DeviceProperty.FirmwareVersion, null, ref device, ref extra) ? extra : "?");
            extra = null;
            output.WriteLine("device time: {0:yyyy-MM-dd HH:mm:ss}", connection.GetProperty(DeviceProperty.DeviceTime, null, ref device, ref extra) ? extra : "?");

            extra = null;
            var users = connection.GetProperty(DeviceProperty.Enrolls, 0UL, ref device, ref extra) ? (List<User>)extra : new List<User>();
            output.WriteLine("users: {0}", users.Count);
            foreach (User listed in users)
            {
                User user = listed;
                connection.GetProperty(UserProperty.UserName, false, ref user, ref extra);
                output.WriteLine("  {0,-6} {1,-12} {2}", user.DIN, user.UserName, device.ConnectionModel == 5
                    ? Kinds(listed.Enrolls[0].EnrollType) : string.Join(" ", listed.Enrolls.ConvertAll(e => e.EnrollType.ToString())));
            }

            // All records: the ZD2911 takes {new only, mark read} and a date range, the others a "new only" flag.
            object which = device.ConnectionModel == 5 ? (object)new List<bool> { false, false } : false;
            extra = new List<DateTime> { new DateTime(2000, 1, 1), new DateTime(2099, 12, 31) };
            var records = connection.GetProperty(DeviceProperty.AttRecords, which, ref device, ref extra) ? (List<Record>)extra : new List<Record>();
            output.WriteLine("attendance records: {0}", records.Count);
            foreach (Record record in records)
                output.WriteLine("  {0:yyyy-MM-dd HH:mm:ss}  DIN {1,-6} verify {2}  action {3}", record.Clock, record.DIN, record.Verify, record.Action);
        }
        finally
        {
            connection.Close();
        }
        return 0;
    }

    // ZD2911 enroll types are bits: fingers 0-9, password (bit 10), card (bit 11); the other families list one type an enroll.
    static string Kinds(EnrollType type)
    {
        var kinds = new List<string>();
        for (int i = 0; i < 10; i++)
            if (((int)type >> i & 1) != 0) kinds.Add("finger" + i);
        if (((int)type >> 10 & 1) != 0) kinds.Add("password");
        if (((int)type >> 11 & 1) != 0) kinds.Add("card");
        return string.Join(" ", kinds);
    }
}
