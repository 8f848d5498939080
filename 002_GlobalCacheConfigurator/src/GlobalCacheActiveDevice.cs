/*
 * Wraps one IR device: an HTTP client for its config URL and an ITachApi session on TCP port 4998,
 * opened synchronously in the constructor. Commands flow from SendCommand or SendCommands through
 * SendRawReconnect, which rewrites each event's sendir string for the current Port and sends it,
 * reconnecting and resending once on failure. SendCommands flags the previous batch as cancelled,
 * so an earlier SendCommandsAsync loop stops at its next event. SetPort replaces the session, so
 * the port lives both in the session and in every payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GlobalCacheConfigurator.Models;
using Sellevan.Core.Utils;
using Sellevan.GlobalCache.RestApi;
using Sellevan.Logging.Abstractions;

namespace GlobalCacheConfigurator
{
	
	public class GlobalCacheActiveDevice : IDisposable
	{
		private readonly ILog _log;
		private readonly GlobalCacheDevice Client;
		public readonly GlobalCacheDeviceInfo DeviceInfo;
		/// <summary>
		/// Events of the latest SendCommands batch, kept so that the next batch can flag them as
		/// cancelled.
		/// </summary>
		private IEnumerable<FunctionEvent> activeCommand;
		public bool IsDisposed;
		private ITachApi iTach;

		private CancellationTokenSource tokenSource;

		public GlobalCacheActiveDevice(GlobalCacheDeviceInfo device, IHttpClient ihttpClient, ILog log)
		{
			IsDisposed = false;
			_log = log;
			DeviceInfo = device;
			Client = new GlobalCacheDevice(ihttpClient, DeviceInfo.ConfigURL);
			// Port starts at 1 and is passed both to ITachApi and to each PrepareforSend call.
			Port = 1;
			iTach = new ITachApi(1, Port, log);

			// Blocks the constructor until the connect attempt completes.
			AsyncHelper.RunSync(()=>iTach.Connect(device.IpAddress, 4998));
		}

		public short Port { get; private set; }

		public bool IsOnline
		{
			get
			{
				return _isOnline;
			}
		}

		/// <summary>
		/// Any exception from the session check is logged and reported as offline rather than
		/// thrown.
		/// </summary>
		private bool _isOnline
		{
			get
			{
				try
				{
					if (iTach.IsConnectionActive)
						return true;
				}
				catch (Exception e)
				{
					_log.Event(LogEventLevel.Critical, "Error testing for device Online " + e.Message);
				}


				return false;
			}
		}


		public void Dispose()
		{
			// The guard keeps a second Dispose call from touching the session or the client again.
			if (!IsDisposed)
			{
				iTach?.Disconnect();
				Client?.Dispose();
				iTach?.Dispose();
			}

			IsDisposed = true;
		}

		public event EventHandler DeviceStateChange;

		public async Task<IrCommandResponseViewModel> SendCommand(FunctionEvent runEvent)
		{
			_log.Event(LogEventLevel.Debug, "Sending Payload");
			// This branch only logs the payload; SendRawReconnect builds the payload again for the
			// actual send.
			if (runEvent.Repeat != null)
			{
				var data = runEvent.data.PrepareforSend(Port, runEvent.Repeat.Value);
				_log.Event(LogEventLevel.Debug, "Payload: " + data);
			}
			else
			{
				var data = runEvent.data.PrepareforSend(Port);

				_log.Event(LogEventLevel.Debug, "Payload: " + data);
			}

			return await SendRawReconnect(runEvent);
		}

		public async Task<List<IrCommandResponseViewModel>> SendCommands(IEnumerable<FunctionEvent> runEvents)
		{
			if (activeCommand != null)
				foreach (var previousEvent in activeCommand)
					previousEvent.IsCancelled = true;
			// Materialised once, so the cancel flags set here and the loop below work on the same
			// objects.
			var events = runEvents as FunctionEvent[] ?? runEvents.ToArray();

			activeCommand = events;
			// Reset after the old batch is cancelled, so an event object that appears in both
			// batches still runs.
			foreach (var functionEvent in events) functionEvent.IsCancelled = false;

			return await SendCommandsAsync(events);
		}

		public async Task<List<IrCommandResponseViewModel>> SendCommandsAsync(IEnumerable<FunctionEvent> runEvents)
		{
			var uiResponseResult = new List<IrCommandResponseViewModel>();
			foreach (var functionEvent in runEvents)
				if (functionEvent.IsCancelled == false)
				{
					_log.Event(LogEventLevel.Verbose, "Sending Command " + functionEvent.IrFunction);
					uiResponseResult.Add(await SendRawReconnect(functionEvent));
					// MsDelay's getter never returns null, so each sent event is followed by
					// Task.Delay, with 0 ms when no delay was set.
					if (functionEvent.MsDelay != null)
					{
						_log.Event(LogEventLevel.Verbose, $"Post Command Delay {functionEvent.MsDelay ?? 1}");
						await Task.Delay(functionEvent.MsDelay ?? 1);
					}
				}

			return uiResponseResult;
		}

		/// <summary>
		/// Sends one event, reconnecting and resending once if the session is down or the send
		/// returns null. The result is reported as a failure when the last send got no reply.
		/// </summary>
		private async Task<IrCommandResponseViewModel> SendRawReconnect(FunctionEvent functionEvent)
		{
			var data = functionEvent.data.PrepareforSend(Port);
			// With Repeat set, the repeat-aware overload also rewrites the repeat field of the
			// sendir string.
			if (functionEvent.Repeat != null)
			{
				data = functionEvent.data.PrepareforSend(Port, functionEvent.Repeat.Value);
			}

			byte[] reply;
			if (iTach.IsConnectionActive)
			{
				reply = await iTach.SendRaw(data);
				if (reply == null)
				{
					_log.Event(LogEventLevel.Error, "Send Attempt Failed Reconnecting ");
					await iTach.Connect(DeviceInfo.IpAddress, 4998);
					_log.Event(LogEventLevel.Error, "Connected .. resending ");
					reply = await iTach.SendRaw(data);
				}
			}
			else
			{
				_log.Event(LogEventLevel.Error, "Reconnecting ");
				await iTach.Connect(DeviceInfo.IpAddress, 4998);
				_log.Event(LogEventLevel.Error, "Connected ");
				reply = await iTach.SendRaw(data);
			}

			return new IrCommandResponseViewModel(functionEvent, reply != null);
		}

		/// <summary>
		/// Tears down the session and reconnects synchronously on the new port; short.Parse throws
		/// on non-numeric or out-of-range text before the session is touched.
		/// </summary>
		public void SetPort(string port)
		{
			Port = short.Parse(port);
			iTach.Disconnect();
			iTach.Dispose();
			iTach = new ITachApi(1, Port, _log);
			iTach.Connect(DeviceInfo.IpAddress, 4998).Wait();
		}

		public void SetPort(short port)
		{
			// The old session is closed before Port changes, and the new ITachApi is built with
			// the new port; Wait blocks until it is connected.
			iTach.Disconnect();
			iTach.Dispose();
			Port = port;
			iTach = new ITachApi(1, Port, _log);
			iTach.Connect(DeviceInfo.IpAddress, 4998).Wait();
		}

		public void StopSend()
		{
			iTach.StopCommand();
		}

		#region Events

		protected virtual void OnDeviceStateChange()
		{
			DeviceStateChange?.Invoke(this, EventArgs.Empty);
		}

		#endregion

	}
}
