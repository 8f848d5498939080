// PLACEHOLDER (issue 3)
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sellevan.GlobalCache.RestApi.Net
{
    public class TcpTransportClient : ITcpTransport, IDisposable
    {
        public TcpTransportClient(bool x) { }
        public event EventHandler<TcpTransportConnectedEventArgs> Connected;
        public event EventHandler Disconnected;
        public event EventHandler<TcpTransportConnectionChangedEventArgs> ConnectionChanged;
        public event EventHandler<TcpTransportReceivedDataEventArgs> ReceivedData;
        public event EventHandler<TcpTransportErrorEventArgs> ErrorOccurred;
        public bool IsConnected { get; }
        public Task<bool> ConnectAsync(TcpConnectionInfo i, CancellationToken t) => Task.FromResult(false);
        public Task<bool> SendAsync(byte[] b, CancellationToken t) => Task.FromResult(false);
        public Task<byte[]> ReadAsync(int o, int s) => Task.FromResult<byte[]>(null);
        public void Disconnect() { }
        public void Dispose() { }
    }
}
