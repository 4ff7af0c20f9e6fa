// P2P server lookup stand-in: a plain HTTP simulator of the web service that P2pUtils asks for the P2P server when the
// server address is "AUTO"; it is not the maker's service. It listens on 127.0.0.1 (--p2p-lookup PORT) and is reached
// as an HTTP proxy (http_proxy=http://127.0.0.1:PORT), so the code's own address stays as it is.
//
// Request: GET http://p2p.example/api/p2pserverip/HEX, HEX = uppercase hex of DES-CBC(key = IV = the code's
// WebEncryptKey) of "60D2B9" + the serial number. Answer for a device registered with the P2P server stand-in:
// 200, body "HEX" (quoted) = the same cipher of "NUMBER;SERVERIP;PORT;SERVERIP;PORT" (field 3, the transit server, is
// the one P2pUtils takes; both are the P2P server stand-in here). Anything else: 404.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    static class P2pLookup
    {
        const string Key = "CHANGEME";   // P2pUtils.WebEncryptKey
        const string Path = "/api/p2pserverip/";

        public static int Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => Serve(listener)) { IsBackground = true, Name = "p2p-lookup" }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static void Serve(TcpListener listener)
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Answer(client.GetStream());
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("p2p-lookup: " + e.Message);
                    }
                }
            }
        }

        static void Answer(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string[] request = (reader.ReadLine() ?? "").Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
            string body = null;
            int at = request.Length > 1 ? request[1].IndexOf(Path, StringComparison.Ordinal) : -1;
            if (request[0] == "GET" && at >= 0)
            {
                string number = Crypt(request[1].Substring(at + Path.Length), false);
                IPEndPoint server = P2pServer.Address;
                bool known;
                lock (P2pServer.Devices) known = P2pServer.Devices.ContainsKey(number);
                if (known && server != null)
                    body = "\"" + Crypt(string.Format("{0};{1};{2};{1};{2}", number, server.Address, server.Port), true) + "\"";
            }
            byte[] content = Encoding.ASCII.GetBytes(body ?? "not found");
            byte[] head = Encoding.ASCII.GetBytes(string.Format(
                "HTTP/1.1 {0}\r\nContent-Type: text/plain\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n",
                body != null ? "200 OK" : "404 Not Found", content.Length));
            stream.Write(head, 0, head.Length);
            stream.Write(content, 0, content.Length);
        }

        // DES-CBC with key = IV = Key, text as ASCII, cipher as uppercase hex.
        static string Crypt(string text, bool encrypt)
        {
            var des = new DESCryptoServiceProvider { Key = Encoding.ASCII.GetBytes(Key), IV = Encoding.ASCII.GetBytes(Key) };
            byte[] input = encrypt ? Encoding.ASCII.GetBytes(text) : new byte[text.Length / 2];
            for (int i = 0; !encrypt && i < input.Length; i++) input[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
            ICryptoTransform t = encrypt ? des.CreateEncryptor() : des.CreateDecryptor();
            byte[] output = t.TransformFinalBlock(input, 0, input.Length);
            return encrypt ? BitConverter.ToString(output).Replace("-", "") : Encoding.ASCII.GetString(output);
        }
    }
}
