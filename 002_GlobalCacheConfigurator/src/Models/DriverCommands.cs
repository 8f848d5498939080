/*
 * Keeps the ordered list of named commands, each with its own list of events, and routes edits to
 * the SystemFunction matched by Id. After an add or change it raises CommandEventListChanged with
 * the command's id, name and event count, so listeners can refresh. Exceptions thrown by listeners
 * are logged and not passed back to the caller. Lookups by an unknown id return null or false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Sellevan.Logging.Abstractions;

namespace GlobalCacheConfigurator.Models
{
	public class DriverCommands
	{
		private readonly ILog _log;

		public DriverCommands(ILog log)
		{
			_log = log;
			CommandList = new List<SystemFunction>();
		}

		public List<SystemFunction> CommandList { get; }

		public event EventHandler<CommandEventArgs> CommandEventListChanged;

		/// <summary>
		/// Empties every command's events without raising CommandEventListChanged; call
		/// NotifyEventStates afterwards to refresh listeners.
		/// </summary>
		public void clearEvents()
		{
			foreach(var cmd in CommandList)
			  cmd.Events.Clear();
		}

		public void NotifyEventStates()
		{
			foreach (var cmd in CommandList)
			   
					OnEventAddedOrRemoved(cmd);
		}

		public void AddCommand(string name)
		{
			// A duplicate is an exact name match, case included; Order is 1-based, so with two
			// commands the new one gets 3.
			if (CommandList.All(x => x.Name != name))
			{
				var order = CommandList.Count + 1;
				SystemFunction newCommand = new SystemFunction(name, order, null);
				// Raised before the command is added to CommandList, so a handler cannot find it
				// there yet.
				OnEventAddedOrRemoved(newCommand);
				CommandList.Add(newCommand);
			}
			else
			{
				throw new ArgumentException("Name is not Unique");
			}
		}

		public void AddCommand(string name, string alias)
		{
			if (CommandList.All(x => x.Name != name))
			{
				var order = CommandList.Count + 1;
				var newCommand = new SystemFunction(name, order,alias);
				OnEventAddedOrRemoved(newCommand);
				CommandList.Add(newCommand);
			}
			else
			{
				throw new ArgumentException("Name is not Unique");
			}
		}

		public void RemoveCommand(SystemFunction command)
		{
			// Removal neither renumbers the remaining commands' Order nor raises
			// CommandEventListChanged.
			CommandList.Remove(command);
		}

		public FunctionEvent AddEvent(SystemFunction actioncommand, FunctionEvent newevent)
		{


			var response = actioncommand?.AddEvent(newevent);

			OnEventAddedOrRemoved(actioncommand);

			return response;
		}

		public FunctionEvent AddEventByCommandID(string commandId, FunctionEvent newevent)
		{
			var actioncommand = CommandList.FirstOrDefault(x => x.Id == commandId);
			if (actioncommand == null)
			{
				return null;
			}


			return AddEvent(actioncommand, newevent);

		}

		private void OnEventAddedOrRemoved(SystemFunction cmd)
		{
			try
			{
				CommandEventListChanged?.Invoke(this,
					new CommandEventArgs
					{
						CommandId = cmd.Id,
						CommandName = cmd.Name,
						HasEvents = cmd.HasEvents,
						Count = cmd.EventCount
					});
			}
			catch (Exception e)
			{
				_log.Exception(e, "Error Invoking CommandEventListChanged");
			}
		}

		public bool RemoveEvent(string commandId, string eventId)
		{
			var selectedActionCommand = CommandList.FirstOrDefault(x => x.Id == commandId);

			if (selectedActionCommand != null)
			{
				var response = selectedActionCommand.RemoveEvent(eventId);


				// Listeners are notified whenever the command exists, even if no event with that
				// id was removed.
				OnEventAddedOrRemoved(selectedActionCommand);

				return response;
			}

			return false;
		}

		public FunctionEvent UpdateEvent(string commandId, string eventId, FunctionEvent data)
		{
			var selectedActionCommand = CommandList.FirstOrDefault(x => x.Id == commandId);
			if (selectedActionCommand != null)
			{
				// Only the non-null fields of data are merged into the stored event, as
				// SystemFunction.UpdateEvent does.
				var response = selectedActionCommand.UpdateEvent(eventId, data);

				OnEventAddedOrRemoved(selectedActionCommand);
				return response;
			}

			return null;
		}


		public IEnumerable GetEventsForCommand(string commandId)
		{
			var selectedActionCommand = CommandList.FirstOrDefault(x => x.Id == commandId);
			// Returns null when commandId matches no command.
			return selectedActionCommand?.GetEvents();
		}


		public FunctionEvent GetEventForCommand(string commandId, string eventId)
		{
			var selectedActionCommand = CommandList.FirstOrDefault(x => x.Id == commandId);
			if (selectedActionCommand != null)
			{
				var response = selectedActionCommand.GetEvent(eventId);
				if (response != null)
					return response;
			}

			return null;
		}
	}
}
