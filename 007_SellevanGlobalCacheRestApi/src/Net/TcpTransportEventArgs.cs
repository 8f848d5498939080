/*
 * Defines the payloads for TCP transport events: connection info on connect, a status on change,
 * an exception on error, received bytes on data, and counters for connection attempts.
 */
using System;
namespace Sellevan.GlobalCache.RestApi.Net
{
    public class TcpTransportConnectedEventArgs : EventArgs
	{
		public TcpConnectionInfo ConnectionInfo { get; }

		public TcpTransportConnectedEventArgs(TcpConnectionInfo connectionInfo)
		{
			ConnectionInfo = connectionInfo;
		}
	}

	public class TcpTransportConnectionAttemptEventArgs : EventArgs
	{        
		public bool InfiniteAttempts { get; }
		/// <summary>
		/// Only finite attempts can be last: (3, 3) gives true and (2, 3) false, while the
		/// parameterless constructor sets InfiniteAttempts with both counts at -1, so it is never
		/// last.
		/// </summary>
		public bool LastAttempt => !InfiniteAttempts && Attempts == MaxAttempts;
		public int Attempts { get; }
		public int MaxAttempts { get; }

		public TcpTransportConnectionAttemptEventArgs()
			: this(true, -1, -1)
		{
		}

		public TcpTransportConnectionAttemptEventArgs(int attempts, int maxAttempts)
			: this(false, attempts, maxAttempts)
		{
		}

		private TcpTransportConnectionAttemptEventArgs(bool infiniteAttempts, int attempts, int maxAttempts)
		{
			InfiniteAttempts = infiniteAttempts;
			Attempts = attempts;
			MaxAttempts = maxAttempts;
		}
	}

	public class TcpTransportConnectionChangedEventArgs
	{
		public ConnectionStatus ConnectionStatus { get; }

		public TcpTransportConnectionChangedEventArgs(ConnectionStatus connectionStatus)
		{
			ConnectionStatus = connectionStatus;
		}
	}

	public class TcpTransportErrorEventArgs : EventArgs
	{
		public Exception Exception { get; }

		public TcpTransportErrorEventArgs(Exception exception)
		{
			Exception = exception;            
		}
	}

	public class TcpTransportReceivedDataEventArgs : EventArgs
	{
		public byte[] Bytes { get; }

		public TcpTransportReceivedDataEventArgs(byte[] bytes)
		{
			Bytes = bytes;
		}
	}
}
