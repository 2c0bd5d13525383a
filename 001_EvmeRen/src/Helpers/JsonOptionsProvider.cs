/*
 * Shared System.Text.Json options, each kept as one static instance: compact, indented with no
 * property ever skipped, and case-insensitive property matching.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvmeRen.Helpers;

public static class JsonOptionsProvider
{
    public static readonly JsonSerializerOptions Compact = new()
    {
        WriteIndented = false,
    };

    public static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public static readonly JsonSerializerOptions CaseInsensitive = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}
