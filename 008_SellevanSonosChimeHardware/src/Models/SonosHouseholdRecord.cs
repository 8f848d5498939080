/*
 * Small Sonos data types: a household and a player with their ids and names, token state for the
 * Sonos login, and a success-or-failure result with a message for chime operations.
 */
namespace Sellevan.SonosChime.Hardware.Models
{
    public class SonosHousehold
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class SonosPlayer
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Whether this player can take an audio clip.
        /// </summary>
        public bool SupportsAudioClip { get; set; }
    }

    public class SonosAuthState
    {
        public bool IsAuthenticated { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        /// <summary>
        /// Token lifetime in seconds, as ExpiresIn; LastModificationDate records when the state
        /// last changed.
        /// </summary>
        public int ExpiresIn { get; set; }

        public System.DateTimeOffset LastModificationDate { get; set; }

        /// <summary>
        /// A refresh token counts as present only when it is non-empty and not the literal "--".
        /// </summary>
        public bool HasRefreshToken => !string.IsNullOrEmpty(RefreshToken) && RefreshToken != "--";
    }

    public class ChimeResult
    {
        /// <summary>
        /// The private constructor means results can only be made through Ok or Fail. Ok's message
        /// is optional, while Fail takes one.
        /// </summary>
        private ChimeResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        public bool Success { get; private set; }
        public string Message { get; private set; }

        public static ChimeResult Ok(string message = null) => new ChimeResult(true, message);
        public static ChimeResult Fail(string message) => new ChimeResult(false, message);
    }
}
