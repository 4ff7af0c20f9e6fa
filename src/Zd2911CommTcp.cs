/*
 * Provides the network transport for a device as a UDP datagram socket, optionally taken from a
 * P2P connection. Open resolves the device's endpoint, configures the socket and connects it to
 * that peer. SendData and RecvData first check whether the socket looks closed and reopen it if
 * needed. Sends go in 1024-byte chunks with short pauses, while a receive expects one reply of
 * exactly the requested size and otherwise drains the socket and reports 0.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace Velnoro.Devices
{
    internal class Zd2911CommTcp : ZdCommBase
    {
        #region 变量

#region SOCKET发送和接收数据缓冲的大小
        //UDP发送数据的大小是1024，如果发送数据的大小超过1024则socket.send方法会产生异常
        //可能是设备的问题，如果设备的send buffer太小可能导致数据传输的过程中被过滤掉，
        //在socket通讯的过程中发现，设备的sendbuffer要小于1024，可能是设备的问题，所以设备返回的超长数据被过滤掉，
        // 配置收数据buffer = 8192
        private const Int32 SocketReceiveBuffer = 8192;
#endregion

        //无效返回值
        private const Int64 IOC_IN = 2147483648;
        //无效返回值
        private const Int64 IOC_VENDOR = 402653184;
        //无效返回值
        private const Int64 SIO_UDP_CONNRESET = ((IOC_IN | IOC_VENDOR) | 12);

        //网络套接字，通讯用
        private Socket socket;

        //ip数据域
        private IPEndPoint ipAttribute;

        //P2P功能函数
        private P2pUtils p2p;
       
        /// <summary>
        /// The endpoint is built lazily from the device's address and port the first time it is
        /// read.
        /// </summary>
        public IPEndPoint IpAttribute
        {
            get
            {
                //如果ip数据域为空则设置ip数据域
                if (null == ipAttribute)
                {
                    //设置ip数据域
                    SetIpAttribute();
                }
                return ipAttribute;
            }

            set { ipAttribute = value; }
        }
        #endregion

        #region 私有方法
        private void SetIpAttribute()
        {
            try
            {
                // 设定IP地址
                IPAddress ipAddress = IPAddress.Parse(this.Device.IpAddress);

                //猎取ip数据域
                IPEndPoint ip = new IPEndPoint(ipAddress, Convert.ToInt32(this.Device.IpPort));
                
                //设置ip数据域
                IpAttribute = ip;

            }
            catch (Exception e)
            {
                // Any parse or range failure in the address or port is rethrown as an
                // "AddressError" exception.
                throw new Exception("AddressError", e);
            }
        }

        /// <summary>
        /// 初始化网络套接字
        /// </summary>
        private void InitSocket()
        {
            //网络套接字为空则实例化网络套接字，使用UDP
            if (socket == null) socket = new System.Net.Sockets.Socket(IpAttribute.AddressFamily, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);

            byte[] posNeg, other;
            // Passing false through SIO_UDP_CONNRESET stops Windows from reporting an ICMP
            // port-unreachable as a reset on later receives; other platforms throw, which is
            // ignored.
            byte[] inValue = new byte[1] { Convert.ToByte(false) };
            posNeg = inValue;
            other = new byte[4];
            // UDP 的连接机制和TCP的连接机制还是有区别的，由于TCP的收发都是封装在TCP类里边的，下边的代码只是通知处理UDP类的相关需要
            try { socket.IOControl((IOControlCode)SIO_UDP_CONNRESET, posNeg, other); }
            catch (SocketException) { } // 仅Windows支持该选项(Mono/Linux不支持)

            // sets the time-out value, in milliseconds, for a synchronous send call.
            //发送超时时间10s，接受超时10s.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 10000);
            // The 10-second receive timeout also bounds each blocking Receive in RecvData and its
            // drain loop.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 10000);

            // 修改底层的缓冲区大小
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, SocketReceiveBuffer);


        }
        private Boolean CheckShutdown()
        {
            // Poll waits 10,000 µs (10 ms) for readability; a Peek that returns 0 bytes is taken
            // as a closed peer, and no queued data is consumed.
            if (socket.Poll(10000, SelectMode.SelectRead))
            {
                Byte[] buffer = new Byte[1];
                try
                {
                    Int32 res = socket.Receive(buffer, 1, SocketFlags.Peek);
                    if (res == 0)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }
        #endregion

        #region 公共方法
        public override void Close()
        {
            if (null != socket)
            {
                if (socket.Connected)
                {
                    socket.Shutdown(SocketShutdown.Send);
                }
                socket.Close();
            }
            socket = null;
            // p2p is cleared so the next Open issues a fresh P2P connect request.
            p2p = null; // P2P的socket已随之关闭，重新打开时重新发起P2P连接
        }

        public override Boolean Open()
        {
            // For P2P, the socket comes from the P2P UDP client, and InitSocket then keeps it
            // because it only creates a socket when none exists.
            if (this.Device.CommunicationType == CommunicationType.P2P)
            {
                if (p2p == null) p2p = new P2pUtils();
                if (p2p.P2pConnectRequest(this.Device))
                {
                    socket = p2p.P2pUdp.Client;
                }
                else
                    return false;
            }

            // The endpoint is re-read from the device settings on every Open, including after a
            // P2P connect.
            SetIpAttribute();
            InitSocket();
            try
            {
                // Connecting a UDP socket only fixes the default peer; exceptions are swallowed
                // and success is judged by Connected, with a failed socket closed.
                socket.Connect(IpAttribute);
            }
            catch
            {
            }
            Boolean res = socket.Connected;
            if (!res)
            {
                Close();
            }
            return res;
        }

        /// <summary>
        /// These accessors let other code swap or read the socket that the rest of this class uses.
        /// </summary>
        internal void SetSocket(Socket s)
        {
            socket = s;
        }
        internal Socket GetSocket()
        {
            return socket;
        }

        public override Int32 SendData(ref byte[] buffer, Int32 size, Int32 timeout)
        {
            // socket可能已被对方关闭，此时重新连接，不成功就不再发送
            if (CheckShutdown())
            {
                // If the peer looks closed, one reopen is tried; if it fails, 0 bytes are reported
                // without sending.
                if (!Open())
                {
                    return 0;
                }
            }
            Int32 currentLen = 0;
            byte[] sendBuffer = buffer;
            int off = 0;
            int size_c = size;

            int tryBytes;
            Int32 total = size_c;

            DateTime nowTime = DateTime.Now;

            while (size_c != 0 && ((DateTime.Now - nowTime).TotalMilliseconds < timeout))
            {
                // Each chunk is capped at 1024 bytes, as the buffer note above explains; a
                // 3000-byte block goes out as 1024, 1024 and 952 bytes with a 20 ms pause between
                // them.
                tryBytes = size_c > 1024 ? 1024 : size_c;
                tryBytes = socket.Send(sendBuffer, off, tryBytes, SocketFlags.None);
                off += tryBytes;
                size_c -= tryBytes;
                currentLen += tryBytes;
                if (size_c > 0)
                {
                    //发送数据后立即休息一段时间
                    System.Threading.Thread.Sleep(20);
                }
                // A send of 0 bytes ends the loop; otherwise the stall timer restarts.
                if (tryBytes > 0)
                    nowTime = DateTime.Now;
                else
                    break;
                this.CommunicationPercent = ((double)currentLen / (double)total) * 100.0;
            }
            return currentLen;
        }
        /// <summary>
        /// 接受缓冲区的数据
        /// </summary>
        /// <param name="socket_c"></param>
        public void CleanRecvData(Socket socket_c)
        {
            // Reads and discards data until 3 seconds pass with nothing received; receive errors
            // are ignored and the loop keeps polling until that deadline.
            Int32 cleanCount = 0;
            DateTime nowTime = DateTime.Now;
            while ((DateTime.Now - nowTime).TotalMilliseconds < 3000)
            {
                byte[] cbuffer = new byte[1024];
                int cleanLen = 0;
                try
                {
                    cleanLen = socket_c.Receive(cbuffer, 0, 1024, SocketFlags.None);
                    if (cleanLen != 0)
                    {
                        cleanCount += cleanLen;
                        nowTime = DateTime.Now;
                    }
                    continue;
                }
                catch (Exception )
                {

                }
            }
        }

        public override Int32 RecvData(ref byte[] buffer, Int32 size, Int32 timeout)
        {
            if (CheckShutdown())
            {
                if (!Open())
                {
                    return 0;
                }
            }
            // recvBuffer becomes the caller's buffer below, whatever the outcome.
            byte[] recvBuffer = new byte[size];
            int off = 0;
            int size_c = size;
            Int32 total = size_c;
            Int32 currentLen = 0;

            int recvLen = 0;
            //这里必须选择阻塞式接受数据
            Exception se;
            try
            {
                socket.Blocking = true;
                Console.WriteLine("----------->to read:" + size);
                // A single blocking Receive on a UDP socket returns one datagram, so the whole
                // reply must arrive in one datagram of exactly size bytes.
                recvLen = socket.Receive(recvBuffer, off, size_c, SocketFlags.None);
                Console.WriteLine("----------->get:" + recvLen);
            }
            catch (Exception e)
            {
                se = e;
                Console.WriteLine("error：" + se);
            }

            // On an exception recvLen stays 0, which the size check below treats as a mismatch.
            off += recvLen;
            size_c -= recvLen;
            currentLen += recvLen;

            this.CommunicationPercent = ((double)currentLen / (double)total) * 100.0;
            buffer = recvBuffer;
            // On a size mismatch, further datagrams are read into the same array until Receive
            // returns 0 or throws, each wait bounded by the receive timeout, and 0 is returned.
            if (currentLen != size)
            {
                recvLen = 1;
                while (recvLen > 0)
                {
                    try
                    {
                        off = 0;
                        size_c = size;
                        socket.Blocking = true;
                        Console.WriteLine("----------->to clean data");
                        recvLen = socket.Receive(recvBuffer, off, size_c, SocketFlags.None);
                        Console.WriteLine("----------->clean data:" + recvLen);
                    }
                    catch (Exception e1)
                    {
                        se = e1;
                        recvLen = 0;
                        Console.WriteLine("error：" + se);
                    }

                }
                currentLen = 0;
            }
            return currentLen;
        }
        #endregion 公共方法

    }
}
