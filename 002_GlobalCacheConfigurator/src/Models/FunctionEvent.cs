/*
 * One step of a command: IR data, an optional repeat count and post-send delay, a 1-based order
 * and a cancel flag.
 */
namespace GlobalCacheConfigurator.Models
{
	public class FunctionEvent
	{
		private int? _msDelay;

		public string Id { get; set; }

		public string IrFunction
		{
			get;
			set;
		}

		public int? MsDelay
		{
			// An unset delay reads as 0, never null.
			get { return _msDelay ?? 0; }
			set { _msDelay = value; }
		}

		public int? Repeat
		{
			get;
			set;
		}

		public IrData data { get; set; }

		public bool IsCancelled { get; set; }

		public int Order { get; set; }

		public void SetOrder(int order)
		{
			Order = order;
		}
	}
}
