namespace Sellevan.GlobalCache.IRDatabase.ViewModels
{
    public class Brand
    {
        /// <summary>
        /// Json.NET matches JSON names to properties without regard to case.
        /// </summary>
        public string Name { get; set; }
    }
}
