using System.Text.Json.Serialization;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Models
{
    /// <summary>
    /// The members of <see cref="GameData"/> that are worked out through the app's services:
    /// tracked playtime and last play, speedrun personal bests, and translated labels.
    /// </summary>
    public partial class GameData
    {
        /// <summary>Playtime to show: the stored total or the app-tracked sessions, whichever is larger.</summary>
        [JsonIgnore]
        public double EffectivePlaytimeMinutes => PlaytimeDisplayResolver.EffectiveGameMinutes(this);

        [JsonIgnore]
        public DateTime? LastPlayedUtcResolved => PlaytimeDisplayResolver.LastPlayedUtc(this);

        [JsonIgnore]
        public string BacklogPriorityLabelLocalized => LocalizationManager.Tr(BacklogPriorityLabel);

        /// <summary>When the game joined the backlog, in the user's date format; "—" when unknown.</summary>
        [JsonIgnore]
        public string BacklogTimelineLabel =>
            BacklogDateAdded.HasValue
                ? string.Format(LocalizationManager.Tr("Added {0}"), DateDisplayHelper.Date(BacklogDateAdded.Value.ToLocalTime()))
                : "—";

        /// <summary>Speedrun target: "rom:" and the ROM id for a retro row that has one, else the PC target id.</summary>
        [JsonIgnore]
        public string SpeedrunTargetId =>
            IsRetro && !string.IsNullOrEmpty(RetroId) ? SpeedrunPbLookup.RomTargetId(RetroId) : SpeedrunPbLookup.PcTargetId(this);

        [JsonIgnore]
        public bool HasSpeedrunPb => SpeedrunPbLookup.HasPb(SpeedrunTargetId);

        // Read by the Pulse "your games" weighting under these names.
        /// <summary>Last played as Unix seconds; 0 when never played.</summary>
        [JsonIgnore]
        public long LastPlayed => LastPlayedUtcResolved is DateTime last ? new DateTimeOffset(last.ToUniversalTime()).ToUnixTimeSeconds() : 0;
        [JsonIgnore] public double TotalTimePlayed => EffectivePlaytimeMinutes;

        /// <summary>The language changed: labels that go through the translator are raised again.</summary>
        public void RaiseLocalizedDisplayChanged()
        {
            OnPropertyChanged(nameof(BacklogPriorityLabelLocalized));
            OnPropertyChanged(nameof(BacklogTimelineLabel));
            OnPropertyChanged(nameof(PlatformPillLabel));
        }
    }
}
