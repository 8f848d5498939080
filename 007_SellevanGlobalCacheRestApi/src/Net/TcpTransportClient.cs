using System;
using System.Collections.Generic;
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
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _readLock = new SemaphoreSlim(1, 1);
        private readonly List<byte> _received = new List<byte>();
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

            // Commands may be sent from several tasks at once; each goes out whole.
            await _sendLock.WaitAsync(cancellationToken);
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
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Reads one reply: the bytes up to and including the next carriage return, at most size of
        /// them. Replies that arrive together are handed out one per call, in the order they came,
        /// so commands sent from several tasks each get one reply. ITachApi always reads from
        /// offset 0. Returns null when nothing came before the timeout or the session ended.
        /// ReceivedData gets the same array.
        /// </summary>
        public async Task<byte[]> ReadAsync(int offset, int size)
        {
            var stream = _stream;
            if (stream == null)
            {
                return null;
            }

            await _readLock.WaitAsync();
            try
            {
                var buffer = new byte[size];
                using (var timeout = new CancellationTokenSource(ReadTimeout))
                {
                    try
                    {
                        while (_received.IndexOf((byte)'\r') < 0 && _received.Count < size)
                        {
                            var read = await stream.ReadAsync(buffer, 0, size, timeout.Token);
                            if (read == 0)
                            {
                                // The unit closed the session.
                                Disconnect();
                                break;
                            }

                            _received.AddRange(new ArraySegment<byte>(buffer, 0, read));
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

                if (_received.Count == 0)
                {
                    return null;
                }

                var end = _received.IndexOf((byte)'\r');
                var length = end < 0 ? Math.Min(_received.Count, size) : Math.Min(end + 1, size);
                var reply = _received.GetRange(0, length).ToArray();
                _received.RemoveRange(0, length);

                ReceivedData?.Invoke(this, new TcpTransportReceivedDataEventArgs(reply));
                return reply;
            }
            finally
            {
                _readLock.Release();
            }
        }

        public void Disconnect()
        {
            var client = Interlocked.Exchange(ref _client, null);
            _stream = null;
            _received.Clear();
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
