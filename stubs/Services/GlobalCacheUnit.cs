// Stands in for a Global Cache iTach IR unit on 127.0.0.1: its HTTP API, its TCP port and its discovery beacon.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class GlobalCacheUnit : IDisposable
    {
        private static readonly Regex SendIr = new Regex(@"^sendir,(\d+:\d+),(\d+),");
        private static readonly Regex StopIr = new Regex(@"^stopir,(\d+:\d+)$");

        // Beacons go unicast to the discovery port on loopback, never to the multicast group.
        private static readonly IPEndPoint Discovery = new IPEndPoint(IPAddress.Loopback, 9131);

        private readonly Api _api;
        private readonly TcpListener _listener;
        private readonly UdpClient _beacon = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly byte[] _announcement;
        private readonly Timer _beaconTimer;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        /// <summary>
        /// Reads its resources and identity from the unit folder of dataDirectory.
        /// </summary>
        public GlobalCacheUnit(int httpPort, int tcpPort, string dataDirectory)
        {
            var folder = Path.Combine(dataDirectory, "unit");
            _api = new Api(httpPort, JObject.Parse(File.ReadAllText(Path.Combine(folder, "api.json"))));

            _listener = new TcpListener(IPAddress.Loopback, tcpPort);
            _listener.Start();
            Task.Run(Accept);

            // The Config-URL also gives the unit's address, so on port 80 it carries no port.
            var configUrl = httpPort == 80 ? "http://127.0.0.1" : "http://127.0.0.1:" + httpPort;
            var b = JObject.Parse(File.ReadAllText(Path.Combine(folder, "beacon.json")));
            _announcement = Encoding.ASCII.GetBytes("AMXB<-UUID=" + b["UUID"] + "><-SDKClass=" + b["SDKClass"] + "><-Make=" + b["Make"]
                + "><-Model=" + b["Model"] + "><-Revision=" + b["Revision"] + "><-Pkg_Level=" + b["Pkg_Level"] + "><-Config-URL=" + configUrl
                + "><-PCB_PN=" + b["PCB_PN"] + "><-Status=" + b["Status"] + ">\r");
            _beaconTimer = new Timer(Announce, null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Every line received on the TCP port, oldest first.
        /// </summary>
        public ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();

        private void Announce(object state)
        {
            try
            {
                _beacon.Send(_announcement, _announcement.Length, Discovery);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
            }
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => Serve(client));
            }
        }

        /// <summary>
        /// Answers each line, ended by a carriage return, with one line.
        /// </summary>
        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var buffer = new byte[8192];
                var line = new StringBuilder();
                try
                {
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, _stop.Token)) > 0)
                    {
                        for (var i = 0; i < read; i++)
                        {
                            if (buffer[i] == '\n')
                            {
                                continue;
                            }

                            if (buffer[i] != '\r')
                            {
                                line.Append((char)buffer[i]);
                                continue;
                            }

                            var reply = Encoding.ASCII.GetBytes(Answer(line.ToString()) + "\r");
                            line.Clear();
                            await stream.WriteAsync(reply, 0, reply.Length, _stop.Token);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is OperationCanceledException)
                {
                }
            }
        }

        private string Answer(string line)
        {
            Console.WriteLine("Global Cache unit < " + line);
            Received.Enqueue(line);

            var sendIr = SendIr.Match(line);
            if (sendIr.Success)
            {
                return "completeir," + sendIr.Groups[1].Value + "," + sendIr.Groups[2].Value;
            }

            if (StopIr.IsMatch(line))
            {
                return line;
            }

            return "ERR_01";
        }

        public void Dispose()
        {
            _beaconTimer.Dispose();
            _beacon.Dispose();
            _stop.Cancel();
            _listener.Stop();
            _api.Dispose();
        }

        /// <summary>
        /// The unit's HTTP API: each resource of api.json at its path. A PUT to a LED or to the
        /// config merges its body into the resource, which is kept until the unit stops.
        /// </summary>
        private class Api : HttpService
        {
            private static readonly Regex Writable = new Regex(@"^/api/host/(LEDs/\d+|config)$");

            private readonly JObject _resources;

            public Api(int port, JObject resources) : base(port)
            {
                _resources = resources;
            }

            protected override void Handle(HttpListenerContext context)
            {
                var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                var method = context.Request.HttpMethod;

                lock (_resources)
                {
                    var resource = _resources[path] as JObject;
                    if (resource == null)
                    {
                        ReplyJson(context, 404, new { message = "No such resource." });
                        return;
                    }

                    if (method == "PUT" && Writable.IsMatch(path))
                    {
                        resource.Merge(JObject.Parse(ReadBody(context)));
                    }
                    else if (method != "GET")
                    {
                        ReplyJson(context, 405, new { message = method + " is not allowed here." });
                        return;
                    }

                    if (path == "/api/host")
                    {
                        // The unit's clock.
                        resource["time"] = DateTimeOffset.Now;
                    }

                    Reply(context, 200, resource.ToString(Formatting.None));
                }
            }
        }
    }
}
