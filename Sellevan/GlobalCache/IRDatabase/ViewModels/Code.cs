namespace Sellevan.GlobalCache.IRDatabase.ViewModels
{
    /// <summary>
    /// One function of a code set with its IR codes in sendir text.
    /// </summary>
    public class Code
    {
        public string SetId { get; set; }
        public string Function { get; set; }
        public string Code1 { get; set; }
        public string Code2 { get; set; }
        public string HexCode1 { get; set; }
        public string HexCode2 { get; set; }
    }
}
