/*
 * Persists the Rankings card design number as JSON passed through EncryptionService, in one file
 * under the data folder. A read falls back to the default design on any failure, and a failed
 * write is silently ignored. Both public methods clamp the value into range and run under one
 * lock.
 */
using System.IO;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Local store for the active Rankings card design (1..5): one small
    /// encrypted JSON blob under the data folder, read on load and
    /// rewritten on every design switch.
    /// </summary>
    public static class RankingsDesignStore
    {
        public const int MinDesign = 1;
        public const int MaxDesign = 5;
        public const int DefaultDesign = 2;

        private static string FilePath
            => Path.Combine(SettingsService.GetDataFolderPath(), "H3Z7K.sysdat");

        private sealed class DesignState
        {
            /// <summary>
            /// This default also applies when the stored JSON omits Design.
            /// </summary>
            public int Design { get; set; } = DefaultDesign;
        }

        private static readonly object _lock = new();

        private static DesignState Read()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = EncryptionService.DecryptString(File.ReadAllText(FilePath));
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        var state = JsonSerializer.Deserialize<DesignState>(json);
                        if (state != null) return state;
                    }
                }
            }
            catch { }
            // A missing, empty, undecryptable or malformed file all yield DefaultDesign.
            return new DesignState();
        }

        private static void Write(DesignState state)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(FilePath, EncryptionService.EncryptString(JsonSerializer.Serialize(state)));
            }
            catch { }
        }

        /// <summary>
        /// For example, 0 becomes 1, 9 becomes 5, and 3 stays 3.
        /// </summary>
        private static int Clamp(int v) => v < MinDesign ? MinDesign : (v > MaxDesign ? MaxDesign : v);

        public static int GetDesign()
        {
            // Clamping on read also covers an out-of-range number stored in the file.
            lock (_lock) { return Clamp(Read().Design); }
        }

        public static void SetDesign(int design)
        {
            // The read-modify-write happens under the lock so concurrent SetDesign calls in this
            // process cannot interleave.
            lock (_lock)
            {
                var state = Read();
                state.Design = Clamp(design);
                Write(state);
            }
        }
    }
}
