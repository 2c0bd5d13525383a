/*
 * Bundles the personal-records container and its seven HistoryAutoFitText targets, so one object
 * can be passed around instead of eight controls. Every property starts as null! and must be
 * assigned before use.
 */
using EvmeRen.Controls.History;

namespace EvmeRen.Helpers;

public class HistoryPersonalRecordTextRefs
{
    public System.Windows.Controls.Border Container { get; set; } = null!;
    public HistoryAutoFitText LongestSession { get; set; } = null!;
    public HistoryAutoFitText MostPlayed { get; set; } = null!;
    public HistoryAutoFitText HighestRated { get; set; } = null!;
    public HistoryAutoFitText FastestComplete { get; set; } = null!;
    public HistoryAutoFitText BestValue { get; set; } = null!;
    public HistoryAutoFitText DaysActive { get; set; } = null!;
    public HistoryAutoFitText AvgSession { get; set; } = null!;
}
