/*
 * Estimates GPU memory bandwidth by timing repeated full-texture copies on each hardware adapter
 * through Direct3D 11. MeasureAll enumerates DXGI adapters, skips software adapters and adapters
 * whose names mark them as virtual, and passes each remaining adapter to TimeAdapter. TimeAdapter
 * creates a device, allocates source, destination and CPU-readable staging textures, calibrates a
 * copy count that fills roughly TargetMillis per pass, and keeps the fastest pass. If enumeration
 * fails or no adapter yields a usable figure, MeasureDefaultOnly times the default hardware device
 * instead. Results are sorted fastest first, and Measure reduces them to the single highest
 * figure.
 */
using System.Diagnostics;
using EvmeRen.Models.Rig;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Format = Vortice.DXGI.Format;

namespace EvmeRen.Services.Rig;

public static class GpuBandwidthBenchmark
{
    /// <summary>
    /// Target wall-clock time for one measured pass; TimeAdapter divides it by the calibrated
    /// per-copy time to choose how many copies to queue.
    /// </summary>
    private const int TargetMillis = 400;

    /// <summary>
    /// Upper bound on the adapter indices probed; enumeration also stops at the first index DXGI
    /// reports as absent.
    /// </summary>
    private const int MaxAdapters = 8;

    /// <summary>
    /// Pass count used by the parameterless MeasureAll and, through it, by Measure.
    /// </summary>
    private const int MeasuredPasses = 3;

    public static IReadOnlyList<GpuMeasurement> MeasureAll()
        => MeasureAll(MeasuredPasses, 0, null);

    public static IReadOnlyList<GpuMeasurement> MeasureAll(int passes, Action<double>? onPass)
        => MeasureAll(passes, 0, onPass);

    /// <summary>
    /// Clamps passes to 1..40 and the rest between passes to 0..2000 ms before any device work, so
    /// out-of-range arguments are tolerated.
    /// </summary>
    public static IReadOnlyList<GpuMeasurement> MeasureAll(int passes, int restMs, Action<double>? onPass)
    {
        if (passes < 1) passes = 1;
        if (passes > 40) passes = 40;
        if (restMs < 0) restMs = 0;
        if (restMs > 2000) restMs = 2000;
        var results = new List<GpuMeasurement>();

        try
        {
            var result = DXGI.CreateDXGIFactory1<IDXGIFactory1>(out var factory);
            if (result.Failure || factory == null)
                return MeasureDefaultOnly(passes, restMs, onPass);

            try
            {
                for (uint i = 0; i < MaxAdapters; i++)
                {
                    IDXGIAdapter1? adapter = null;
                    try
                    {
                        // A failed EnumAdapters1 marks the end of the adapter list, so the loop
                        // breaks instead of trying later indices.
                        if (factory.EnumAdapters1(i, out adapter).Failure || adapter == null)
                            break;

                        var desc = adapter.Description1;
                        string name = (desc.Description ?? "").Trim();

                        // Software adapters are identified by the DXGI software flag bit; the name
                        // filter then drops basic, remote-display and virtual adapters.
                        const uint DXGI_ADAPTER_FLAG_SOFTWARE = 0x2;
                        if (((uint)desc.Flags & DXGI_ADAPTER_FLAG_SOFTWARE) != 0)
                            continue;
                        if (IsNonPhysical(name))
                            continue;

                        var m = new GpuMeasurement
                        {
                            Name = name,
                            VendorId = desc.VendorId,
                            DeviceId = desc.DeviceId,
                            VramGb = Math.Round(desc.DedicatedVideoMemory / (1024.0 * 1024.0 * 1024.0), 1)
                        };
                        // A failed timing returns 0, and the entry is still kept; the Measured
                        // check after the loop decides whether any adapter succeeded.
                        m.BandwidthGbs = TimeAdapter(adapter, passes, restMs, onPass);
                        results.Add(m);
                    }
                    catch
                    {}
                    finally
                    {
                        // Each adapter is released whether it was measured, skipped or threw. An
                        // exception from one adapter drops only that adapter.
                        try { adapter?.Dispose(); } catch {}
                    }
                }
            }
            finally
            {
                try { factory.Dispose(); } catch {}
            }
        }
        catch
        {
            // Any failure outside the per-adapter handling, including factory creation throwing,
            // falls back to measuring the default device.
            return MeasureDefaultOnly(passes, restMs, onPass);
        }

        // If no entry counts as Measured, the per-adapter list is discarded and replaced by a
        // default-device measurement.
        bool anyMeasured = false;
        foreach (var r in results) if (r.Measured) { anyMeasured = true; break; }
        if (!anyMeasured)
            return MeasureDefaultOnly(passes, restMs, onPass);

        // Descending by bandwidth, so callers can treat index 0 as the fastest adapter.
        results.Sort((a, b) => b.BandwidthGbs.CompareTo(a.BandwidthGbs));
        return results;
    }

