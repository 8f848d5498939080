namespace Sellevan.SonosChime.Hardware
{
    /// <summary>
    /// None is 0, so a default value means no source has been chosen.
    /// </summary>
    public enum ChimeSourceKind
    {
        None = 0,
        Catalogue = 1,
        Upload = 2,         // a customer's own recording
        Speech = 3,         // synthesized text
        Url = 4
    }
}
