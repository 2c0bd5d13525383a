using System;
using System.Globalization;
using System.Management;
using EvmeRen.Models.Rig;

namespace EvmeRen.Services.Server
{
    /// <summary>Gathers device-identity fields: OEM machine name (WMI Win32_ComputerSystem
    /// Manufacturer/Model), chassis + battery (which kind of device it is), and the computer name.
    /// Best-effort: every field fails soft to empty ('', 0) so a missing WMI bucket never blocks
    /// the caller.</summary>
    public sealed class DeviceIdentityGatherer
    {
        /// <summary>Fills the device-identity fields on an already-gathered <see cref="RigSpecs"/> from
        /// its computer name + WMI system buckets. Runs on the caller's worker thread; never throws.</summary>
        public void Gather(RigSpecs rig)
        {
            if (rig == null) return;
            // Each reader runs in isolation, so fields a later reader fails to fill keep whatever
            // values the rig already had.
            TryRun(() => ReadComputerSystem(rig));
            TryRun(() => ReadChassis(rig));
            TryRun(() => ReadBattery(rig));
            TryRun(() => rig.ComputerName = Environment.MachineName ?? "");
        }

        // Per-reader isolation: a failure in one WMI bucket must not skip the others.
        private static void TryRun(Action a) { try { a(); } catch { /* best-effort */ } }

        // ── Win32_ComputerSystem: Manufacturer/Model (OEM machine name) + PCSystemType (the device class) ──
        private static void ReadComputerSystem(RigSpecs rig)
        {
            using var s = new ManagementObjectSearcher(
                "SELECT Manufacturer, Model, PCSystemType FROM Win32_ComputerSystem");
            foreach (ManagementObject o in s.Get())
            {
                rig.DeviceManufacturer = RigSpecsGatherer.CleanName(o["Manufacturer"]?.ToString() ?? "");
                rig.DeviceModel = RigSpecsGatherer.CleanName(o["Model"]?.ToString() ?? "");
                rig.PcSystemType = ToInt(o["PCSystemType"]);
                // Only the first row is read. If there are no rows, the manufacturer, model and
                // PcSystemType fields are left untouched.
                return; // single system row
            }
        }

        // ── Win32_SystemEnclosure: ChassisTypes[] (SMBIOS enclosure codes; 0 ⇒ unknown) ────
        // The first specific code (anything other than 1 "Other" / 2 "Unknown") wins. If only
        // 1/2 are reported, that code is stored when nothing was recorded yet.
        private static void ReadChassis(RigSpecs rig)
        {
            using var s = new ManagementObjectSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure");
            foreach (ManagementObject o in s.Get())
            {
                // Enclosures with no ChassisTypes array are skipped, and the next enclosure row is
                // tried.
                if (o["ChassisTypes"] is not Array arr) continue;
                int portable = 0;
                foreach (object c in arr)
                {
                    int code = ToInt(c);
                    if (code <= 0) continue;
                    // Code 1 or 2 is only a fallback, and the first one seen wins. For example,
                    // the list [2, 1] records 2 but only when nothing is stored yet, while [2, 9]
                    // stores 9 at once.
                    if (code == 1 || code == 2) { if (portable == 0) portable = code; continue; }
                    // The first specific code on any enclosure ends the whole scan, including any
                    // remaining rows.
                    rig.ChassisType = code;
                    return;
                }
                if (portable != 0 && rig.ChassisType == 0)
                {
                    rig.ChassisType = portable;
                }
            }
        }

        // ── Win32_Battery: any rows ⇒ a battery device exists (laptop/tablet/UPS) → HasBattery ──
        private static void ReadBattery(RigSpecs rig)
        {
            using var s = new ManagementObjectSearcher("SELECT BatteryStatus FROM Win32_Battery");
            foreach (ManagementObject o in s.Get())
            {
                // The BatteryStatus value is ignored; the existence of a single row is enough.
                // With no rows, HasBattery is left as it was.
                rig.HasBattery = true;
                return;
            }
        }

        private static int ToInt(object? v)
        {
            // Null, non-numeric and overflowing values all map to 0, which the callers treat as
            // unknown or skip.
            try { return v == null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }
    }
}
