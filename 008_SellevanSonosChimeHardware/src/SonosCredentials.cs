namespace Sellevan.SonosChime.Hardware
{
    /// <summary>
    /// Where Sonos sends the browser back to after sign-in. The code arrives in the query string,
    /// and the instance id tells the page which driver instance it belongs to.
    /// </summary>
    public static class SonosCredentials
    {
        private const string CallbackPage = "https://sonos.vendor.example/callback";

        public static string RedirectUri(string instanceId)
        {
            // Example: "00_CHSONOSCHIME_DoorChime1" gives
            // "https://sonos.vendor.example/callback?instance=00_CHSONOSCHIME_DoorChime1".
            return CallbackPage + "?instance=" + System.Uri.EscapeDataString(instanceId ?? "");
        }
    }
}
