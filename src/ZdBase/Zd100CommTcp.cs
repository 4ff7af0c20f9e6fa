/*
 * Connects to the terminal over TCP and moves raw bytes for the protocol layer. Open first drops
 * any previous socket and then connects with a bounded wait, so Open must succeed before SendData
 * or RecvData can move any bytes. While the socket is null, both return 0. Every socket failure is
 * swallowed, so callers see it only as false from Open or as a byte count shorter than the one
 * requested.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Velnoro.Devices
{
    //Summary:   基于Tcp协议的通讯，连接到Device.IpAddress:IpPort，每次Open都新建一个连接
    internal class Zd100CommTcp : ZdCommBase
    {
        //连接超时
        private const int ConnectTimeout = 5000;

        //网络套接字，通讯用
        private Socket socket;

        public override void Close()
        {
            if (socket != null)
            {
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                }
                socket.Close();
                socket = null;
            }
        }

        public override bool Open()
        {
            Close();
            try
            {
                // IPAddress.Parse accepts only a literal address; a host name throws here, lands
                // in the catch and makes Open return false.
                IPEndPoint ip = new IPEndPoint(IPAddress.Parse(Device.IpAddress), Device.IpPort);
                socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                socket.NoDelay = true;
                IAsyncResult connect = socket.BeginConnect(ip, null, null);
                // The wait is bounded by ConnectTimeout. On timeout the pending connect is not
                // ended, and the Close below disposes of the socket instead.
                if (connect.AsyncWaitHandle.WaitOne(ConnectTimeout) && socket.Connected)
                {
                    socket.EndConnect(connect);
                    return true;
                }
            }
            catch
            {
            }
            Close();
            return false;
        }

        public override int SendData(ref byte[] buffer, int size, int timeout)
        {
            int sentBytes = 0;
            if (socket == null) return 0;
            try
            {
                socket.SendTimeout = timeout;
                while (sentBytes < size)
                {
                    int sent = socket.Send(buffer, sentBytes, size - sentBytes, SocketFlags.None);
                    if (sent <= 0) break;
                    sentBytes += sent;
                    CommunicationPercent = ((double)sentBytes / (double)size) * 100.0;
                }
            }
            catch
            {
            }
            return sentBytes;
        }

        public override int RecvData(ref byte[] buffer, int size, int timeout)
        {
            byte[] buf = new byte[size];
            int rcvBytes = 0;
            if (socket != null)
            {
                DateTime dt = DateTime.Now;
                try
                {
                    while (rcvBytes < size)
                    {
                        // The timeout is one deadline for the whole read, not one per chunk: with
                        // timeout 10000 and 3500 ms already spent, left is 6500, and Poll, which
                        // takes microseconds, waits 6,500,000.
                        int left = timeout - (int)(DateTime.Now - dt).TotalMilliseconds;
                        if (left <= 0 || !socket.Poll(left * 1000, SelectMode.SelectRead)) break;
                        int rcv = socket.Receive(buf, rcvBytes, size - rcvBytes, SocketFlags.None);
                        // A zero-byte Receive after a readable Poll means the peer closed the
                        // connection.
                        if (rcv <= 0) break;
                        rcvBytes += rcv;
                        CommunicationPercent = ((double)rcvBytes / (double)size) * 100.0;
                    }
                }
                catch
                {
                }
            }
            // The caller's array is always replaced by a fresh one of size bytes, even on failure,
            // so only the first rcvBytes bytes hold received data.
            buffer = buf;
            return rcvBytes;
        }
    }
}
