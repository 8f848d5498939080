namespace Sellevan.Licencing.Common.Models
{
    /// <summary>
    /// The outcome of a licence check: the server's status, or "cached" / "unreachable" when the
    /// server could not be asked.
    /// </summary>
    public class LicenceVerdict
    {
        public string Status { get; set; }

        public string Message { get; set; }
    }
}
