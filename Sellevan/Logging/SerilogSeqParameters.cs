namespace Sellevan.Logging
{
    /// <summary>
    /// Where the Seq sink posts its events, and the API key it posts them with.
    /// </summary>
    public class SerilogSeqParameters
    {
        public string ApiKey { get; set; }
        public string ServerUrl { get; set; }
    }
}
