// Device stand-in: a plain simulator of a Velnoro fingerprint / attendance terminal, for the tests and the
// example. It is not a device and not the maker's firmware: it keeps a device memory (DeviceMemory.cs) and
// answers each protocol (one file each) from it on 127.0.0.1.
//
// mono DeviceStandIn.exe [--zd2911 UDPPORT] [--zd3000 TCPPORT] [--zd100 TCPPORT] [--password PW] [--model CODE]
//                        [--dn N] [--records FILE] [--p2p-server UDPPORT --serial SN] [--p2p-lookup TCPPORT]
// A port of 0 takes a free one. For each protocol it prints "<name> <port>", then "ready".
// Lines on standard input are commands to the stand-in ("quit", and what the protocol files register).
using System;
using System.Collections.Generic;

namespace DeviceStandIn
{
    static class Program
    {
        // Commands read from standard input, by first word; protocols add theirs.
        public static readonly Dictionary<string, Action<DeviceMemory, string[]>> Commands =
            new Dictionary<string, Action<DeviceMemory, string[]>>(StringComparer.OrdinalIgnoreCase);

        static int Main(string[] args)
        {
            Zd2911Push.Register();
            var memory = new DeviceMemory();
            var started = new List<string>();
            int zd2911 = 0;
            string serial = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--password": memory.Password = value; break;
                    case "--model": memory.Model = (int)ParseNumber(value); break;
                    case "--dn": memory.DN = (int)ParseNumber(value); break;
                    case "--records": memory.LoadRecords(value); break;
                    case "--zd2911": started.Add("zd2911 " + (zd2911 = Zd2911Device.Start(memory, int.Parse(value)))); break;
                    case "--zd3000": started.Add("zd3000 " + Zd3000Device.Start(memory, int.Parse(value))); break;
                    case "--zd100": started.Add("zd100 " + Zd100Device.Start(memory, int.Parse(value))); break;
                    case "--serial": serial = value; break;
                    case "--p2p-server": started.Add("p2p-server " + P2pServer.Start(int.Parse(value))); break;
                    case "--p2p-lookup": started.Add("p2p-lookup " + P2pLookup.Start(int.Parse(value))); break;
                    default:
                        Console.Error.WriteLine("unknown argument " + args[i]);
                        return 2;
                }
            }
            if (serial != null) P2pServer.Register(serial, zd2911);   // the device's ZD2911 socket, under its serial number
            foreach (string line in started) Console.WriteLine(line);
            Console.WriteLine("ready");
            Console.Out.Flush();

            string input;
            while ((input = Console.ReadLine()) != null)
            {
                string[] words = input.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                Action<DeviceMemory, string[]> command;
                if (Commands.TryGetValue(words[0], out command))
                {
                    try
                    {
                        command(memory, words);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("error " + e.Message);
                    }
                }
                else Console.WriteLine("error unknown command " + words[0]);
                Console.Out.Flush();
            }
            return 0;
        }

        public static long ParseNumber(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? Convert.ToInt64(text.Substring(2), 16) : long.Parse(text);
        }
    }
}
