/*
 * Exposes a single HttpClient, created once without any configuration, for every caller to share.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace EvmeRen.Services.Core;

public static class HttpService
{
    private static readonly HttpClient httpClient = new HttpClient();

    public static HttpClient Client => httpClient;
}
