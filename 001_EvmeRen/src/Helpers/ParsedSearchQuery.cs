/*
 * Carries a search query's free text, empty by default, and its filter strings.
 */
using System.Collections.Generic;

namespace EvmeRen.Helpers;

public class ParsedSearchQuery
{
    public string FreeText { get; set; } = string.Empty;
    public List<string> Filters { get; } = new();
}
