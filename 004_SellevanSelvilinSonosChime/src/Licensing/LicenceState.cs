namespace Sellevan.Selvilin.SonosChime.Licensing
{
    /// <summary>
    /// Unverified is the default, before any check has run.
    /// </summary>
    public enum LicenceState
    {
        Unverified,
        Licensed,
        Rejected
    }
}
