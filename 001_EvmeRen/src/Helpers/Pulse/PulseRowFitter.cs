using System;
using System.Windows;

namespace EvmeRen.Helpers.Pulse;

/// <summary>
/// Sizes a Pulse list so it fills the page without scrolling:
/// measure how tall a row truly is, divide the space left by that, and re-fetch
/// exactly enough rows to fill it.
/// </summary>
public sealed class PulseRowFitter
{
    /// <summary>Guards layout-loop re-slices (cap per layout size).</summary>
    private const int MaxPasses = 4;
    /// <summary>Absolute per-reset ceiling on re-slices. <c>_passes</c> caps a single
    /// layout, but every genuine grow counts as a fresh layout, so a Measure/reslice
    /// chain that keeps raising FitRows by one step would otherwise run unbounded
    /// (each reslice clears the cards and fetches again). Generous enough to cover a
    /// full-screen refit on a tall display.</summary>
    private const int MaxTotalPasses = 12;

    /// <summary>
    /// Counts every reslice since the last Reset, across layout sizes; only Reset clears it, unlike
    /// _passes.
    /// </summary>
    private int _totalPasses;

    /// <summary>Set after a reslice that grew the box. Lets the next Measure keep the
    /// pass count for that growth, while any other real change resets it.</summary>
    private bool _grewOnLastReslice;

    private readonly FrameworkElement _owner;
    private readonly FrameworkElement _rowsHost;
    private readonly Func<double> _availableHeight;
    private readonly Func<int> _totalItems;
    private readonly Func<int> _columnsPerRow;
    private readonly Action _reslice;
    private readonly int _minRows;
    private readonly int _maxRows;

    private int _passes;
    /// <summary>Height drift (px) that counts as a real change in the row-box band.</summary>
    private const double BandChangeTolerance = 8;
    /// <summary>
    /// Page height taken by everything except the rows box. -1 means never measured, so Measure
    /// waits rather than guess.
    /// </summary>
    private double _chrome = -1;

    /// <summary>
    /// The box height the current pass count was fitted against. Once the pass count
    /// is exhausted, only a real change in the band may restart fitting: otherwise a
    /// ScrollViewer gutter pop-in / scrollbar reclaim (which moves this control every
    /// frame) would equal "new" and loop forever.
    /// </summary>
    private double _fittedAgainst = -1;

    /// <param name="owner">Control whose height gives the space the stack must fill
    /// (used to measure the page chrome when the rows box isn't laid out yet).</param>
    /// <param name="rowsHost">Element whose height is rows + gaps only.</param>
    /// <param name="columnsPerRow">Cards laid out side by side per row. Return 1 for a
    /// single-column list. With N columns the host is N times wider than a row, so the
    /// height-per-row estimate has to divide by N: otherwise the wide shelf reads as a
    /// few tall bands and the fill ends up showing cards per band, not cards per shelf.</param>
    /// <param name="availableHeight">
    /// Height clearance the rows column actually has, for layouts where the box's own
    /// size is a poor proxy. Null uses the owner's ActualHeight.
    /// </param>
    public PulseRowFitter(FrameworkElement owner,
                          FrameworkElement rowsHost,
                          Func<int> totalItems,
                          Action reslice,
                          int minRows,
                          int maxRows = 40,
                          Func<double>? availableHeight = null,
                          Func<int>? columnsPerRow = null)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _rowsHost = rowsHost ?? throw new ArgumentNullException(nameof(rowsHost));
        _totalItems = totalItems ?? throw new ArgumentNullException(nameof(totalItems));
        _reslice = reslice ?? throw new ArgumentNullException(nameof(reslice));
        // A floor below one row would let FitRows reach zero and fetch nothing, so the floor is at
        // least 1 and the ceiling never below it.
        _minRows = Math.Max(1, minRows);
        _maxRows = Math.Max(_minRows, maxRows);
        // The default is read on every call, so it follows the owner's current ActualHeight rather
        // than the height at construction.
        _availableHeight = availableHeight ?? (() => _owner.ActualHeight);
        _columnsPerRow = columnsPerRow ?? (() => 1);

        FitRows = _minRows;

