namespace Sellevan.Logging
{
    /// <summary>
    /// Which sinks a logger from <see cref="LogFactory"/> writes to. Each can be switched later
    /// through ILog.SetCondition.
    /// </summary>
    public class SinkCondition
    {
        public bool CrestronConsole { get; set; }
        public bool File { get; set; }
        public bool Console { get; set; }
        public bool SeqSink { get; set; }
    }
}
