/*
 * Decides whether the machine's GPUs run as a linked multi-GPU group. Detect first counts working
 * physical adapters through WMI. It then asks NVAPI, reached through function pointers that
 * nvapi_QueryInterface resolves from numeric IDs, for the largest number of physical GPUs behind
 * any logical GPU; two or more is reported as SLI. Otherwise, two or more working adapters that
 * appear to Direct3D as a single adapter count as linked, labelled by whether both integrated and
 * dedicated names are present. A failure at any step leaves an unlinked result.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace EvmeRen.Services.Rig;

public static class GpuLinkDetector
{
    /// <summary>
    /// Result of Detect. An unlinked result keeps an empty Kind and a LinkedGpuCount of 0, while
    /// PhysicalGpuCount still carries the WMI count.
    /// </summary>
    public sealed class GpuLinkResult
    {
        public bool Linked { get; set; }

        public string Kind { get; set; } = "";

        public int LinkedGpuCount { get; set; }

        public int PhysicalGpuCount { get; set; }
    }

    /// <summary>
    /// Numeric IDs passed to nvapi_QueryInterface to obtain the entry points for the delegates
    /// below.
    /// </summary>
    private const uint IdInitialize = 0x0150E828;

    private const uint IdEnumLogicalGPUs = 0x48B3EA59;

    private const uint IdGetPhysicalGPUsFromLogicalGPU = 0xAEA3FA32;

    private const uint IdUnload = 0xD22BDD7E;

    /// <summary>
    /// Capacity of the handle arrays passed to the enumeration calls.
    /// </summary>
    private const int NvapiMaxGpus = 64;

    private const int NvapiOk = 0;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvInitializeDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvEnumLogicalGpusDelegate(
        [Out] nint[] handles,
        out int count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvPhysicalFromLogicalDelegate(
        nint logical,
        [Out] nint[] physical,
        out int count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvUnloadDelegate();

    /// <summary>
    /// If the library cannot be loaded, this throws, and NvidiaSliPhysicalGpuCount catches the
    /// exception and reports 0.
    /// </summary>
    [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint NvApiQueryInterface(uint id);

    /// <summary>
    /// direct3dAdapterCount is the number of adapters the caller measured through Direct3D.
    /// Example: WMI reports 2 working adapters, NVAPI reports no group, and the caller passes 1, so
    /// the pair is treated as linked.
    /// </summary>
    public static GpuLinkResult Detect(int direct3dAdapterCount)
    {
        var result = new GpuLinkResult();
        try
        {
            result.PhysicalGpuCount = CountWorkingGamingGpus();

            int sli = NvidiaSliPhysicalGpuCount();
            if (sli >= 2)
            {
                result.Linked = true;
                result.Kind = "SLI";
                result.LinkedGpuCount = sli;
                // Keeps the physical count at least as large as the SLI group size.
                if (result.PhysicalGpuCount < sli) result.PhysicalGpuCount = sli;
                return result;
            }

            if (result.PhysicalGpuCount >= 2 && direct3dAdapterCount == 1)
            {
                result.Linked = true;
                result.Kind = HasIntegratedAndDedicated() ? "Dual Graphics" : "CrossFire";
                result.LinkedGpuCount = result.PhysicalGpuCount;
                return result;
            }
        }
        catch
        {}
        return result;
    }

    private static int NvidiaSliPhysicalGpuCount()
    {
        // Records successful initialisation, so the finally block unloads only after an initialise
        // that succeeded.
        bool inited = false;
        try
        {
            nint pInit = NvApiQueryInterface(IdInitialize);
            if (pInit == nint.Zero) return 0;
            var init = Marshal.GetDelegateForFunctionPointer<NvInitializeDelegate>(pInit);
            if (init() != NvapiOk) return 0;
            inited = true;

            nint pEnum = NvApiQueryInterface(IdEnumLogicalGPUs);
            nint pPhys = NvApiQueryInterface(IdGetPhysicalGPUsFromLogicalGPU);
            if (pEnum == nint.Zero || pPhys == nint.Zero) return 0;

            var enumLogical = Marshal.GetDelegateForFunctionPointer<NvEnumLogicalGpusDelegate>(pEnum);
            var physFromLogical = Marshal.GetDelegateForFunctionPointer<NvPhysicalFromLogicalDelegate>(pPhys);

            var logical = new nint[NvapiMaxGpus];
            if (enumLogical(logical, out int logicalCount) != NvapiOk) return 0;
            if (logicalCount <= 0) return 0;

            int bestPhysical = 0;
            // The loop is bounded by both the reported count and the array size. It keeps the
            // largest physical count over all logical GPUs, and a maximum below two maps to 0.
            for (int i = 0; i < logicalCount && i < NvapiMaxGpus; i++)
            {
                if (logical[i] == nint.Zero) continue;
                var phys = new nint[NvapiMaxGpus];
                if (physFromLogical(logical[i], phys, out int physCount) != NvapiOk) continue;
                if (physCount > bestPhysical) bestPhysical = physCount;
            }

            return bestPhysical >= 2 ? bestPhysical : 0;
        }
        catch
        {
            return 0;
        }
        finally
        {
            if (inited)
            {
                try
                {
                    nint pUnload = NvApiQueryInterface(IdUnload);
                    if (pUnload != nint.Zero)
                        Marshal.GetDelegateForFunctionPointer<NvUnloadDelegate>(pUnload)();
                }
                catch {}
            }
        }
    }

    /// <summary>
    /// Counts Win32_VideoController entries whose name passes both name filters and whose
    /// ConfigManagerErrorCode is 0. A missing or unconvertible code becomes -1 and excludes the
    /// device, and any WMI failure returns 0.
    /// </summary>
    public static int CountWorkingGamingGpus()
    {
        int working = 0;
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, ConfigManagerErrorCode FROM Win32_VideoController");
            foreach (ManagementObject mo in searcher.Get())
            {
                string? wmiName = mo["Name"]?.ToString();
                if (string.IsNullOrWhiteSpace(wmiName)) continue;
                if (IsNonPhysical(wmiName)) continue;
                if (!IsGamingAdapter(wmiName)) continue;

                int errCode = -1;
                try { errCode = Convert.ToInt32(mo["ConfigManagerErrorCode"] ?? -1); }
                catch {}

                if (errCode != 0) continue;

                working++;
            }
        }
        catch
        {
            return 0;
        }
        return working;
    }

    /// <summary>
    /// Applies the same filters as CountWorkingGamingGpus, then classifies each remaining lowercase
    /// name as integrated if it matches the integrated-graphics pattern list and as dedicated
    /// otherwise. The method returns true only when at least one of each is present.
    /// </summary>
    private static bool HasIntegratedAndDedicated()
    {
        try
        {
            var names = new List<string>();
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, ConfigManagerErrorCode FROM Win32_VideoController");
            foreach (ManagementObject mo in searcher.Get())
            {
                string? wmiName = mo["Name"]?.ToString();
                if (string.IsNullOrWhiteSpace(wmiName)) continue;
                if (IsNonPhysical(wmiName) || !IsGamingAdapter(wmiName)) continue;
                int errCode = -1;
                try { errCode = Convert.ToInt32(mo["ConfigManagerErrorCode"] ?? -1); }
                catch {}
                if (errCode != 0) continue;
                names.Add(wmiName.ToLowerInvariant());
            }
            bool hasIgpu = false, hasDgpu = false;
            foreach (var n in names)
            {
                if (Regex.IsMatch(n, "uhd graphics|hd graphics|iris|vega \\d|radeon graphics|ryzen"))
                    hasIgpu = true;
                else
                    hasDgpu = true;
            }
            return hasIgpu && hasDgpu;
        }
        catch { return false; }
    }

    /// <summary>
    /// Case-insensitive match against names of basic, software, remote-desktop and virtual
    /// adapters.
    /// </summary>
    private static bool IsNonPhysical(string name)
        => Regex.IsMatch(name, "basic display|basic render|remote display|warp|meta|parsec|virtual|citrix|rdp|teamviewer|idd", RegexOptions.IgnoreCase);

    /// <summary>
    /// Case-insensitive match against vendor and brand keywords; a name with none of them is not
    /// counted.
    /// </summary>
    private static bool IsGamingAdapter(string name)
        => Regex.IsMatch(name, "nvidia|geforce|rtx|gtx|radeon|amd|intel|arc", RegexOptions.IgnoreCase);
}
