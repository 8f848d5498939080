/*
 * Finds devices by listening for multicast beacons over UDP, and talks to a found device over TCP
 * with text commands. ITachDiscovery.DiscoverSocket collects datagrams until its time runs out,
 * hands each to Parser.ParseDeviceInfo, and keeps one GlobalCacheDeviceInfo per UUID. ITachApi
 * wraps a TcpTransportClient: Connect must complete first, because SendCommand, SendRaw and
 * StopCommand return null while the transport reports no connection. Each send writes one
 * carriage-return-terminated ASCII line and awaits one read of up to 8192 bytes as the reply.
 * Bytes from the transport's ReceivedData event are passed on through ReceivedMessage.
 */
using Sellevan.GlobalCache.RestApi.Net;
using System;
using System.Threading;
using System.Threading.Tasks;
using Sellevan.Logging.Abstractions;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sellevan.GlobalCache.RestApi
{
    public static class ITachDiscovery
    {
        /// <summary>
        /// ipAddress selects the local interface, and null means any. discoveryTime is in seconds,
        /// so 2.7 gives socket timeouts of 2700 ms; they are at least 1 ms, as 0 would wait forever.
        /// </summary>
        public static List<GlobalCacheDeviceInfo> DiscoverSocket(IPAddress ipAddress = null, float discoveryTime = 10)
        {
            if (ipAddress == null)
                ipAddress = IPAddress.Any;

            using Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Blocking = true;
            s.SendTimeout = Math.Max(1, (int)(discoveryTime * 1000));
            s.ReceiveTimeout = Math.Max(1, (int)(discoveryTime * 1000));

            // ReuseAddress is set before Bind so this socket can bind port 9131 even when another
            // socket already uses it.
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            s.Bind(new IPEndPoint(ipAddress, 9131));

            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse("239.255.250.250"), ipAddress));

            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, ipAddress.GetAddressBytes());
            EndPoint clientEndPoint = new IPEndPoint(ipAddress, 9131);

            byte[] bytes = new byte[4096];
            DateTime startTime = DateTime.UtcNow;

            List<GlobalCacheDeviceInfo> devicesInfo = new List<GlobalCacheDeviceInfo>();

            while (true)
            {
                try
                {
                    if ((DateTime.UtcNow - startTime).TotalSeconds > discoveryTime) break;

                    // Blocks until a datagram arrives or the receive timeout passes, which raises
                    // the TimedOut SocketException caught below.
                    s.ReceiveFrom(bytes, 4096, SocketFlags.None, ref clientEndPoint);
                    // Each byte becomes one char, and the whole 4096-byte buffer is turned into
                    // text; the parser's pattern is anchored only at the start, so text after the
                    // Status field does not affect the match.
                    var message = new string(bytes.Select(b => (char)b).ToArray());

                    var di = Parser.ParseDeviceInfo(message);
                    if (di != null)
                    {
                        // Deduplicates by UUID, so a device that beacons several times is listed
                        // once, in order of first arrival.
                        if (devicesInfo.All(x => x.UUID != di.UUID))
                        {
                            devicesInfo.Add(di);
                        }
                    }
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                {
                    // Only a timeout ends discovery here; any other socket error propagates to the
                    // caller.
                    break;
                }
            }

            return devicesInfo;
        }

    }

    public class Parser
    {
        public static GlobalCacheDeviceInfo ParseDeviceInfo(string text)
        {
            var re = @"^AMXB<-UUID=(.*?_(.*?))><-SDKClass=(.*?)><-Make=(.*?)><-Model=(.*?)><-Revision=(.*?)><-Pkg_Level=(.*?)><-Config-URL=(http:\/\/(.*?)\.?)><-PCB_PN=(.*?)><-Status=(.*?)>";
            Regex reg = new Regex(re);
            Match mtc = reg.Match(text);
            if (mtc.Success)
            {
                return new GlobalCacheDeviceInfo
                {
                    UUID = mtc.Groups[1].Value,
                    MAC = mtc.Groups[2].Value,
                    SDKClass = mtc.Groups[3].Value,
                    Make = mtc.Groups[4].Value,
                    Model = mtc.Groups[5].Value,
                    Revision = mtc.Groups[6].Value,
                    PackageLevel = mtc.Groups[7].Value,
                    ConfigURL = mtc.Groups[8].Value,
                    IpAddress = mtc.Groups[9].Value,
                    PCB_PN = mtc.Groups[10].Value,
                    Status = mtc.Groups[11].Value
                };
            }
            else
            {
                // Text that does not match is reported on the console and yields null, which
                // DiscoverSocket skips.
                Console.WriteLine("NoMatch");
            }
            return null;
        }
    }

    public class ITachApi : IDisposable
    {
        public delegate void ReceivedMessageHandler(byte[] bytes);

        public enum MODE
        {
            IR = 0,
            SENSOR,
            SENSOR_NOTIFY,
            IR_BLASTER,
            LED_LIGHTING,
            SERIAL
        }

        private readonly ILog _log;
        private readonly TcpTransportClient _tcpClient;
        public event ReceivedMessageHandler ReceivedMessage;

        /// <summary>
        /// Module and Port are written into each SendCommand and StopCommand line as Module:Port. A
        /// null log throws ArgumentNullException; the logger context carries this assembly's
        /// version.
        /// </summary>
        public ITachApi(int module, int port, ILog log)
        {
            _log = log?.ForContext("GC ITachApi : " + GetVersion()) ?? throw new ArgumentNullException(nameof(log));

            _tcpClient = new TcpTransportClient(true);
            _tcpClient.ReceivedData += TcpClientOnReceivedData;

            Module = module;
            Port = port;
        }

        private string GetVersion()
        {
            return typeof(ITachApi).Assembly.GetName().Version.ToString();
        }

        public int Module { get; set; }
        public int Port { get; set; }

        public bool IsConnectionActive => _tcpClient.IsConnected;

        public void Dispose()
        {
            _tcpClient?.Dispose();
        }

        private void TcpClientOnReceivedData(object sender, TcpTransportReceivedDataEventArgs e)
        {
            ReceivedMessage?.Invoke(e.Bytes);
        }

        /// <summary>
        /// Port defaults to 4998; the connection info carries only host and port, with no Login or
        /// Password.
        /// </summary>
        public async Task Connect(string host, int port = 4998, CancellationToken cancellationToken = default(CancellationToken))
        {
            await _tcpClient.ConnectAsync(new TcpConnectionInfo(host, port), cancellationToken);
        }

        public void Disconnect()
        {
            _tcpClient.Disconnect();
        }
        
        public async Task<byte[]> SendCommand(string command, string payload = "")
        {
            if (!_tcpClient.IsConnected)
            {
                _log.Event(LogEventLevel.Warning, "SendCommand > Tcp connection is not active");
                return null;
            }

            // The payload gets its own leading comma, so an empty one adds nothing. With Module 1
            // and Port 3, SendCommand("cmd", "x") sends "cmd,1:3,x" and SendCommand("cmd") sends
            // "cmd,1:3", each followed by a carriage return.
            if(!string.IsNullOrEmpty(payload))
            {
                payload = "," + payload;
            }
            
            var b = System.Text.Encoding.ASCII.GetBytes($"{command},{Module}:{Port}{payload}" + Convert.ToChar(13));
           
            await _tcpClient.SendAsync(b, default(CancellationToken));

            return await _tcpClient.ReadAsync(0, 8192);
        }

        public async Task<byte[]> SendRaw(string payload = "")
        {
            if (!_tcpClient.IsConnected)
            {
                _log.Event(LogEventLevel.Warning, "SendCommand > Tcp connection is not active");
                return null;
            }

            // Sends the payload verbatim plus a carriage return, with no Module:Port address.
            var b = System.Text.Encoding.ASCII.GetBytes(payload + Convert.ToChar(13));

            await _tcpClient.SendAsync(b, default(CancellationToken));

            return await _tcpClient.ReadAsync(0, 8192);
        }

        public async Task<byte[]> StopCommand()
        {
            if (!_tcpClient.IsConnected)
            {
                _log.Event(LogEventLevel.Warning, "SendCommand > Tcp connection is not active");
                return null;
            }

            // For Module 1 and Port 3 the line is "stopir,1:3", with the same carriage-return
            // terminator as SendCommand.
            var b = System.Text.Encoding.ASCII.GetBytes($"stopir,{Module}:{Port}" + Convert.ToChar(13));

            await _tcpClient.SendAsync(b, default(CancellationToken));

            return await _tcpClient.ReadAsync(0, 8192);
        }
    }


}
