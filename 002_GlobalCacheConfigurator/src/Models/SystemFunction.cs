/*
 * A named command with a random GUID id, an optional comma-separated alias list and a list of
 * events numbered from 1 by Order. Adding an event appends it at Count + 1, removing one closes
 * the gap, and Run hands the whole list to a device as one batch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace GlobalCacheConfigurator.Models
{
	public class SystemFunction
	{
		public SystemFunction(string name, int order, string alias)
		{
			
			Order = order;
			Name = name;
			Events = new List<FunctionEvent>();
			Id = Guid.NewGuid().ToString();
			Alias = alias;
		}

		public string Alias { get; set; }

		public string Id { get; set; }
		
		public int Order { get; set; }

		public string Name { get; set; }

		public List<FunctionEvent> Events { get; set; }


		public bool HasEvents => Events.Count() != 0;

		public int EventCount => Events.Count;


		public IEnumerable GetEvents()
		{
			return Events.AsEnumerable();
		}

		public FunctionEvent GetEvent(string eventId)
		{
			return Events.FirstOrDefault(x => x.Id == eventId);
		}

		public FunctionEvent AddEvent(FunctionEvent newEvent)
		{
			// Order is 1-based, so with three events the new one gets 4; the caller's object
			// itself is stored.
			newEvent.SetOrder(Events.Count + 1);
			Events.Add(newEvent);
			return newEvent;
		}

		public bool RemoveEvent(string eventId)
		{
			var removedEvent = Events.FirstOrDefault(x => x.Id == eventId);
			if (removedEvent != null)
			{
				var deletedOrder = removedEvent.Order;
				Events.Remove(removedEvent);
				// Closes the gap: removing order 2 from orders 1, 2 and 3 leaves 1 and 2.
				foreach (var evt in Events)
					if (evt.Order > deletedOrder)
						evt.SetOrder(evt.Order - 1);
				
				foreach (var evt in Events)
					Console.WriteLine($"{evt.Id} {evt.Order}");

				return true;
			}

			return false;
		}

		public FunctionEvent UpdateEvent(string eventId, FunctionEvent functionEvent)
		{
			var selectedEvent = Events.FirstOrDefault(x => x.Id == eventId);
			if (selectedEvent != null)
			{
				if (functionEvent.IrFunction != null) selectedEvent.IrFunction = functionEvent.IrFunction;

				if (functionEvent.Repeat != null) selectedEvent.Repeat = functionEvent.Repeat;

				// MsDelay reads as 0 when unset, so this always copies, and an update that set no
				// delay writes 0.
				if (functionEvent.MsDelay != null) selectedEvent.MsDelay = functionEvent.MsDelay;

				if (functionEvent.data != null) selectedEvent.data = functionEvent.data;

				return selectedEvent;
			}

			return null;
		}

		public void Run(GlobalCacheActiveDevice globalCacheActiveDevice)
		{
			// The returned task is not awaited, so Run returns before sending finishes and the
			// responses are dropped.
			globalCacheActiveDevice?.SendCommands(Events);
		}

		public bool PossibleMatch(string commandName)
		{
			if (string.Equals(Name, commandName, StringComparison.CurrentCultureIgnoreCase))
				return true;
			if (string.IsNullOrEmpty(Alias))
				return false;
			// Entries are not trimmed: in "Power, On" the second alias is " On" and does not match
			// "On".
			var aliases =Alias.Split(',');
			foreach ( var entry in aliases)
				if (string.Equals(entry, commandName, StringComparison.InvariantCultureIgnoreCase))
					return true;
			return false;
		}
	}
}
