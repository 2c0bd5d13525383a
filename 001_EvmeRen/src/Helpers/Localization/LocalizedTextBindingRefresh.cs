using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace EvmeRen.Helpers.Localization
{
    /// <summary>
    /// HARDENED language refresh: force language-sensitive, string-valued
    /// bindings on a window's whole element tree to re-evaluate so a language
    /// change redraws rather than waiting for an unrelated event. Editable
    /// inputs are skipped, so user data and stored values are untouched, and
    /// an element whose binding is/becomes broken is left exactly as it is
    /// rather than throwing.
    ///
    /// A failure to refresh any single element is logged (diagnostic trace
    /// file) and swallowed — a forced refresh is best-effort polish that can
    /// never be worth a crash.
    /// </summary>
    public static class LocalizedTextBindingRefresh
    {
        /// <summary>
        /// Bound on nodes visited per window; anything beyond it keeps the text it had before.
        /// </summary>
        private const int MaxNodes = 250000;

        /// <summary>
        /// Re-evaluate the bindings of every CURRENTLY OPEN window in the app,
        /// called from <see cref="LocalizationManager.SetLanguage"/> after the
        /// Instance notify fires. This closes the gap where a window opened
        /// BEFORE the switch kept its already-resolved strings. The number of
        /// swept windows is traced.
        /// </summary>
        public static void RefreshOpenWindows()
        {
            try
            {
                var app = System.Windows.Application.Current;
                if (app == null)
                    return;
                // Window access must happen on the WPF UI thread.
                if (!app.Dispatcher.CheckAccess())
                {
                    // Re-queues itself on the UI thread and returns, so a call from a worker
                    // thread completes later, not at once.
                    app.Dispatcher.BeginInvoke((Action)RefreshOpenWindows);
                    return;
                }
                int n = 0;
                foreach (Window w in app.Windows)
                {
                    // Refresh catches its own exceptions, so one window that fails still lets the
                    // rest be swept.
                    Refresh(w);
                    n++;
                }
                LocalizationManager.Trace($"LocalizedTextBindingRefresh: swept {n} open window(s).");
            }
            catch (Exception ex)
            {
                LocalizationManager.Trace("LocalizedTextBindingRefresh.RefreshOpenWindows threw -> " + ex.Message);
            }
        }

        /// <summary>
        /// Re-evaluate the bindings of every element under
        /// <paramref name="root"/>. Both visual and logical children are
        /// walked, plus each element's ContextMenu and ToolTip. A visited
        /// set keeps this terminating even on a cyclic tree, and a hard
        /// <see cref="MaxNodes"/> ceiling bounds worst-case cost on
        /// pathological trees.
        /// </summary>
        public static void Refresh(DependencyObject? root)
        {
            if (root == null)
                return;
            try
            {
                var visited = new HashSet<DependencyObject>();
                var queue = new Queue<DependencyObject>();
                // The root is marked visited before the loop, so a child that points back to it is
                // not queued again.
                visited.Add(root);
                queue.Enqueue(root);
                int count = 0;
                // Breadth-first; at the ceiling, nodes still in the queue are left unswept.
                while (queue.Count > 0 && count < MaxNodes)
                {
                    var d = queue.Dequeue();
                    count++;
                    try
                    {
                        RefreshTextBindings(d);

                        // Visual children.
                        if (d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D)
                        {
                            int childCount = VisualTreeHelper.GetChildrenCount(d);
                            for (int i = 0; i < childCount; i++)
                            {
                                var child = VisualTreeHelper.GetChild(d, i);
                                // visited.Add returns false for a node already seen through the
                                // other tree, which keeps the combined walk free of duplicates and
                                // cycles.
                                if (child != null && visited.Add(child))
                                    queue.Enqueue(child);
                            }
                        }

                        // Logical children.
                        foreach (var obj in LogicalTreeHelper.GetChildren(d))
                        {
                            if (obj is DependencyObject dObj && visited.Add(dObj))
                                queue.Enqueue(dObj);
                        }

                        // Walk ContextMenu/ToolTip since they often live
                        // outside the visual+logical walk of their owner.
                        if (d is FrameworkElement fe)
                        {
                            // A ContextMenu or ToolTip that is a plain string is not a
                            // DependencyObject and is skipped.
                            if (fe.ContextMenu is not null and DependencyObject cm && visited.Add(cm))
                                queue.Enqueue(cm);
                            if (fe.ToolTip is DependencyObject tt && visited.Add(tt))
                                queue.Enqueue(tt);
                        }
                    }
                    catch (Exception ex)
                    {
                        // One element going sideways never stops the rest of
                        // the sweep.
                        LocalizationManager.Trace("LocalizedTextBindingRefresh.Refresh: node threw (skipped) -> " + ex.Message);
                    }
                }
                if (queue.Count > 0 && count >= MaxNodes)
                {
                    string detail =
                        $"LocalizedTextBindingRefresh: MaxNodes ceiling ({MaxNodes}) hit with {queue.Count} node(s) still unswept - language refresh truncated for this window.";
                    LocalizationManager.Trace(detail);
                    // The breadcrumb is only extra; its failure does not hide the trace line
                    // already written.
                    try { Diagnostics.SessionLifecycleLogger.RecordBreadcrumb(detail); } catch { }
                }
            }
            catch (Exception ex)
            {
                LocalizationManager.Trace("LocalizedTextBindingRefresh.Refresh threw -> " + ex.Message);
            }
        }

        /// <summary>
        /// Re-evaluate every locally set binding on <paramref name="d"/>
        /// whose current value is a string and whose binding can change with
        /// the language. The local-value enumerator catches bindings declared
        /// in XAML and assigned in code-behind alike.
        ///
        /// Editable surfaces (TextBoxBase covers TextBox and RichTextBox, and
        /// PasswordBox) hold USER DATA and are skipped: re-evaluating a
        /// two-way binding there could overwrite what the user typed.
        /// </summary>
        private static void RefreshTextBindings(DependencyObject? d)
        {
            if (d == null)
                return;
            // A whole control tree under a TextBox is still walked; only the editable element's
            // own bindings are skipped.
            if (d is TextBoxBase || d is PasswordBox)
                return;
            List<DependencyProperty>? dps = null;
            var enumerator = d.GetLocalValueEnumerator();
            while (enumerator.MoveNext())
            {
                var entry = enumerator.Current;
                if (entry.Value is not BindingExpressionBase beb)
                    continue;
                dps ??= new List<DependencyProperty>();
                // Properties are collected first and refreshed afterwards, because UpdateTarget
                // during enumeration could alter the local values being walked.
                dps.Add(entry.Property);
            }
            if (dps == null)
                return;
            foreach (var dp in dps)
            {
                try
                {
                    // Only string-valued properties whose binding has a
                    // converter, StringFormat or ConverterCulture (or is a
                    // PriorityBinding) can drift with CurrentLanguage.
                    if (d.GetValue(dp) is not string)
                        continue;
                    if (!IsLanguageSensitive(BindingOperations.GetBindingBase(d, dp)))
                        continue;
                    // UpdateTarget reads the source again and writes only the target; nothing
                    // flows back to the source.
                    BindingOperations.GetBindingExpressionBase(d, dp)?.UpdateTarget();
                }
                catch
                {
                    // Leave the value exactly as-is: a refresh must never crash.
                }
            }
        }

        /// <summary>
        /// A plain path binding without a converter or format yields the same string in every
        /// language, so it is not refreshed; PriorityBinding is always refreshed.
        /// </summary>
        private static bool IsLanguageSensitive(BindingBase? b) =>
            b switch
            {
                Binding bd => bd.Converter != null || !string.IsNullOrEmpty(bd.StringFormat)
                              || bd.ConverterCulture != null,
                MultiBinding mb => mb.Converter != null || !string.IsNullOrEmpty(mb.StringFormat)
                              || mb.ConverterCulture != null,
                PriorityBinding => true,
                _ => false,
            };
    }
}
