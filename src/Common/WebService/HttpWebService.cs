/*
 * Holds a shared User-Agent string for HTTP requests.
 */
namespace MovieMaker.Common.WebService
{
    public static class HttpWebService
    {
        public const string UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) UpdateService/1.0";
    }
}
