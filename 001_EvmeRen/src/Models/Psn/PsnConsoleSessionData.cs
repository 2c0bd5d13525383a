/*
 * Wraps a list of console sessions with a schema version string.
 */
namespace EvmeRen.Models.Psn;

public class PsnConsoleSessionData
{
    public System.Collections.Generic.List<PsnConsoleSession> Sessions { get; set; } = new();
    public string SchemaVersion { get; set; } = "1.0";
}
