using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Sellevan.GlobalCache.RestApi.Net
{
    /// <summary>
    /// One TCP session at a time; a new ConnectAsync closes the session before it. Failures are
    /// reported through ErrorOccurred and the returned value rather than thrown.
    /// </summary>
    public class TcpTransportClient : ITcpTransport, IDisposable
    {
        /// <summary>
        /// How long ReadAsync waits for a reply before it gives up.
        /// </summary>
        private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(10);

        private readonly bool _noDelay;
        private TcpClient _client;
        private NetworkStream _stream;

        /// <summary>
        /// noDelay sends each command at once instead of letting the socket wait to fill a packet.
        /// </summary>
        public TcpTransportClient(bool noDelay)
        {
            _noDelay = noDelay;
        }

        public event EventHandler<TcpTransportConnectedEventArgs> Connected;
        public event EventHandler Disconnected;
        public event EventHandler<TcpTransportConnectionChangedEventArgs> ConnectionChanged;
        public event EventHandler<TcpTransportReceivedDataEventArgs> ReceivedData;
        public event EventHandler<TcpTransportErrorEventArgs> ErrorOccurred;

        public bool IsConnected => _client != null && _client.Connected;

        public async Task<bool> ConnectAsync(TcpConnectionInfo connectionInfo, CancellationToken cancellationToken)
        {
            Disconnect();

            var client = new TcpClient { NoDelay = _noDelay };
            ConnectionChanged?.Invoke(this, new TcpTransportConnectionChangedEventArgs(ConnectionStatus.Connecting));

            try
            {
                await client.ConnectAsync(connectionInfo.Host, connectionInfo.Port, cancellationToken);
            }
            catch (Exception ex)
            {
                client.Dispose();
                ErrorOccurred?.Invoke(this, new TcpTransportErrorEventArgs(ex));
                ConnectionChanged?.Invoke(this, new TcpTransportConnectionChangedEventArgs(ConnectionStatus.Disconnected));
                return false;
            }

            _client = client;
            _stream = client.GetStream();
            Connected?.Invoke(this, new TcpTransportConnectedEventArgs(connectionInfo));
            ConnectionChanged?.Invoke(this, new TcpTransportConnectionChangedEventArgs(ConnectionStatus.Connected));
            return true;
        }

        public async Task<bool> SendAsync(byte[] bytes, CancellationToken cancellationToken)
        {
            var stream = _stream;
            if (stream == null)
            {
                return false;
            }

            try
            {
                await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                ErrorOccurred?.Invoke(this, new TcpTransportErrorEventArgs(ex));
                Disconnect();
                return false;
            }
        }

        /// <summary>
        /// Reads one reply: up to size bytes, until the last byte read is a carriage return. Returns
        /// the bytes from offset on, or null when nothing came before the timeout or the session
        /// ended. ReceivedData gets the same array.
        /// </summary>
        public async Task<byte[]> ReadAsync(int offset, int size)
        {
            var stream = _stream;
            if (stream == null)
            {
                return null;
            }

            var buffer = new byte[size];
            var count = offset;

            using (var timeout = new CancellationTokenSource(ReadTimeout))
            {
                try
                {
                    while (count < size && (count == offset || buffer[count - 1] != '\r'))
                    {
                        var read = await stream.ReadAsync(buffer, count, size - count, timeout.Token);
                        if (read == 0)
                        {
                            // The unit closed the session.
                            Disconnect();
                            break;
                        }

                        count += read;
                    }
                }
                catch (OperationCanceledException)
                {
                    ErrorOccurred?.Invoke(this, new TcpTransportErrorEventArgs(new TimeoutException("No reply within " + ReadTimeout.TotalSeconds + " seconds.")));
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    ErrorOccurred?.Invoke(this, new TcpTransportErrorEventArgs(ex));
                    Disconnect();
                }
            }

            if (count == offset)
            {
                return null;
            }

            var reply = new ArraySegment<byte>(buffer, offset, count - offset).ToArray();
            ReceivedData?.Invoke(this, new TcpTransportReceivedDataEventArgs(reply));
            return reply;
        }

        public void Disconnect()
        {
            var client = Interlocked.Exchange(ref _client, null);
            _stream = null;
            if (client == null)
            {
                return;
            }

            client.Dispose();
            Disconnected?.Invoke(this, EventArgs.Empty);
            ConnectionChanged?.Invoke(this, new TcpTransportConnectionChangedEventArgs(ConnectionStatus.Disconnected));
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
