namespace Sellevan.GlobalCache.IRDatabase.ViewModels
{
    public class Model
    {
        /// <summary>
        /// Id is kept as text, and fields left out of the answer stay null.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Brand { get; set; }
        public string Type { get; set; }
        public string Notes { get; set; }
    }
}
