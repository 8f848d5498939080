namespace Sellevan.Cws.Interfaces
{
    /// <summary>
    /// Nothing is sent until the handler returns, and for each setter the last value wins.
    /// </summary>
    public interface IHttpCwsResponse
    {
        void SetStatusCode(int statusCode);

        void SetContentType(string contentType);

        void SetContent(string content);
    }
}
