using EvmeRen.Services.Server;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Sign-in settings (OAuth client ids, redirect and endpoint URLs, match rules) read from the
    /// server's remote config, with the caller's default when the key is absent, blank, or the config
    /// is not available yet.
    /// </summary>
    public static class LoginConfig
    {
        public static string Get(string key, string defaultValue)
        {
            if (string.IsNullOrWhiteSpace(key)) return defaultValue;
            try
            {
                var provider = App.Services?.GetService<IRemoteConfigProvider>();
                var value = provider?.GetString(key, defaultValue);
                return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
