namespace Sellevan.Licencing.Common.Models
{
    /// <summary>
    /// A licence the licence server has validated, as the licensing client caches it.
    /// </summary>
    public class LicenceEntity
    {
        public string ProductId { get; set; }

        public string Domain { get; set; }

        public string LicenceKey { get; set; }

        public string Hash { get; set; }

        /// <summary>
        /// The server's expiry date; empty for a licence that does not expire.
        /// </summary>
        public string LicenceExpire { get; set; }

        public string ValidatedUtc { get; set; }
    }
}
