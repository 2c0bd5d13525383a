/*
 * Contract for listing a game's save states under an emulator and launching straight into one.
 */
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

public interface ISaveStateService
{
    Task<IReadOnlyList<SaveStateInfo>> ListAsync(RetroGame game, EmulatorConfig emulator);
    Task<bool> LaunchToStateAsync(RetroGame game, SaveStateInfo state, EmulatorConfig emulator);
}
