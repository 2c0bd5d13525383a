namespace EvmeRen;

/// <summary>
/// The single-instance mutex name App claims at start: the normal name, or for a marker-isolated
/// verify instance a distinct name keyed on its folder. Apart from App so the rule needs no WPF.
/// </summary>
public static class SingleInstanceName
{
    public static string Resolve(string mutexName, bool isolatedVerifyInstance, string? baseDirectory)
    {
        if (!isolatedVerifyInstance)
        {
            return mutexName;
        }

        // Isolated verify instance: a DISTINCT, path-keyed name. Keying on
        // AppDomain.BaseDirectory (FNV-1a hash of the uppercased path) means two
        // different test-copy folders never collide with each other, and the name
        // never falls through to the real app's own instance.
        try
        {
            string baseDir = baseDirectory ?? string.Empty;
            unchecked
            {
                // FNV-1a 32-bit offset basis and prime; the unchecked block lets the multiply wrap
                // around as the hash requires.
                uint hash = 2166136261u;
                // Uppercased so the same folder spelled with different letter case yields the same
                // name, as Windows paths are case-insensitive.
                string upper = baseDir.ToUpperInvariant();
                for (int i = 0; i < upper.Length; i++)
                {
                    hash ^= upper[i];
                    hash *= 16777619u;
                }

                // X8 gives a fixed eight hex digits, so each distinct folder hash gives its own
                // mutex name.
                return $"Global\\EvmeRen_SingleInstance_A7F2C9E1_VERIFY_{hash:X8}";
            }
        }
        catch
        {
            // Still distinct from the normal name, so a failure here never takes the real app's
            // single-instance slot.
            return mutexName + "_VERIFY";
        }
    }
}
