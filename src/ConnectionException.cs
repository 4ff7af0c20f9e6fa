/*
 * Exception type that adds nothing to Exception; its one constructor passes no message.
 */
using System;

namespace Velnoro.Devices
{
    public class ConnectionException : Exception
    {
        public ConnectionException()
            : base()
        {

        }
    }
}
