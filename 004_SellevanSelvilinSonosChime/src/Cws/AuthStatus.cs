namespace Sellevan.Selvilin.SonosChime.Cws
{
    /// <summary>Authorization state returned by the driver's /auth routes.</summary>
    public class AuthStatus
    {
        /// <summary>True once the account has been authorized.</summary>
        public bool Authorized { get; set; }

        /// <summary>The link that starts the authorization.</summary>
        public string AuthorizeUrl { get; set; }

        /// <summary>
        /// Free text sent with the state; a null value is serialized as JSON null.
        /// </summary>
        public string Message { get; set; }
    }
}
