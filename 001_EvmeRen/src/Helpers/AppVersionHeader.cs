/*
 * Tags outgoing HTTP traffic with the executing assembly's version under the X-EvmeRen-Version
 * header, either on one request or as a client default.
 */
using System.Net.Http;
using System.Reflection;

namespace EvmeRen.Helpers
{
    public static class AppVersionHeader
    {
        public const string Name = "X-EvmeRen-Version";

        /// <summary>
        /// Read once when the type initializes. If the version is missing or can't be read, it
        /// stays empty and both Apply overloads add nothing.
        /// </summary>
        private static readonly string _current = Resolve();

        public static string Current => _current;

        private static string Resolve()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        public static void Apply(HttpRequestMessage request)
        {
            try
            {
                if (request == null || string.IsNullOrEmpty(_current)) return;
                request.Headers.TryAddWithoutValidation(Name, _current);
            }
            catch { }
        }

        public static void Apply(HttpClient client)
        {
            try
            {
                if (client == null || string.IsNullOrEmpty(_current)) return;
                client.DefaultRequestHeaders.TryAddWithoutValidation(Name, _current);
            }
            catch { }
        }
    }
}
