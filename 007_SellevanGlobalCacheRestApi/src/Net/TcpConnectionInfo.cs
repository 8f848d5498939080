/*
 * Holds host and port for a TCP connection, with settable Login and Password; the IPAddress
 * constructor stores the address text, so a null address leaves Host null.
 */
using System.Net;

namespace Sellevan.GlobalCache.RestApi.Net
{
    public class TcpConnectionInfo
    {
        public string Host { get; }
        public int Port { get; }
        public string Login { get; set; }
        public string Password { get; set; }

        public TcpConnectionInfo(IPAddress ipAddress, int port) : this(ipAddress?.ToString(), port)
        {

        }

        public TcpConnectionInfo(string host, int port)
        {
            Host = host;
            Port = port;
        }
    }
}
