using System.Runtime.CompilerServices;
using System.Text.Json;

namespace EvmeRen.Tests.Pulse;

/// <summary>The response files under Pulse/Data, found from this source file's own folder.</summary>
internal static class PulseTestData
{
    /// <summary>The options the feed client reads every server response with.</summary>
    public static readonly JsonSerializerOptions ServerJson = new() { PropertyNameCaseInsensitive = true };

    public static string Read(string name, [CallerFilePath] string here = "")
        => File.ReadAllText(Path.Combine(Path.GetDirectoryName(here)!, "Data", name));
}
