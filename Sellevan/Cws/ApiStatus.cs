namespace Sellevan.Cws
{
    /// <summary>
    /// The JSend statuses, plus Ok, which the configurator answers for a success.
    /// </summary>
    public enum ApiStatus
    {
        Success,
        Fail,
        Error,
        Ok
    }
}
