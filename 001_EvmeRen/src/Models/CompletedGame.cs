using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvmeRen.Models
{
    /// <summary>
    /// One finished game on the Completed page: what was finished, when, on what, and its
    /// collector values. Kept by CompletedGameService and mirrored to the server; every settable
    /// member raises <see cref="PropertyChanged"/>, so the Mark Complete dialog can edit it live.
    /// </summary>
    public class CompletedGame : INotifyPropertyChanged, IBulkSelectable
    {
        public string Id { get; set => Set(ref field, value); } = Guid.NewGuid().ToString("N");
        public string GameTitle { get; set => Set(ref field, value); } = string.Empty;
        public string Developer { get; set => Set(ref field, value); } = string.Empty;
        public string Publisher { get; set => Set(ref field, value); } = string.Empty;
        public string Genre { get; set => Set(ref field, value); } = string.Empty;
        public string System { get; set => Set(ref field, value); } = string.Empty;
        public CompletionCategory Category { get; set => Set(ref field, value); }
        /// <summary>Id of the library, retro or catalog game this completion came from, if any.</summary>
        public string? SourceGameId { get; set => Set(ref field, value); }
        public CompletionSource Source { get; set => Set(ref field, value); }
        public string? CoverImagePath { get; set => Set(ref field, value); }

        /// <summary>Default (DateTime.MinValue) while the release date is unknown.</summary>
        public DateTime ReleaseDate { get; set => Set(ref field, value); }
        public DateTime CompletedDate { get; set => Set(ref field, value); }
        public DateTime DateRecorded { get; set => Set(ref field, value); } = DateTime.UtcNow;
        public DateTime? StartedUtc { get; set => Set(ref field, value); }
        public DateTime CompletedUtc { get; set => Set(ref field, value); } = DateTime.UtcNow;
        public int YearsLate { get; set => Set(ref field, value); }

        public bool HundredPercent { get; set => Set(ref field, value); }
        public string Difficulty { get; set => Set(ref field, value); } = string.Empty;
        public string Region { get; set => Set(ref field, value); } = string.Empty;
        public string Rarity { get; set => Set(ref field, value); } = string.Empty;
        public int TimesCompleted { get; set => Set(ref field, value); } = 1;
        public bool CheatsUsed { get; set => Set(ref field, value); }
        public bool? SaveStatesUsed { get; set => Set(ref field, value); }
        public bool? Emulated { get; set => Set(ref field, value); }
        public string? CompletedWith { get; set => Set(ref field, value); }
        public string? Format { get; set => Set(ref field, value); }
        public string? CompletedOnDevice { get; set => Set(ref field, value); }
        public string Comment { get; set => Set(ref field, value); } = string.Empty;

        public decimal Value { get; set => Set(ref field, value); }
        public decimal? LooseValue { get; set => Set(ref field, value); }
        public decimal? CiBValue { get; set => Set(ref field, value); }
        public decimal? SealedValue { get; set => Set(ref field, value); }

        public double? Rating { get; set => Set(ref field, value); }
        public string PersonalReview { get; set => Set(ref field, value); } = string.Empty;
        public string Tags { get; set => Set(ref field, value); } = string.Empty;
        public bool IsHallOfFame { get; set => Set(ref field, value); }
        public int JournalEntryCount { get; set => Set(ref field, value); }
        public int PlaytimeMinutes { get; set => Set(ref field, value); }
        /// <summary>PlaytimeMinutes in whole hours: the Mark Complete dialog's Hours Played box.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public int TotalHoursPlayed { get => PlaytimeMinutes / 60; set => PlaytimeMinutes = value * 60; }
        public double? HltbMainHours { get; set => Set(ref field, value); }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsBulkSelected { get; set => Set(ref field, value); }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasKnownReleaseDate => ReleaseDate != default;

        /// <summary>Years late for display: null while the release date is unknown.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public int? YearsLateDisplay => HasKnownReleaseDate ? YearsLate : null;

        /// <summary>Whole days from starting the game to finishing it; null when the start is unknown.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public int? DaysOnPile => StartedUtc is DateTime started
            ? Math.Max(0, (int)(CompletedUtc - started).TotalDays)
            : null;

        /// <summary>Years between release and completion (0 when the release date is unknown or later).</summary>
        public void ComputeYearsLate()
            => YearsLate = HasKnownReleaseDate ? Math.Max(0, CompletedDate.Year - ReleaseDate.Year) : 0;

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            if (name == nameof(ReleaseDate)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasKnownReleaseDate)));
            if (name == nameof(PlaytimeMinutes)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TotalHoursPlayed)));
        }
    }

    /// <summary>One year of completions summed up for the Recap tab (see CompletionRecapBuilder).</summary>
    public class CompletionRecap
    {
        public int Year { get; set; }
        public int GamesFinished { get; set; }
        public string BusiestMonth { get; set; } = string.Empty;
        public int BusiestMonthCount { get; set; }
        public string FirstGameTitle { get; set; } = string.Empty;
        public string FirstGameDate { get; set; } = string.Empty;
        public string FirstGameCover { get; set; } = string.Empty;
        public string LastGameTitle { get; set; } = string.Empty;
        public string LastGameDate { get; set; } = string.Empty;
        public string LastGameCover { get; set; } = string.Empty;
        public string TopGenre { get; set; } = string.Empty;
        public double TopGenreShare { get; set; }
        public double NewSharePercent { get; set; }
        public double BacklogSharePercent { get; set; }
        public decimal TotalValueFinished { get; set; }
        public double TotalHoursPlayed { get; set; }
        public double AverageRating { get; set; }
        public string TopRatedTitle { get; set; } = string.Empty;
        public double? TopRatedValue { get; set; }
        public string TopRatedCover { get; set; } = string.Empty;
        /// <summary>False for a year without completions (only Year is set).</summary>
        public bool HasData => GamesFinished > 0;
    }

    /// <summary>The completions file: every finished game, and the dedupe keys already paid a completion award.</summary>
    public class CompletedGameData
    {
        public List<CompletedGame> Games { get; set; } = new List<CompletedGame>();
        public HashSet<string> AwardedCompletionIds { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public DateTime LastModifiedAt { get; set; } = DateTime.UtcNow;
    }
}