    /// <summary>
    /// Runs the default three-pass measurement and returns the largest bandwidth, or 0 when the
    /// list is empty.
    /// </summary>
    public static double Measure()
    {
        var all = MeasureAll();
        double max = 0;
        foreach (var g in all) if (g.BandwidthGbs > max) max = g.BandwidthGbs;
        return max;
    }


    /// <summary>
    /// A null adapter makes TimeAdapter request the hardware driver type, so the runtime picks its
    /// default adapter. The single entry has an empty name and no IDs or memory size. A zero result
    /// or an exception gives an empty list.
    /// </summary>
    private static IReadOnlyList<GpuMeasurement> MeasureDefaultOnly(int passes, int restMs, Action<double>? onPass)
    {
        try
        {
            double v = TimeAdapter(null, passes, restMs, onPass);
            if (v <= 0) return Array.Empty<GpuMeasurement>();
            return new List<GpuMeasurement>
            {
                new GpuMeasurement
                {
                    Name = "",
                    BandwidthGbs = v
                }
            };
        }
        catch
        {
            return Array.Empty<GpuMeasurement>();
        }
    }

    /// <summary>
    /// Case-insensitive substring match against a fixed list of basic, software, remote-desktop and
    /// virtual adapter names. A null or blank name counts as non-physical.
    /// </summary>
    private static bool IsNonPhysical(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return true;
        string n = name.ToLowerInvariant();
        return n.Contains("basic render") ||
               n.Contains("basic display") ||
               n.Contains("warp") ||
               n.Contains("remote") ||
               n.Contains("virtual") ||
               n.Contains("parsec") ||
               n.Contains("citrix") ||
               n.Contains("teamviewer") ||
               n.Contains("idd") ||
               n.Contains("meta ") ||
               n.Contains("rdp");
    }

