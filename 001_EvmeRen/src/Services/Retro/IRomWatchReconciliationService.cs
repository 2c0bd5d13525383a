/*
 * Contract for per-folder watches, reporting renames, additions and missing ROMs through three
 * separate events.
 */
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

public interface IRomWatchReconciliationService
{
    void Start();
    void AddWatch(RetroPlatform platform, string folder);
    void RemoveWatch(string folder);
    event EventHandler<RomReconcileResult> RenamesDetected;
    event EventHandler<RomReconcileResult> AddsDetected;
    event EventHandler<RomReconcileResult> MissingDetected;
}
