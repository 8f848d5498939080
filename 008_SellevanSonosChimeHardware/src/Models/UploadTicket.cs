/*
 * Holds what a ticket request returns: the upload id, the upload URL and its expiry in seconds.
 */
namespace Sellevan.SonosChime.Hardware.Models
{
    public class UploadTicket
    {
        public string UploadId { get; set; }

        public string UploadUrl { get; set; }

        public int ExpiresInSeconds { get; set; }
    }
}
