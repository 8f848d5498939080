/*
 * Declares the contract for an event-driven TCP client: callers connect with a TcpConnectionInfo,
 * send and read bytes, and disconnect, while events report connection changes, received data and
 * errors. ConnectionStatus names the states ConnectionChanged can carry, including the DNS lookup
 * phases.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sellevan.GlobalCache.RestApi.Net
{
    public enum ConnectionStatus
    {
        Connecting,
        Connected,
        Disconnected,
        DnsLookup,
        DnsLookupFailed
    }

    public interface ITcpTransport
    {
        event EventHandler<TcpTransportConnectedEventArgs> Connected;
        event EventHandler Disconnected;
        event EventHandler<TcpTransportConnectionChangedEventArgs> ConnectionChanged;
        event EventHandler<TcpTransportReceivedDataEventArgs> ReceivedData;
        event EventHandler<TcpTransportErrorEventArgs> ErrorOccurred;

        bool IsConnected { get; }

        Task<bool> ConnectAsync(TcpConnectionInfo connectionInfo, CancellationToken cancellationToken);
        Task<bool> SendAsync(byte[] bytes, CancellationToken cancellationToken);
        Task<byte[]> ReadAsync(int offset, int size);
        void Disconnect();
    }
}
