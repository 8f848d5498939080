/*
 * Outcome of sending one event; the parameterless constructor leaves success false, so Status
 * reads "Fail" and FunctionEvent is null.
 */
namespace GlobalCacheConfigurator.Models
{
    public class IrCommandResponseViewModel
    {
        private readonly bool _success;

		public IrCommandResponseViewModel() { }

		public IrCommandResponseViewModel(FunctionEvent functionEvent, bool success)
        {
            _success = success;
            FunctionEvent = functionEvent;
        }

        public FunctionEvent FunctionEvent { get; }

        public string Status => !_success ? "Fail" : "Success";
    }
}
