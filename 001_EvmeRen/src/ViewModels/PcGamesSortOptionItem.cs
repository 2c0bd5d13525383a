/*
 * A read-only row for a PC games sort menu, with optional separator.
 */
using EvmeRen.Models;

namespace EvmeRen.ViewModels;

public class PcGamesSortOptionItem
{
    public string Label { get; init; } = string.Empty;
    public PcGamesSortMode Mode { get; init; }
    public bool IsActive { get; init; }
    public bool ShowSeparator { get; init; } = false;
}
