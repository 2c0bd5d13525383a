/*
 * Contract for synchronous config writes and path lookups, each keyed by the EmulatorConfig passed
 * in.
 */
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

public interface IRetroArchConfigService
{
    void WritePortableConfig(EmulatorConfig emulator);
    void EnableControllerAutoconfig(EmulatorConfig emulator);
    string GetCfgPath(EmulatorConfig emulator);
    void EnsureKeyboardSafety(EmulatorConfig emulator);
}