    /// <summary>
    /// Returns the best per-pass bandwidth in GB/s. It returns 0 when device creation or surface
    /// allocation fails, when any step throws, or when the best value falls outside (0, 20000].
    /// </summary>
    private static double TimeAdapter(IDXGIAdapter1? adapter, int passes, int restMs, Action<double>? onPass)
    {
        if (passes < 1) passes = 1;
        if (restMs < 0) restMs = 0;
        ID3D11Device? device = null;
        ID3D11DeviceContext? context = null;
        ID3D11Texture2D? srcTex = null;
        ID3D11Texture2D? dstTex = null;
        ID3D11Texture2D? staging = null;

        try
        {
            var levels = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
            // D3D11CreateDevice requires the Unknown driver type when an explicit adapter is
            // supplied, and a concrete type such as Hardware when the adapter is null.
            var driver = adapter == null ? DriverType.Hardware : DriverType.Unknown;

            var r = D3D11.D3D11CreateDevice(
                adapter,
                driver,
                DeviceCreationFlags.None,
                levels,
                out device,
                out context);

            if (r.Failure || device == null || context == null) return 0;

            // Tries 4096×4096 textures first and falls back to 2048×2048 if any of the three
            // textures cannot be created.
            int side = 4096;
            if (!TryCreateSurfaces(device, side, out srcTex, out dstTex, out staging))
            {
                side = 2048;
                if (!TryCreateSurfaces(device, side, out srcTex, out dstTex, out staging))
                    return 0;
            }

            // Four bytes per RGBA8 texel: a side of 4096 gives 67,108,864 bytes per copy, and a
            // side of 2048 gives 16,777,216.
            long bytesPerCopy = (long)side * side * 4L;

            {
                // One untimed copy followed by a drain runs before calibration, so first-use costs
                // are not included in the per-copy estimate.
                context.CopyResource(dstTex!, srcTex!);
                Drain(context, staging!, dstTex!);
            }

            // Calibration queues four copies and then drains, which blocks until the GPU finishes;
            // the elapsed time divided by four gives the per-copy time.
            var cal = Stopwatch.StartNew();
            for (int c = 0; c < 4; c++)
                context.CopyResource(dstTex!, srcTex!);
            Drain(context, staging!, dstTex!);
            cal.Stop();

            double perCopyMs = cal.Elapsed.TotalMilliseconds / 4.0;
            // A zero reading would divide by zero below, so it is replaced with 0.05 ms. That
            // gives 8000 copies, which the cap then lowers to 4000.
            if (perCopyMs <= 0) perCopyMs = 0.05;

            // Example: 0.5 ms per copy gives 400 / 0.5 = 800 copies; the result is then clamped to
            // 8..4000.
            int copies = (int)Math.Round(TargetMillis / perCopyMs);
            if (copies < 8) copies = 8;
            if (copies > 4000) copies = 4000;

            double best = 0;
            for (int p = 0; p < passes; p++)
            {
                // Rests only between passes, never before the first one.
                if (p > 0 && restMs > 0)
                {
                    try { Thread.Sleep(restMs); } catch { }
                }

                var sw = Stopwatch.StartNew();
                for (int c = 0; c < copies; c++)
                    context.CopyResource(dstTex!, srcTex!);
                Drain(context, staging!, dstTex!);
                sw.Stop();

                double seconds = sw.Elapsed.TotalSeconds;
                if (seconds <= 0) continue;

                // Each copy reads the source and writes the destination, so bytes moved are
                // counted twice. Example: 800 copies of 67,108,864 bytes in 0.2 s gives 67,108,864
                // × 800 × 2 / 0.2 / 1e9 ≈ 536.9 GB/s.
                double passBytes = (double)bytesPerCopy * copies * 2.0;
                double gbs = passBytes / seconds / 1e9;

                if (gbs > best) best = gbs;

                // Only values in (0, 20000] reach the callback, and a throwing callback does not
                // abort the measurement.
                if (onPass != null && gbs > 0 && gbs <= 20000)
                {
                    try { onPass(gbs); } catch { }
                }
            }

            if (best <= 0 || best > 20000)
                return 0;

            return best;
        }
        catch
        {
            return 0;
        }
        finally
        {
            // Releases resources in reverse creation order, with each Dispose guarded so one
            // failure does not leave the rest unreleased.
            try { staging?.Dispose(); } catch { }
            try { dstTex?.Dispose(); } catch { }
            try { srcTex?.Dispose(); } catch { }
            try { context?.Dispose(); } catch { }
            try { device?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Copying into the staging texture and mapping it for reading makes the CPU wait until all
    /// queued GPU work, including the timed copies, has completed. The mapped data itself is never
    /// read.
    /// </summary>
    private static void Drain(ID3D11DeviceContext context, ID3D11Texture2D staging, ID3D11Texture2D source)
    {
        context.CopyResource(staging, source);
        context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        context.Unmap(staging, 0);
    }

    /// <summary>
    /// Source and destination share one default-usage description, as CopyResource needs matching
    /// resources. The staging texture has CPU read access for Drain. If any creation throws, the
    /// textures already created are released and all three outputs are null.
    /// </summary>
    private static bool TryCreateSurfaces(
        ID3D11Device device,
        int side,
        out ID3D11Texture2D? src,
        out ID3D11Texture2D? dst,
        out ID3D11Texture2D? staging)
    {
        src = null;
        dst = null;
        staging = null;

        try
        {
            var desc = new Texture2DDescription
            {
                Width = (uint)side,
                Height = (uint)side,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.R8G8B8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None
            };

            src = device.CreateTexture2D(desc);
            dst = device.CreateTexture2D(desc);

            var stageDesc = new Texture2DDescription
            {
                Width = (uint)side,
                Height = (uint)side,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.R8G8B8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Read,
                MiscFlags = ResourceOptionFlags.None
            };

            staging = device.CreateTexture2D(stageDesc);
            return true;
        }
        catch
        {
            try { staging?.Dispose(); } catch { }
            try { dst?.Dispose(); } catch { }
            try { src?.Dispose(); } catch { }
            src = null;
            dst = null;
            staging = null;
            return false;
        }
    }
}
