using EvmeRen.Services.Server;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Republishes the local library to the server (the library proof) after an import changed it,
    /// trying again a few times with a growing pause when the server does not take it.
    /// </summary>
    public static class OfflineInventorySync
    {
        private const int Attempts = 3;

        public static async Task<bool> RefreshWithRetryAsync(CancellationToken ct)
        {
            var proof = App.Services?.GetService<LibraryProofClient>();
            if (proof == null || App.Services?.GetService<ServerAuthBridge>()?.IsSignedIn != true) return false;
            for (int attempt = 1; attempt <= Attempts; attempt++)
            {
                if (await proof.ResyncLibraryAsync(ct, force: true).ConfigureAwait(false)) return true;
                if (attempt < Attempts) await Task.Delay(TimeSpan.FromSeconds(5 * attempt), ct).ConfigureAwait(false);
            }
            return false;
        }
    }
}
