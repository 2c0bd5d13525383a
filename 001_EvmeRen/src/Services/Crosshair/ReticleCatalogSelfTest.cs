using System;
using System.IO;
using System.Text;
using EvmeRen.Helpers;
using EvmeRen.Models.Crosshair;

namespace EvmeRen.Services.Crosshair
{
    /// <summary>
    /// Builds the geometry of every catalog reticle and reports the ones that would
    /// not be seen on screen: null or unfrozen geometry, bounds that are empty or
    /// not finite, a zero area, or a box that does not fit inside MaxBoxDip at the
    /// entry's DefaultScale.
    /// </summary>
    public static class ReticleCatalogSelfTest
    {
        private const double MaxBoxDip = 600.0;
        private const string ReportPath =
            @"P:\Windsurf Projects\DEBUG FILES\Crosshair-catalog-selftest.txt";
        private const string TriggerPath =
            @"P:\Windsurf Projects\DEBUG FILES\crosshair-selftest.trigger";

        /// <summary>
        /// Runs only on the dev machine and only when the trigger file is present,
        /// then removes the trigger so the run happens once.
        /// </summary>
        public static void RunIfRequested()
        {
            try
            {
                if (!DebugLog.IsDevMachine) return;
                if (!File.Exists(TriggerPath)) return;
                // The trigger is deleted before the run, so a run that throws still counts as done
                // and is not repeated on the next start. If the delete fails, the run still goes
                // ahead.
                try { File.Delete(TriggerPath); } catch { }
                RunAll();
            }
            catch
            {
                // Never let the self test take the app down.
            }
        }

        /// <summary>
        /// This can be called directly, which skips the dev-machine and trigger checks in
        /// RunIfRequested.
        /// </summary>
        public static (int ok, int failed, string report) RunAll()
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== Crosshair reticle catalog self test ===");
            sb.AppendLine($"UTC: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Entries: {ReticleCatalog.All.Count}   Primitives: {Enum.GetValues(typeof(ReticlePrimitive)).Length}");
            sb.AppendLine($"Fit box: {MaxBoxDip} x {MaxBoxDip} DIP at each entry's DefaultScale");
            sb.AppendLine();

            int ok = 0;
            int failed = 0;

            foreach (var def in ReticleCatalog.All)
            {
                string verdict;
                try
                {
                    // Seed a different look first, then the entry, so the entry has to
                    // override any state left behind on the spec.
                    var spec = new CrosshairSpec();
                    ReticleSpecSeeder.Seed(spec, Contaminant());
                    ReticleSpecSeeder.Seed(spec, def);
                    var geo  = ReticleGeometryBuilder.Build(def.Primitive, def.Params, spec);

                    if (geo == null)
                    {
                        verdict = "FAIL: null geometry";
                    }
                    else if (!geo.IsFrozen)
                    {
                        verdict = "FAIL: geometry not frozen";
                    }
                    else
                    {
                        var b = geo.Bounds;
                        if (b.IsEmpty || double.IsNaN(b.Width) || double.IsNaN(b.Height)
                            || double.IsInfinity(b.Width) || double.IsInfinity(b.Height))
                        {
                            verdict = $"FAIL: bounds not finite ({b})";
                        }
                        else if (b.Width <= 0.01 || b.Height <= 0.01)
                        {
                            verdict = $"FAIL: zero area, renders invisible ({b.Width:F2} x {b.Height:F2})";
                        }
                        else
                        {
                        // A DefaultScale of zero or below is measured at 1.0. For example, 300 x
                        // 200 bounds at scale 2.5 give 750 x 500 DIP, which fails the 600 box.
                        double s = def.DefaultScale > 0 ? def.DefaultScale : 1.0;
                        double wDip = b.Width * s;
                        double hDip = b.Height * s;
                        if (wDip > MaxBoxDip || hDip > MaxBoxDip)
                            verdict = $"FAIL: {wDip:F1} x {hDip:F1} DIP exceeds the {MaxBoxDip} box. " +
                                      $"Fix DefaultScale, never the entry.";
                        else
                            verdict = $"ok   {wDip,7:F1} x {hDip,7:F1} DIP  (scale {s:F2})";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Each entry is guarded on its own, so one throwing builder is reported and
                    // the remaining entries still run.
                    verdict = "FAIL: threw " + ex.GetType().Name + ": " + ex.Message;
                }

                // Pass or fail is read from the verdict prefix alone. Every passing verdict must
                // start with "ok", and no failure text may start with it.
                if (verdict.StartsWith("ok", StringComparison.Ordinal)) ok++; else failed++;
                sb.AppendLine($"[{(verdict.StartsWith("ok", StringComparison.Ordinal) ? " PASS " : " FAIL ")}] {def.Id,-26} {def.Primitive,-20} {verdict}");
            }

            sb.AppendLine();
            // ok + failed should equal the catalog count. A mismatch means entries were skipped or
            // counted twice.
            sb.AppendLine($"RESULT: ok {ok} + failed {failed} = {ok + failed}   (catalog is {ReticleCatalog.All.Count})");
            sb.AppendLine();

            string report = sb.ToString();
            WriteReport(report);
            return (ok, failed, report);
        }

        private static ReticleDefinition Contaminant()
        {
            // Each id is tried in turn, ending at Fallback, so there is always some other look to
            // seed first, even if these ids leave the catalog.
            return ReticleCatalog.ById("outer_ticks_only")
                ?? ReticleCatalog.ById("long_cross")
                ?? ReticleCatalog.Fallback;
        }

        private static void WriteReport(string report)
        {
            // The report is appended, so the file keeps every run, one after another.
            try { File.AppendAllText(ReportPath, report); }
            catch { /* the returned string is still displayed */ }
        }
    }
}
