/*
 * Holds the editable state of one smart playlist (name, description, an AND/OR flag and an ordered
 * list of field/operator/value rules) and turns it into a RetroPlaylist whose SmartQuery is
 * produced by SmartPlaylistEngine.SerializeRules. Given an existing playlist, the constructor
 * reads its stored JSON query back into the rule list and starts with no rules if parsing throws.
 * Any change to the rule collection or to MatchAll builds a throwaway playlist and asks the engine
 * how many ROMs match, for PreviewCount. Validate reports an empty name or empty rule list as a
 * user-facing message.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.ViewModels.Retro;

/// <summary>
/// Backs the editor for creating and editing smart playlists.
/// Users define a set of filter rules (field / operator / value) which are
/// evaluated by the smart playlist engine.
/// </summary>
public class SmartPlaylistEditorViewModel : INotifyPropertyChanged
{
    private readonly ISmartPlaylistEngine _engine;
    private readonly IRomLibraryService _libraryService;

    private string _playlistName = string.Empty;
    private string? _playlistDescription;
    private bool _matchAll = true;          // AND vs OR
    private int _previewCount;              // how many ROMs match the current rules
    private SmartPlaylistRule? _selectedRule;
    private SmartPlaylistField _newRuleField = SmartPlaylistField.Platform;
    private SmartPlaylistOperator _newRuleOperator = SmartPlaylistOperator.Equals;
    private string _newRuleValue = string.Empty;

    public string PlaylistName
    {
        get => _playlistName;
        set { if (_playlistName != value) { _playlistName = value; OnPropertyChanged(); } }
    }

    public string? PlaylistDescription
    {
        get => _playlistDescription;
        set { if (_playlistDescription != value) { _playlistDescription = value; OnPropertyChanged(); } }
    }

    /// <summary>True = all rules must match (AND). False = any rule matches (OR).</summary>
    public bool MatchAll
    {
        get => _matchAll;
        set { if (_matchAll != value) { _matchAll = value; OnPropertyChanged(); UpdatePreview(); } }
    }

    /// <summary>Live count of ROMs matching the current rule set — shown in the editor.</summary>
    public int PreviewCount
    {
        get => _previewCount;
        set { if (_previewCount != value) { _previewCount = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Add, Remove and Move each raise CollectionChanged, which refreshes the preview once the
    /// constructor has attached its handler.
    /// </summary>
    public ObservableCollection<SmartPlaylistRule> Rules { get; } = new();

    public SmartPlaylistRule? SelectedRule
    {
        get => _selectedRule;
        set { if (!ReferenceEquals(_selectedRule, value)) { _selectedRule = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Enum.GetValues allocates a new array on every read.
    /// </summary>
    public SmartPlaylistField[] AvailableFields => Enum.GetValues<SmartPlaylistField>();
    public SmartPlaylistOperator[] AvailableOperators => Enum.GetValues<SmartPlaylistOperator>();

    public SmartPlaylistField NewRuleField
    {
        get => _newRuleField;
        set { if (_newRuleField != value) { _newRuleField = value; OnPropertyChanged(); } }
    }

    public SmartPlaylistOperator NewRuleOperator
    {
        get => _newRuleOperator;
        set { if (_newRuleOperator != value) { _newRuleOperator = value; OnPropertyChanged(); } }
    }

    public string NewRuleValue
    {
        get => _newRuleValue;
        set { if (_newRuleValue != value) { _newRuleValue = value; OnPropertyChanged(); } }
    }

    public bool IsEditing { get; }
    public string? EditingPlaylistId { get; }

    public SmartPlaylistEditorViewModel(
        ISmartPlaylistEngine engine,
        IRomLibraryService libraryService,
        RetroPlaylist? existing = null)
    {
        _engine = engine;
        _libraryService = libraryService;

        // With no existing playlist, IsEditing stays false and EditingPlaylistId stays null, so
        // BuildPlaylist generates a fresh Id.
        if (existing != null)
        {
            IsEditing = true;
            EditingPlaylistId = existing.Id;
            PlaylistName = existing.Name;
            PlaylistDescription = existing.Description;

            if (!string.IsNullOrEmpty(existing.SmartQuery))
            {
                try
                {
                    // Default JsonSerializer options are case-sensitive, so the stored property
                    // names must match the DTO's Rules and MatchAll exactly.
                    var ruleSet = JsonSerializer.Deserialize<SmartPlaylistRuleSetDto>(existing.SmartQuery);
                    if (ruleSet != null)
                    {
                        // This setter calls UpdatePreview, but Rules is still empty here, so it
                        // only sets PreviewCount to 0 without asking the engine.
                        MatchAll = ruleSet.MatchAll;
                        // The rules are added before the CollectionChanged handler is attached, so
                        // no preview runs per rule; the single call below covers them all.
                        foreach (var r in ruleSet.Rules) Rules.Add(r);
                    }
                }
                catch { /* corrupt query — start fresh */ }
            }
        }

        Rules.CollectionChanged += (_, _) => UpdatePreview();
        UpdatePreview();
    }

    // ── Rule management ──────────────────────────────────────────────────────

    public void AddRule()
    {
        Rules.Add(new SmartPlaylistRule
        {
            Field    = NewRuleField,
            Operator = NewRuleOperator,
            Value    = NewRuleValue
        });
        // Only the value box is cleared; field and operator stay as they were for the next rule.
        NewRuleValue = string.Empty;
    }

    /// <summary>
    /// A rule not in the list is ignored, since Remove just returns false.
    /// </summary>
    public void RemoveRule(SmartPlaylistRule rule) => Rules.Remove(rule);

    public void MoveRuleUp(SmartPlaylistRule rule)
    {
        int i = Rules.IndexOf(rule);
        // IndexOf gives -1 for a rule not in the list and 0 for the first rule; both are left in
        // place.
        if (i > 0) Rules.Move(i, i - 1);
    }

    public void MoveRuleDown(SmartPlaylistRule rule)
    {
        int i = Rules.IndexOf(rule);
        // With three rules, index 1 moves to 2, while index 2 is already last and does not move.
        if (i >= 0 && i < Rules.Count - 1) Rules.Move(i, i + 1);
    }

    // ── Save / validate ──────────────────────────────────────────────────────

    /// <summary>Build a RetroPlaylist from the current editor state.</summary>
    public RetroPlaylist BuildPlaylist()
    {
        var playlist = new RetroPlaylist
        {
            Id          = EditingPlaylistId ?? Guid.NewGuid().ToString("N"),
            Name        = PlaylistName.Trim(),
            Description = PlaylistDescription?.Trim(),
            IsSmart     = true,
            SmartQuery  = SmartPlaylistEngine.SerializeRules(Rules.ToList(), MatchAll),
            CreatedAt   = DateTime.UtcNow
        };
        return playlist;
    }

    public bool Validate(out string error)
    {
        // Whitespace-only names are rejected because the Trim in BuildPlaylist would leave them
        // empty.
        if (string.IsNullOrWhiteSpace(PlaylistName))
        {
            error = "Please enter a playlist name.";
            return false;
        }
        if (Rules.Count == 0)
        {
            error = "Please add at least one rule.";
            return false;
        }
        error = string.Empty;
        return true;
    }

    // ── Preview ──────────────────────────────────────────────────────────────

    private void UpdatePreview()
    {
        if (Rules.Count == 0) { PreviewCount = 0; return; }
        // The preview builds a complete playlist, including a new GUID when not editing, just so
        // the engine can count matches.
        var preview = BuildPlaylist();
        PreviewCount = _engine.EvaluateCount(preview);
    }

    // ── DTO for deserialising stored rule sets ────────────────────────────────
    private class SmartPlaylistRuleSetDto
    {
        /// <summary>
        /// These defaults mean a stored query missing either property loads as no rules and AND
        /// matching.
        /// </summary>
        public List<SmartPlaylistRule> Rules { get; set; } = new();
        public bool MatchAll { get; set; } = true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
