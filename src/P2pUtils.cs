/*
 * Resolves a device's network endpoint through a UDP rendezvous server, so the caller can reach
 * the device directly or through a transit server. Static settings hold the server addresses and
 * ports, and each P2pUtils instance copies them when it is constructed. When the server is "AUTO",
 * GetServerIp asks an HTTP service which server to use, sending a DES-encrypted hex serial.
 * P2pConnectRequest sends a connect request to the server, sends connect packets to the two
 * endpoints the server returns, waits for the device to answer and writes the answering address
 * into the Device. If no usable answer arrives, it points the Device at the transit server
 * instead, and successful results can be cached per serial number in a static dictionary shared by
 * all instances.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace Velnoro.Devices
{
    /// <summary>
    /// p2p通讯服务
    /// </summary>
    public class P2pUtils
    {
        /// <summary>
        /// p2p服务器
        /// </summary>
        internal static string P2pServerIpAddress = "203.0.113.10";

        /// <summary>
        /// Fallback server that GetServerIp uses when the HTTP lookup is skipped or fails.
        /// SetP2pServerIpAddress updates it only with concrete addresses, never with "AUTO".
        /// </summary>
        internal static string DefaultServerIpAddress = "203.0.113.10";

        /// <summary>
        /// p2p服务器端口
        /// </summary>
        internal static int P2pServerPort = 5505;

        /// <summary>
        /// p2p中转服务器
        /// </summary>
        internal static string P2pTransitServerIpAddress = "203.0.113.10";

        /// <summary>
        /// p2p中转服务器端口
        /// </summary>
        internal static int P2pTransitServerPort = 5505;

        /// <summary>
        /// 启用P2P搜索结果缓存
        /// </summary>
        internal static bool EnableP2pResultCache = false;

        /// <summary>
        /// Every packet starts with an 8-byte header: a 4-byte message id (always 0 here) at offset
        /// 0, this head marker at offset 4 and a command code at offset 6. All of them are written
        /// with BitConverter in the machine's byte order, and replies whose marker differs are
        /// ignored.
        /// </summary>
        internal const ushort P2pHead = 0x398;
        internal const ushort P2pCmdInit = 1;
        internal const ushort P2pCmdInitSave = 2;
        internal const ushort P2pCmdNotify = 3;
        internal const ushort P2pCmdConnectRequest = 4;
        internal const ushort P2pCmdConnect = 5;
        internal const ushort P2pCmdReceiveConnectRequest = 6;
        internal const ushort P2pCmdTransitConnectRequest = 7;
        /// <summary>
        /// Also used as a byte offset. In a connect-request reply the 16 bytes at offset 8 hold two
        /// address-and-port pairs, and the second pair starts at offset 16.
        /// </summary>
        internal const int P2pGuidLength = 16;
        /// <summary>
        /// Fixed first three bytes of every 6-byte device number. GetP2pDeviceNumber parses it as
        /// hex, and GetAddress prepends it with the dashes removed.
        /// </summary>
        internal const string P2pDeviceNumberPre = "60-D2-B9";
        /// <summary>
        /// Default total wait in milliseconds, used by the one-argument P2pConnectRequest.
        /// </summary>
        internal const int P2pDefaultTimeout = 6000;

        /// <summary>
        /// Created on the first connect request and then kept, so later requests from this instance
        /// reuse the same local port.
        /// </summary>
        internal UdpClient P2pUdp;
        private const string AutoServer = "AUTO";
        /// <summary>
        /// CheckP2pResult treats cache entries older than this many seconds as expired.
        /// </summary>
        static double P2pResultTimeout = 50;
        /// <summary>
        /// Cache of resolved endpoints keyed by the upper-cased serial number. It is shared by all
        /// instances and created lazily by each method that uses it.
        /// </summary>
        static Dictionary<string, P2pResult> p2pDeviceList = null;
        /// <summary>
        /// Cache entry. Key repeats the dictionary key so that the purge in CheckP2pResult can find
        /// expired entries while walking the values.
        /// </summary>
        class P2pResult
        {
            private int _ipPort;
            /// <summary>
            /// 端口
            /// </summary>
            public int IpPort
            {
                get { return _ipPort; }
                set { _ipPort = value; }
            }
            private string _ipAddress;

            /// <summary>
            /// ip地址
            /// </summary>
            public string IpAddress
            {
                get { return _ipAddress; }
                set { _ipAddress = value; }
            }
            
            DateTime date;
            /// <summary>
            /// 时间
            /// </summary>
            public DateTime Date
            {
                get { return date; }
                set { date = value; }
            }
            string key;
            /// <summary>
            /// key
            /// </summary>
            public string Key
            {
                get { return key; }
                set { key = value; }
            }
        }
        /// <summary>
        /// Copies the current static settings, so later calls to the Set methods do not affect
        /// instances that already exist. The autoServer field is fixed from the static server
        /// address at the same moment.
        /// </summary>
        public P2pUtils() 
        {
            serverIp = P2pServerIpAddress;
            serverPort = P2pServerPort;
            transitServerIp = P2pTransitServerIpAddress;
            transitServerPort = P2pTransitServerPort;  
        }

        private const string WebEncryptKey = "CHANGEME";
        private const string P2pServerUrl = "http://p2p.example/api/p2pserverip/";

        /// <summary>
        /// 对字符串加密
        /// </summary>
        /// <param name="pToEncrypt"></param>
        /// <returns></returns>
        private static string Encrypt(string pToEncrypt)
        {
            return Encrypt(pToEncrypt, WebEncryptKey);
        }

        /// <summary>
        /// 对字符串加密
        /// </summary>
        /// <param name="pToEncrypt"></param>
        /// <returns></returns>
        private static string Encrypt(string pToEncrypt, string sKey)
        {
            // DES in the provider's default CBC mode with PKCS7 padding, using the key string's
            // ASCII bytes as both key and IV. DES needs exactly 8 key bytes, so a key of any other
            // length throws here.
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            des.Key = ASCIIEncoding.ASCII.GetBytes(sKey);
            des.IV = ASCIIEncoding.ASCII.GetBytes(sKey);
            // The plain text uses the platform default encoding, and Decrypt uses the same one to
            // get the string back.
            byte[] inputByteArray = Encoding.Default.GetBytes(pToEncrypt);
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            cs.FlushFinalBlock();
            StringBuilder ret = new StringBuilder();
            // Output is upper-case hex, two characters per byte. With padding, a 5-byte input
            // becomes 8 bytes and therefore 16 hex characters.
            foreach (byte b in ms.ToArray())
            {
                ret.AppendFormat("{0:X2}", b);
            }

            return ret.ToString();
        }

        /// <summary>
        /// 对字符串解密
        /// </summary>
        /// <param name="pToDecrypt"></param>
        /// <returns></returns>
        private static string Decrypt(string pToDecrypt)
        {
            return Decrypt(pToDecrypt, WebEncryptKey);
        }

        /// <summary>
        /// 对字符串解密
        /// </summary>
        /// <param name="pToDecrypt"></param>
        /// <returns></returns>
        private static string Decrypt(string pToDecrypt, string sKey)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            // Each pair of hex characters becomes one byte. An odd trailing character is dropped
            // by the integer division, and a non-hex pair makes Convert.ToInt32 throw.
            byte[] inputByteArray = new byte[pToDecrypt.Length / 2];

            //把字符串放进byte数组
            for (int x = 0; x < pToDecrypt.Length / 2; x++)
            {
                int i = (Convert.ToInt32(pToDecrypt.Substring(x * 2, 2), 16));
                inputByteArray[x] = (byte)i;
            }

            des.Key = ASCIIEncoding.ASCII.GetBytes(sKey);
            des.IV = ASCIIEncoding.ASCII.GetBytes(sKey);
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            // FlushFinalBlock checks and removes the padding, so input that Encrypt did not
            // produce with the same key usually throws here.
            cs.FlushFinalBlock();

            return Encoding.Default.GetString(ms.ToArray());
        }


        /// <summary>
        /// 字符串是否是Ip地址
        /// </summary>
        /// <param name="ipString"></param>
        /// <returns></returns>
        public static bool IsIpAddress(string ipString)
        {
            // Tests only the shape: four runs of one to three digits, anchored at both ends.
            // Strings that fail this test are resolved through DNS by the setters.
            return Regex.IsMatch(ipString, @"^[0-9]{1,3}.[0-9]{1,3}.[0-9]{1,3}.[0-9]{1,3}$");
        }

        /// <summary>
        /// 获取地址
        /// </summary>
        /// <param name="addr"></param>
        /// <returns></returns>
        internal static string GetAddress(string addr)
        {
            // Example: addr "a1b2c3" gives the prefix without dashes followed by "A1B2C3".
            // GetServerIp encrypts this serial.
            return string.Format("{0}{1}", P2pDeviceNumberPre.Replace("-", ""), addr.ToUpper());
        }

        /// <summary>
        /// 设置服务器地址
        /// </summary>
        /// <param name="ip"></param>
        public static void SetP2pServerIpAddress(string ip)
        {
            string ipAddress = ip;
            // "AUTO" in any case, and strings shaped like an IP address, are stored as given.
            // Anything else is looked up in DNS and the first returned address is used; any lookup
            // failure is rethrown as an Exception naming the input.
            if (ipAddress.ToUpper() != AutoServer && !IsIpAddress(ipAddress))
            {
                try
                {
                    IPHostEntry ipHost = Dns.GetHostEntry(ipAddress);
                    ipAddress = ipHost.AddressList[0].ToString();
                }
                catch
                {
                    throw new Exception(string.Format("Can not reach {0}.", ip));
                }
            }
            // The transit server follows the main server. Call SetP2pTransitServerIpAddress
            // afterwards to give it a different address.
            P2pServerIpAddress = ipAddress;
            //默认Ip地址
            P2pTransitServerIpAddress = ipAddress;
            // Keeping "AUTO" out of the default lets GetServerIp fall back to the last concrete
            // address.
            if(ipAddress.ToUpper()!=AutoServer)
                 DefaultServerIpAddress = ipAddress;
        }

        /// <summary>
        /// 设置服务器端口
        /// </summary>
        /// <param name="port"></param>
        public static void SetP2pServerPort(int port)
        {
            // Sets both ports, so a separate transit port must be set after this call.
            P2pServerPort = port;
            P2pTransitServerPort = port;
        }

        /// <summary>
        /// 设置中转服务器地址
        /// </summary>
        /// <param name="ip"></param>
        public static void SetP2pTransitServerIpAddress(string ip)
        {
            string ipAddress = ip;
            // Unlike the main server setter, this one does not accept "AUTO"; that value would be
            // sent to DNS.
            if (!IsIpAddress(ipAddress))
            {
                try
                {
                    IPHostEntry ipHost = Dns.GetHostEntry(ipAddress);
                    ipAddress = ipHost.AddressList[0].ToString();
                }
                catch
                {
                    throw new Exception(string.Format("Can not reach {0}.", ip));
                }
            }

            P2pTransitServerIpAddress = ipAddress;
        }

        /// <summary>
        /// 设置中转服务器端口
        /// </summary>
        /// <param name="port"></param>
        public static void SetP2pTransitServerPort(int port)
        {
            P2pTransitServerPort = port;
        }

        /// <summary>
        /// 发起连接P2P请求
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        internal bool P2pConnectRequest(Device device)
        {
            return P2pConnectRequest(device, P2pDefaultTimeout);
        }

        /// <summary>
        /// 设置P2P结果缓存
        /// </summary>
        /// <param name="cache"></param>
        public static void SetP2pResultCache(bool cache)
        {
            EnableP2pResultCache = cache;            
        }

        /// <summary>
        /// Replaces any existing entry for the key instead of throwing on a duplicate.
        /// </summary>
        private static void AddP2pDeviceList(string key, P2pResult result)
        {
            if(p2pDeviceList==null)
                 p2pDeviceList = new Dictionary<string, P2pResult>();
            if (p2pDeviceList.ContainsKey(key))
            {
                p2pDeviceList.Remove(key);
            }

            p2pDeviceList.Add(key, result);
        }

        /// <summary>
        /// Removes the cached endpoint for a key, so the next request for that serial goes to the
        /// server again.
        /// </summary>
        internal static void RemoveP2pDeviceList(string key)
        {
            if (p2pDeviceList == null)
                p2pDeviceList = new Dictionary<string, P2pResult>();
            if (p2pDeviceList.ContainsKey(key))
            {
                p2pDeviceList.Remove(key);
            }
        }

        /// <summary>
        /// 检查P2P结果，返回true则忽略后面得操作
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        static private bool CheckP2pResult(Device device)
        {
            if (p2pDeviceList == null)
                p2pDeviceList = new Dictionary<string, P2pResult>();
            // Returns true and fills the device's address and port only when a cached entry for
            // the upper-cased serial is no more than P2pResultTimeout seconds old.
            string key = device.SerialNumber.ToUpper();
            P2pResult p2pDevice = null;
            bool rs = false;
            if (p2pDeviceList.TryGetValue(key, out p2pDevice))
            {
                DateTime now = DateTime.Now;
                // An expired hit is removed, and only then is every other expired entry purged as
                // well. Keys are collected first because the dictionary cannot change while its
                // values are enumerated. Example: with a 50 s timeout, an entry stored 51 s ago is
                // dropped and the method returns false.
                if ((now - p2pDevice.Date).TotalSeconds > P2pResultTimeout)
                {
                    p2pDeviceList.Remove(key);
                    List<string> removeKeys = new List<string>();
                    foreach (var dev in p2pDeviceList.Values)
                    {
                        if ((now - dev.Date).TotalSeconds > P2pResultTimeout)
                            removeKeys.Add(dev.Key);
                    }
                    foreach (var rkey in removeKeys)
                    {
                        p2pDeviceList.Remove(rkey);
                    }
                }
                else
                {//返回缓存中得结果
                    device.IpAddress = p2pDevice.IpAddress;
                    device.IpPort = p2pDevice.IpPort;
                    return true;
                }
            }
            return rs;
        }

        /// <summary>
        /// Per-instance copies of the server settings. When autoServer is true, GetServerIp
        /// overwrites the two addresses on every request.
        /// </summary>
        private int serverPort = P2pServerPort;
        private string serverIp = P2pServerIpAddress;
        //服务器为AUTO时每次请求都按设备查询服务器(serverIp会被查询结果覆盖)
        private bool autoServer = P2pServerIpAddress.ToUpper() == AutoServer;

        private int transitServerPort = P2pTransitServerPort;
        private string transitServerIp = P2pTransitServerIpAddress;
        /// <summary>
        /// HTTP timeout in milliseconds for the server lookup.
        /// </summary>
        private int GetServerIpTimeout = 3000;  //3s超时时间

        private void GetServerIp(string p2pCode)
        {
            // Resets both servers first, so a failed or skipped lookup leaves them at
            // DefaultServerIpAddress rather than at a previous device's server.
            serverIp = DefaultServerIpAddress;
            transitServerIp = DefaultServerIpAddress;
            if (string.IsNullOrEmpty(p2pCode))
            {

            }
            else
            {
                // Any failure here is swallowed and the defaults stay. This includes network
                // errors, undecryptable data and a reply with fewer than four fields.
                try
                {
                    string p2pSerialNum = GetAddress(p2pCode);
                    // The serial is encrypted and sent as hex at the end of the URL path.
                    string getServerIpUrl = string.Format("{0}{1}", P2pServerUrl, Encrypt(p2pSerialNum));
                    HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(getServerIpUrl);
                    request.Method = "GET";
                    request.Timeout = GetServerIpTimeout;
                    HttpWebResponse rp = (HttpWebResponse)request.GetResponse();

                    using (Stream stream = rp.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.GetEncoding("utf-8")))
                        {
                            string p2pResult = reader.ReadToEnd();
                            // The body is treated as a quoted hex string: quotes are removed, then
                            // it is decrypted and split on ';'. The fourth field is used for both
                            // the rendezvous and the transit server.
                            string serverAddrString = Decrypt(p2pResult.Replace("\"", string.Empty));
                            string[] serverList = serverAddrString.Split(new char[] { ';' });
                            string ip = serverList[3]; //trans server
                            serverIp = ip;
                            transitServerIp = ip;
                        }
                    }

                }
                catch
                { }
            }
        }

        /// <summary>
        /// 发起连接P2P请求
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
         internal bool P2pConnectRequest(Device device, int timeout)
        {
            // Only P2P devices are handled; for any other device it returns false without touching
            // it.
            if (device.CommunicationType != CommunicationType.P2P) return false;

            IPAddress ip = IPAddress.Any;
            IPEndPoint local = new IPEndPoint(ip, 0);
            if (P2pUdp == null)
                P2pUdp = new UdpClient(local);
            IPEndPoint r = new IPEndPoint(IPAddress.Any, 0);
            // Each Receive waits at most 1.7 s. A receive timeout throws, and the catch block then
            // falls back to the transit server.
            P2pUdp.Client.ReceiveTimeout = 1700;
            P2pUdp.Client.SendTimeout = 2000;
            // With caching on, a fresh cached endpoint is used without any network traffic.
            if (EnableP2pResultCache)
            {
                if (CheckP2pResult(device))//check the result
                    return true;
            }
            if (autoServer)
            {
                // In AUTO mode the servers are looked up for this serial before the endpoints are
                // built. IPAddress.Parse throws if serverIp is not a literal address.
                GetServerIp(device.SerialNumber);
            }
            IPEndPoint server = new IPEndPoint(IPAddress.Parse(serverIp), serverPort);

            byte[] devNum = GetP2pDeviceNumber(device.SerialNumber);
            byte[] ipbytes = (P2pUdp.Client.LocalEndPoint as IPEndPoint).Address.GetAddressBytes();
            byte[] portbytes = BitConverter.GetBytes((P2pUdp.Client.LocalEndPoint as IPEndPoint).Port);
            // Connect request, 26 bytes: the header, then the device number at bytes 8 to 13, the
            // local IPv4 address at 14 to 17, the local port as a 4-byte int at 18 to 21 and the
            // checksum at 22 to 25.
            byte[] data = new byte[26];
            Array.Copy(devNum, 0, data, 8, 6);
            Array.Copy(ipbytes, 0, data, 14, 4);
            Array.Copy(portbytes, 0, data, 18, 4);

            // The checksum is the plain sum of the 14 bytes from offset 8 to 21, kept as a UInt32.
            UInt32 crc = 0;
            for (int i = 0; i < 14; ++i)
            {
                crc += data[8 + i];
            }

            UInt32 msgID = 0;
            Array.Copy(BitConverter.GetBytes(msgID), 0, data, 0, 4);
            Array.Copy(BitConverter.GetBytes(P2pHead), 0, data, 4, 2);
            Array.Copy(BitConverter.GetBytes(P2pCmdConnectRequest), 0, data, 6, 2);
            Array.Copy(BitConverter.GetBytes(crc), 0, data, 22, 4);

            DateTime beginTime = DateTime.Now;
            IPEndPoint transitServer = new IPEndPoint(IPAddress.Parse(transitServerIp), transitServerPort);

            // devUri and rspUri are set from the server's reply. isReSend allows one repeat of the
            // connect packet, and isReqSendDev allows one transit request.
            IPEndPoint devUri = null, rspUri = null;
            bool isReqSendDev = false, isReSend = false;
            bool rspConnSent = false, conSent = false;
            byte[] conn = null;
            // The request goes to the rendezvous server. The loop then handles the server's reply
            // and the device's answers on the same socket.
            P2pUdp.Send(data, data.Length, server);
            while (true)
            {
                try
                {
                    byte[] recData = P2pUdp.Receive(ref r);
                    // Only packets under 12 bytes check the elapsed time. They are skipped until
                    // more than timeout milliseconds have passed since the request; then the loop
                    // ends and the method returns true without setting the device's endpoint.
                    if (recData.Length < 12)
                    {
                        TimeSpan ts = DateTime.Now - beginTime;
                        if (ts.TotalMilliseconds > timeout)
                        {                            //message not confirmed
                            break;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    // Bytes 4-5 hold the head marker and bytes 6-7 the command.
                    ushort head = BitConverter.ToUInt16(recData, 4);
                    ushort cmd = BitConverter.ToUInt16(recData, 6);
                    if (head == P2pHead)
                    {
                        crc = 0;
                        UInt32 tempCrc = 0;
                        // rsp connect request
                        if (cmd == P2pCmdConnectRequest)
                        {
                            if (!conSent)
                                conSent = true;
                            // Server reply to the request: the 16 bytes at offset 8 hold two IPv4
                            // addresses, each followed by a 4-byte port. Their sum must equal the
                            // UInt32 at offset 24, so a valid reply is at least 28 bytes long.
                            for (int i = 0; i < P2pGuidLength; ++i)
                            {
                                crc += recData[8 + i];
                            }
                            tempCrc = BitConverter.ToUInt32(recData, 24);
                            if (crc == tempCrc)
                            {
                                // If all eight bytes of the first address-and-port pair are zero,
                                // the server gave no device, and the request fails with false.
                                bool isInvalidDev = true;
                                for (int i = 0; i < 8; ++i)
                                {
                                    if (recData[8 + i] != 0)
                                    {
                                        isInvalidDev = false;
                                        break;
                                    }
                                }
                                if (isInvalidDev) return false;
                                // Connect packet, 18 bytes: the header with command P2pCmdConnect,
                                // the device number at bytes 8 to 13, and at 14 the sum of the six
                                // device-number bytes.
                                conn = new byte[18];
                                crc = 0;
                                for (int i = 0; i < 6; ++i)
                                {
                                    crc += devNum[i];
                                }
                                Array.Copy(BitConverter.GetBytes(msgID), 0, conn, 0, 4);
                                Array.Copy(BitConverter.GetBytes(P2pHead), 0, conn, 4, 2);
                                Array.Copy(BitConverter.GetBytes(P2pCmdConnect), 0, conn, 6, 2);
                                Array.Copy(devNum, 0, conn, 8, 6);
                                Array.Copy(BitConverter.GetBytes(crc), 0, conn, 14, 4);
                                byte[] address = new byte[4];
                                Array.Copy(recData, P2pGuidLength, address, 0, 4);
                                // The second pair becomes rspUri; a zero port there also ends the
                                // request with false.
                                rspUri = new IPEndPoint(new IPAddress(address), BitConverter.ToInt32(recData, 20));
                                if (rspUri.Port == 0) return false;
                                P2pUdp.Send(conn, conn.Length, rspUri);

                                // After sending to rspUri, the same connect packet goes to devUri,
                                // built from the first pair's address at offset 8 and port at
                                // offset 12.
                                Array.Copy(recData, 8, address, 0, 4);
                                devUri = new IPEndPoint(new IPAddress(address), BitConverter.ToInt32(recData, 12));
                                P2pUdp.Send(conn, conn.Length, devUri);
                            }
                        }
                        else if (cmd == P2pCmdConnect)
                        {
                            if (!rspConnSent)
                                rspConnSent = true;
                            // A device's connect answer carries its 6-byte device number at offset
                            // 8 and the sum of those bytes at offset 14. The number must match the
                            // one requested.
                            for (int i = 0; i < 6; ++i)
                            {
                                crc += recData[8 + i];
                            }
                            tempCrc = BitConverter.ToUInt32(recData, 14);
                            if (crc == tempCrc)
                            {
                                byte[] tempDevNum = new byte[6];
                                Array.Copy(recData, 8, tempDevNum, 0, 6);
                                bool isRightDevice = true;
                                for (int i = 0; i < 6; ++i)
                                {
                                    if (tempDevNum[i] != devNum[i])
                                    {
                                        isRightDevice = false;
                                        break;
                                    }
                                }
                                if (isRightDevice)
                                {
                                    // The sender of the answer becomes the device's endpoint.
                                    device.IpAddress = r.Address.ToString();
                                    device.IpPort = r.Port;
                                    // When the sender is none of devUri, rspUri or the transit
                                    // server, the connect packet is sent back once and the loop
                                    // waits for another answer. On a later answer from such a
                                    // sender, the method returns true without caching.
                                    if ((device.IpAddress != devUri.Address.ToString()
                                        || device.IpPort != devUri.Port)
                                        && (device.IpAddress != rspUri.Address.ToString()
                                        || device.IpPort != rspUri.Port)
                                       && (device.IpAddress != transitServer.Address.ToString()
                                        || device.IpPort != transitServer.Port))
                                    {
                                        if (conn != null && !isReSend)
                                        {
                                            P2pUdp.Send(conn, conn.Length, r);
                                            isReSend = true;
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // From a known endpoint, the first answer also triggers
                                        // one resend and the loop continues; only the next
                                        // matching answer is cached and returns true. Example: if
                                        // the device answers twice from devUri, the first answer
                                        // causes the resend and the second stores the endpoint
                                        // under the upper-cased serial.
                                        if (conn != null && !isReSend)
                                        {
                                            P2pUdp.Send(conn, conn.Length, r);
                                            isReSend = true;
                                            continue;
                                        }
                                        //缓存结果
                                        P2pResult p2pResult = new P2pResult();
                                        p2pResult.Date = DateTime.Now;
                                        p2pResult.IpAddress = device.IpAddress;
                                        p2pResult.IpPort = device.IpPort;
                                        p2pResult.Key = device.SerialNumber.ToUpper();
                                        AddP2pDeviceList(device.SerialNumber.ToUpper(), p2pResult);

                                        return true;
                                    }
                                    return true;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception in the loop, including a receive timeout, switches to the
                    // transit path. An 18-byte request with command P2pCmdTransitConnectRequest
                    // and the device number is sent to the rendezvous server, and the device's
                    // endpoint is set to the transit server.
                    byte[] transitConn = new byte[18];
                    Array.Copy(devNum, 0, transitConn, 8, 6);
                    crc = 0;
                    for (int i = 0; i < 6; ++i)
                    {
                        crc += transitConn[8 + i];
                    }
                    msgID = 0;
                    Array.Copy(BitConverter.GetBytes(msgID), 0, transitConn, 0, 4);
                    Array.Copy(BitConverter.GetBytes(P2pHead), 0, transitConn, 4, 2);
                    Array.Copy(BitConverter.GetBytes(P2pCmdTransitConnectRequest), 0, transitConn, 6, 2);
                    Array.Copy(BitConverter.GetBytes(crc), 0, transitConn, 14, 4);
                    device.IpAddress = transitServer.Address.ToString();
                    device.IpPort = transitServer.Port;

                    // The transit request is sent once per call, and both branches then end the
                    // loop, so the method returns true.
                    if (!isReqSendDev)
                    {
                        //如果1次sever中转请求后立即结束
                        P2pUdp.Send(transitConn, transitConn.Length, server);
                        isReqSendDev = true;
                        break;
                    }

                    break;
                }
            }
            // True here means either the device's endpoint was set to the transit server, or the
            // loop ended on the short-packet timeout with the endpoint unchanged.
            return true;
        }
        /// <summary>
        /// Builds the 6-byte device number: the three prefix bytes, then the first six characters
        /// of str read as three hex bytes, so "a1b2c3" ends in A1 B2 C3. A null or empty str leaves
        /// the last three bytes zero. A short or non-hex str stops at the failing byte, keeping the
        /// bytes already parsed and leaving the rest zero.
        /// </summary>
        internal static byte[] GetP2pDeviceNumber(string str)
        {
            byte[] devNum = new byte[6];
            string[] macString = P2pDeviceNumberPre.Split(new char[] { '-' });
            for (int i = 0; i < macString.Length; ++i)
            {
                devNum[i] = Convert.ToByte(macString[i], 16);
            }
            try
            {
                if (!string.IsNullOrEmpty(str))
                {
                    devNum[3] = Convert.ToByte(str.Substring(0, 2), 16);
                    devNum[4] = Convert.ToByte(str.Substring(2, 2), 16);
                    devNum[5] = Convert.ToByte(str.Substring(4, 2), 16);
                }
            }
            catch
            {
            }
            return devNum;
        }

    }
}
