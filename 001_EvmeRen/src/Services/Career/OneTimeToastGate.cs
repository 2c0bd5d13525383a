using System.IO;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Career;

/// <summary>
/// Remembers which one-time toasts ("activitytoast:&lt;type&gt;", "bgchange:once", ...) have been
/// claimed, so each shows the first time only, across restarts. The claimed keys are kept in one
/// sealed file in the data folder.
/// </summary>
public sealed class OneTimeToastGate
{
    private const string FileName = "OTTG1.sysdat";

    private readonly SecureFileService _secureFile;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private HashSet<string>? _claimed;

    public OneTimeToastGate(SecureFileService secureFile)
    {
        _secureFile = secureFile ?? throw new ArgumentNullException(nameof(secureFile));
    }

    public sealed class ClaimedKeys
    {
        public List<string> Keys { get; set; } = new();
    }

    private static string PathOnDisk() => Path.Combine(SettingsService.GetDataFolderPath(), FileName);

    /// <summary>True the first time a key is claimed, false ever after. A blank key is never claimed.</summary>
    public async Task<bool> TryClaimFirstAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_claimed == null)
            {
                ClaimedKeys? stored = null;
                try { stored = await _secureFile.ReadSecure<ClaimedKeys>(PathOnDisk()).ConfigureAwait(false); }
                catch { }
                _claimed = new HashSet<string>(stored?.Keys ?? new List<string>(), StringComparer.Ordinal);
            }
            if (!_claimed.Add(key)) return false;
            try { await _secureFile.WriteSecure(PathOnDisk(), new ClaimedKeys { Keys = _claimed.ToList() }).ConfigureAwait(false); }
            catch { }
            return true;
        }
        finally { _lock.Release(); }
    }
}
