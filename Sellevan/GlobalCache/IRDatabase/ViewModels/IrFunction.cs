namespace Sellevan.GlobalCache.IRDatabase.ViewModels
{
    public class IrFunction
    {
        /// <summary>
        /// Stays null when the answer leaves it out.
        /// </summary>
        public string FunctionName { get; set; }
    }
}
