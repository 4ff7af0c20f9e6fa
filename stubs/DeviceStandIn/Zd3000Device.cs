// Device stand-in: placeholder, the protocol is being written.
using System;

namespace DeviceStandIn
{
    static class Zd3000Device
    {
        public static int Start(DeviceMemory memory, int port)
        {
            throw new NotImplementedException();
        }
    }
}
