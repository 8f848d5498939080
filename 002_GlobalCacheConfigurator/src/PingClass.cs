/*
 * Tracks whether a host answers ICMP echo. StartPing pings at once and then every 10 seconds from
 * a timer, and each Ping result sets Online. Online raises OnlineStateChanged with 1 or 0 only
 * when the value changes, while some failure statuses also raise their own events. StopPing stops
 * the timer and forces Online to false.
 */
using System;
using System.Net.NetworkInformation;
using System.Timers;

namespace GlobalCacheConfigurator
{
	public class PingClass
	{
		private bool _online;

		public PingClass()
		{
			Timer = new Timer(10000);
			// System.Timers.Timer raises Elapsed on a thread-pool thread, so pings and the events
			// they raise run off the caller's thread.
			Timer.Elapsed += TimerOnElapsed;
			// NicUp is get-only and set to true here, so the checks on it always pass.
			NicUp = true;
		}

		public ConnectionStateHandler OnlineStateChanged { get; set; }
		private bool NicUp { get; }

		private Timer Timer { get; }
		public ushort OnlineState => (ushort) (_online ? 1 : 0);

		public bool Online
		{
			get => _online;
			set
			{
				// Handlers fire only on a real change, so repeated failed pings report offline
				// once.
				if (_online != value)
				{
					_online = value;
					OnOnlineStateChanged();
				}
			}
		}

		public long RoundtripTime { get; set; }


		public string Host { get; set; }

		public event EventHandler DestinationNetworkUnreachable;

		public event EventHandler DestinationHostUnreachable;

		public event EventHandler Timeout;

		private void TimerOnElapsed(object sender, ElapsedEventArgs e)
		{
			if (NicUp)
				Ping(Host);
		}

		public void StartPing()
		{
			Timer.Start();
			if (NicUp)
				Ping(Host);
		}

		public void StopPing()
		{
			Timer.Stop();
			Online = false;
		}


		public bool Ping(string host)
		{
			using var pingSender = new Ping();
			PingReply reply = null;


			// Timeout is 60 ms and Send blocks until reply or timeout; Host must be set, a null
			// host throws. A host that can't be resolved or a failed send counts as offline.
			try
			{
				reply = pingSender.Send(host, 60);
			}
			catch (PingException)
			{
			}

			if (reply != null)
			{
				// Stays false for every status other than Success; the unreachable and timeout
				// events are raised before Online is updated.
				var state = false;
				switch (reply.Status)
				{
					case IPStatus.Success:
						state = true;
						break;
					case IPStatus.DestinationNetworkUnreachable:
						OnDestinationNetworkUnreachable();
						break;
					case IPStatus.DestinationHostUnreachable:
						OnDestinationHostUnreachable();
						break;
					case IPStatus.TimedOut:
						OnTimeout();
						break;
					case IPStatus.TimeExceeded:
						OnTimeout();
						break;
					case IPStatus.Unknown:
					case IPStatus.DestinationProtocolUnreachable:
					case IPStatus.DestinationPortUnreachable:
					case IPStatus.NoResources:
					case IPStatus.BadOption:
					case IPStatus.HardwareError:
					case IPStatus.PacketTooBig:
					case IPStatus.BadRoute:
					case IPStatus.TtlExpired:
					case IPStatus.TtlReassemblyTimeExceeded:
					case IPStatus.ParameterProblem:
					case IPStatus.SourceQuench:
					case IPStatus.BadDestination:
					case IPStatus.DestinationUnreachable:
					case IPStatus.BadHeader:
					case IPStatus.UnrecognizedNextHeader:
					case IPStatus.IcmpError:
					case IPStatus.DestinationScopeMismatch:
						break;
					default:
						// Any status not listed above throws instead of reporting offline.
						throw new ArgumentOutOfRangeException();
				}

				Online = state;
				return state;
			}

			Online = false;
			return false;
		}

		protected virtual void OnDestinationNetworkUnreachable()
		{
			DestinationNetworkUnreachable?.Invoke(this, EventArgs.Empty);
		}

		protected virtual void OnDestinationHostUnreachable()
		{
			DestinationHostUnreachable?.Invoke(this, EventArgs.Empty);
		}

		protected virtual void OnOnlineStateChanged()
		{
			// Reports 1 for online and 0 for offline, the same values as OnlineState.
			OnlineStateChanged?.Invoke((ushort) (Online ? 1 : 0));
		}

		protected virtual void OnTimeout()
		{
			Timeout?.Invoke(this, EventArgs.Empty);
		}

		#region Events

		public delegate void ConnectionStateHandler(ushort state);

		#endregion
	}
}
