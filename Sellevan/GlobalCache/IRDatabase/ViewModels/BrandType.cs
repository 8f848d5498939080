namespace Sellevan.GlobalCache.IRDatabase.ViewModels
{
    public class BrandType
    {
        /// <summary>
        /// Fields left out of the answer stay null.
        /// </summary>
        public string Brand { get; set; }
        public string Type { get; set; }
    }
}
