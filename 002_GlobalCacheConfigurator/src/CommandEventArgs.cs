/*
 * Event data naming a command by id and name, and telling whether it has events and how many.
 */
using System;

namespace GlobalCacheConfigurator
{
	public class CommandEventArgs:EventArgs
	{
		public CommandEventArgs()
		{
		}

		public string CommandId { get; set; }
		public bool HasEvents { get; set; }
		public string CommandName { get; set; }
		public int Count { get; set; }
	}
}
