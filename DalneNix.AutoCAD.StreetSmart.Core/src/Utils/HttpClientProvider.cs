using System.Net.Http;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    /// <summary>
    /// The one HttpClient the plug-in shares, so connections are reused across requests.
    /// </summary>
    public static class HttpClientProvider
    {
        public static HttpClient Shared { get; } = new HttpClient();
    }
}
