namespace Sellevan.Logging.Abstractions
{
    /// <summary>
    /// The sinks a logger writes to, each of which can be switched on or off.
    /// </summary>
    public enum SinkConditionType
    {
        CrestronConsole,
        File,
        Console,
        SeqSink
    }
}
