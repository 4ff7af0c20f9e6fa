using System.IO.Ports;
using System.Net.Sockets;

namespace Velnoro.Devices
{
    //Summary:   基于Tcp协议的通讯
	class Zd3000CommTcp : Zd100CommTcp
    {
    }
}