        // Both elements trigger Measure: the rows box changes after each reslice, the owner when
        // the window resizes.
        _rowsHost.SizeChanged += OnRowsHostSizeChanged;
        _owner.SizeChanged += OnOwnerSizeChanged;
    }

    /// <summary>Rows to fetch so the stack fills the space. Starts at the floor.</summary>
    public int FitRows { get; private set; }

    /// <summary>
    /// Rows the current page is showing, set by the page's reslice. Zero means there
    /// are no rows yet (first fetch still pending): no reasonable height, don't fit.
    /// </summary>
    public int ShownRows { get; set; }

    /// <summary>
    /// True while the page is in the sized fallback layout rather than the full
    /// viewport fill. Re-slicing from here measures a sized box, so <see cref="FitRows"/>
    /// stays put instead of flapping between the two layouts.
    /// </summary>
    public bool Suspended { get; set; }

    /// <summary>Clear the loop guard so the next Measure is allowed to fit again.</summary>
    /// <remarks>
    /// Call this on a fresh external start (tab click, return from another page).
    /// Not on search/filter typing, which stays in the same page and so rightly
    /// keeps the guard.
    /// </remarks>
    public void Reset()
    {
        _passes = 0;
        _totalPasses = 0;
        _grewOnLastReslice = false;
    }

    private void OnRowsHostSizeChanged(object sender, SizeChangedEventArgs e) => Measure();

    private void OnOwnerSizeChanged(object sender, SizeChangedEventArgs e) => Measure();

    public void Measure()
    {
        if (Suspended)
        {
            return;
        }

        double fillH = _availableHeight();
        if (fillH <= 0 || double.IsNaN(fillH) || double.IsInfinity(fillH))
        {
            return;
        }

        // The pass cap is a guard against add/remove layout loops. It must not
        // strand a genuine change: a different box height re-arms fitting, unless
        // the change is the growth this fitter itself just caused.
        //
        // Height drift is judged against the band the current pass count was
        // FITTED for, not against the last measurement, so a few px of jitter
        // each frame never releases the cap.
        double delta = Math.Abs(fillH - _fittedAgainst);
        if (delta > BandChangeTolerance)
        {
            // Growth this fitter just asked for keeps its pass count, so a reslice that opens the
            // box cannot re-arm its own loop.
            bool intentionalOpen = _grewOnLastReslice && fillH > _fittedAgainst;
            _fittedAgainst = fillH;
            _grewOnLastReslice = false;
            if (!intentionalOpen)
            {
                // Only a change over 8px that the fitter did not cause itself, or a Reset, refills
                // the per-layout passes.
                _passes = 0;
            }
        }
        else
        {
            // The grow flag lasts one Measure only; if the box did not move past tolerance, later
            // growth counts as external.
            _grewOnLastReslice = false;
        }

        if (_passes >= MaxPasses)
        {
            return;
        }

        // Hard ceiling so a genuine change that never quite converges still cannot
        // loop unbounded.
        if (_totalPasses >= MaxTotalPasses)
        {
            return;
        }

        int shown = ShownRows;
        if (shown <= 0)
        {
            return; // haven't drawn anything yet; no reasonable height to work from
        }

        double rowsH = _rowsHost.ActualHeight;
        if (rowsH <= 0 || double.IsNaN(rowsH))
        {
            return;
        }

        int columns = _columnsPerRow();
        if (columns < 1) columns = 1;

        // Bands round up: 7 cards in 3 columns occupy 3 bands, so the last partial band still
        // counts toward measured height.
        int bands = (int)Math.Ceiling((double)shown / columns);
        if (bands < 1)
        {
            return;
        }

        // One row band (rows + its gap) measured off what the page actually drew.
        double bandHeight = rowsH / bands;
        // A band of 1px or less means the rows have not really laid out; dividing by it would ask
        // for a huge row count.
        if (bandHeight <= 1)
        {
            return;
        }

        // Non-row chrome stays fixed; only the rows react to the height. Until it
        // can be measured keep the last good measurement, and if there never was
        // one wait for a later Measure.
        double chrome = _owner.DesiredSize.Height - rowsH;
        if (chrome >= 0 && chrome < fillH)
        {
            _chrome = chrome;
        }

        if (_chrome < 0)
        {
            return;
        }

        // Example: fillH 900, chrome 120, bandHeight 130 gives floor(780/130) = 6 bands; with 3
        // columns that is 18 slots.
        int newRows = (int)Math.Floor((fillH - _chrome) / bandHeight);
        if (newRows < 1)
        {
            newRows = 1;
        }

        // Grid slots, and therefore what gets fetched: whole bands are 'newRows',
        // so a multi-column list needs 'columns' times as many slots to fill the
        // same height.
        newRows *= columns;

        // Clamping to the floor and ceiling comes after the column multiply, so both limits count
        // cards, not bands.
        if (newRows < _minRows)
        {
            newRows = _minRows;
        }

        if (newRows > _maxRows)
        {
            newRows = _maxRows;
        }

        // Never ask for more rows than the tab has.
        int total = _totalItems();
        // A total of zero or less is read as unknown and leaves the count uncapped.
        if (total > 0 && newRows > total)
        {
            newRows = total;
        }

        if (newRows == FitRows)
        {
            // No quantised change. Leave _fittedAgainst alone: the borderline
            // band must be allowed to cross 8px and retry.
            return;
        }

        // Record the direction before FitRows changes; the next Measure uses it to tell
        // self-caused growth apart.
        _grewOnLastReslice = newRows > FitRows;
        FitRows = newRows;
        _passes++;
        _totalPasses++;
        // Counters go up before _reslice runs, because the reslice can raise SizeChanged and call
        // Measure again straight away.
        _reslice();
    }
}
