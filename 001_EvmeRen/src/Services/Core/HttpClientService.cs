using System;
using System.Net.Http;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Shared HttpClient instances, reused for the lifetime of the application.
    /// No default request headers are set on the shared <c>Client</c>; do not
    /// add per-user headers such as <c>Authorization</c> to it.
    /// </summary>
    public static class HttpClientService
    {
        /// <summary>
        /// Shared across all callers. Per-request headers belong on each HttpRequestMessage, not
        /// here.
        /// </summary>
        public static readonly HttpClient Client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15),
        };

        /// <summary>
        /// Client for large downloads: no timeout, and no automatic
        /// decompression configured.
        /// </summary>
        public static readonly HttpClient DownloadClient = new HttpClient
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
    }
}
