/*
 * Finds Steam's binary appinfo.vdf cache and reads the entry for one app id to estimate its
 * install size. It adds up the "maxsize" value of every depot under "depots" and formats the total
 * in GiB with two decimals and a " GB" suffix. The file is read as a 12-byte header followed by
 * length-prefixed entries, and entries for other apps are skipped. Null is returned when the file
 * or the entry is missing, when no size is found, or on any exception.
 */
using System.IO;
using System.Linq;
using System.Text;
using ValveKeyValue;

namespace EvmeRen.Services.Platform;

public static class SteamAppInfoService
{
    // Find the Steam appinfo binary cache and extract the approximate game install size as a "GB" string
    public static string GetSteamGameSizeFromAppInfo(uint appId)
    {
        try
        {
            string? appInfoPath = null;
            // Probe likely Steam roots for any available drive
            foreach (var drive in Directory.GetLogicalDrives())
            {
                // The first path that exists wins, checked drive by drive in the order
                // GetLogicalDrives returns them.
                var paths = new[]
                {
                    Path.Combine(drive, "Program Files (x86)", "Steam", "appcache", "appinfo.vdf"),
                    Path.Combine(drive, "Program Files", "Steam", "appcache", "appinfo.vdf"),
                    Path.Combine(drive, "Steam", "appcache", "appinfo.vdf")
                };
                foreach (var p in paths)
                {
                    if (File.Exists(p)) { appInfoPath = p; break; }
                }
                if (appInfoPath != null) break;
            }

            if (appInfoPath == null || !File.Exists(appInfoPath))
                return null;

            using (var fs = new FileStream(appInfoPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var br = new BinaryReader(fs, Encoding.UTF8))
            {
                // Header: three uint32 values; only the version is used later, to size the
                // change-number field.
                uint magic = br.ReadUInt32();
                uint version = br.ReadUInt32();
                uint univ = br.ReadUInt32();

                while (fs.Position < fs.Length)
                {
                    // Each entry is an app id and a byte length. Reading stops at app id 0, at a
                    // length over 0x6400000 bytes (100 MiB), or at a short read, so a damaged file
                    // ends the scan instead of reading past the end.
                    uint entryAppId = br.ReadUInt32();
                    uint size = br.ReadUInt32();
                    if (entryAppId == 0) break;
                    if (size > 0x6400000) break;

                    var buffer = br.ReadBytes((int)size);
                    if (buffer.Length < size) break;

                    // The body is read before this check even for other apps, which keeps the
                    // stream lined up on the next entry header.
                    if (entryAppId != appId) continue;

                    // Layout per entry:
                    // uint32 revision
                    // uint32 field2 (flags)
                    // byte sha1[20]
                    // uint64 changeNumber (version >= 28)
                    // blob: binary VDF data
                    using (var ms = new MemoryStream(buffer))
                    using (var r = new BinaryReader(ms))
                    {
                        uint rev = r.ReadUInt32();
                        uint flags = r.ReadUInt32();
                        _ = r.ReadBytes(20);
                        // From version 28 the change number is 8 bytes, before that 4; a wrong
                        // width would shift the start of the VDF data.
                        ulong changeNum = version >= 28 ? r.ReadUInt64() : r.ReadUInt32();

                        int remaining = (int)(buffer.Length - ms.Position);
                        // Any VDF payload that is empty or over 50 MiB is rejected.
                        if (remaining <= 0 || remaining > 50 * 1024 * 1024)
                            return null;

                        var vdfBlob = r.ReadBytes(remaining);
                        using (var vdfMs = new MemoryStream(vdfBlob))
                        {
                            var serializer = KVSerializer.Create(KVSerializationFormat.KeyValues1Binary);
                            var data = serializer.Deserialize(vdfMs);

                            long totalSize = 0;
                            // Depots without a numeric maxsize are skipped. Example: depots of
                            // 3221225472 and 2147483648 bytes add up to 5368709120, which is shown
                            // as 5.00 GB.
                            var depotsSection = data.Children.FirstOrDefault(c => c.Name == "depots");
                            if (depotsSection != null)
                            {
                                foreach (var depot in depotsSection.Children)
                                {
                                    var maxSizeNode = depot.Children.FirstOrDefault(c => c.Name == "maxsize");
                                    if (maxSizeNode != null && long.TryParse(maxSizeNode.Value?.ToString(), out long depotSize))
                                    {
                                        totalSize += depotSize;
                                    }
                                }
                            }

                            if (totalSize > 0)
                            {
                                double gb = totalSize / (1024.0 * 1024.0 * 1024.0);
                                // "F2" follows the current culture, so the decimal separator may
                                // be a comma.
                                return gb.ToString("F2") + " GB";
                            }
                        }

                        // Once the matching entry is found, the scan ends here even when it has no
                        // size.
                        return null;
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        return null;
    }
}
