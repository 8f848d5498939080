namespace Sellevan.Cws
{
    public static class HttpCwsResources
    {
        public const string GET = "GET";
        public const string POST = "POST";
        public const string PUT = "PUT";
        public const string PATCH = "PATCH";
        public const string DELETE = "DELETE";
        /// <summary>
        /// The content type of every JSend body that the controller and the response extensions
        /// write.
        /// </summary>
        public const string ContentTypeJson = "application/json";
    }
}
