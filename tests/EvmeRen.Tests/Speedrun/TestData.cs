using System.Runtime.CompilerServices;

namespace EvmeRen.Tests.Speedrun;

/// <summary>The small data files beside these tests, found from this source file's folder.</summary>
internal static class TestData
{
    public static string PathOf(string name, [CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "Data", name);
}
