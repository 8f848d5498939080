namespace Sellevan.Logging.Abstractions
{
    /// <summary>
    /// Ascending severity, so levels compare by their numeric value. Info is another name for
    /// Information.
    /// </summary>
    public enum LogEventLevel
    {
        Verbose,
        Debug,
        Information,
        Info = Information,
        Warning,
        Error,
        Critical
    }
}
