/*
 * Launches DeviceStandIn.exe through mono with the given arguments and blocks until it prints
 * ready, recording each earlier two-word name and port line in Ports so tests can connect to the
 * announced ports. Command then exchanges one line each way over stdin and stdout, and Dispose
 * asks the process to quit before killing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Velnoro.Devices.Tests
{
    // Starts the device stand-in (stubs/DeviceStandIn) under Mono for one test and ends it afterwards.
    sealed class StandIn : IDisposable
    {
        static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../../stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe"));

        readonly Process process;
        public readonly Dictionary<string, int> Ports = new Dictionary<string, int>();

        public StandIn(string arguments)
        {
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            process = Process.Start(info);
            string line;
            // Lines of exactly two words are taken as a name and a port, and a non-numeric port
            // throws; a null line means stdout closed before ready.
            while ((line = process.StandardOutput.ReadLine()) != null && line != "ready")
            {
                string[] words = line.Split(' ');
                if (words.Length == 2) Ports[words[0]] = int.Parse(words[1]);
            }
            if (line == null) throw new InvalidOperationException("the stand-in did not start");
        }

        // Sends a command line to the stand-in and returns the line it answers.
        public string Command(string line)
        {
            process.StandardInput.WriteLine(line);
            // Flush pushes the line out before the blocking ReadLine waits for its one-line
            // answer.
            process.StandardInput.Flush();
            return process.StandardOutput.ReadLine();
        }

        public static Device Device(int model, int port, string password = "0")
        {
            return new Device
            {
                ConnectionModel = model,
                CommunicationType = CommunicationType.Tcp,
                IpAddress = "127.0.0.1",
                IpPort = port,
                Password = password,
                DN = 1
            };
        }

        public void Dispose()
        {
            try
            {
                process.StandardInput.WriteLine("quit");
                process.StandardInput.Flush();
                // After three seconds without exit the process is killed; errors here, such as
                // writing to a process that already exited, are swallowed so the handle is still
                // disposed.
                if (!process.WaitForExit(3000)) process.Kill();
            }
            catch (Exception)
            {
            }
            process.Dispose();
        }
    }
}
