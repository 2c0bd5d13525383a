/*
 * Lets the user hide individual overlay sections and bring them back through restore chips. A
 * section is visible only if it applies (user preference, remote-config flag, and for some keys
 * the game type or a feature gate) and it is not in the hidden set. Hiding or showing raises the
 * matching Visibility property, found through SectionTable, and rebuilds the chips, which list
 * hidden sections that still apply. The hidden set is static, so every overlay instance in the
 * process shares it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels.Overlay
{
    public sealed partial class InGameOverlayViewModel
    {
        /// <summary>
        /// Keys are compared case-insensitively, so "Career" and "career" are the same entry.
        /// </summary>
        private static readonly HashSet<string> _hiddenSections =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        public ICommand HideSectionCommand { get; private set; } = null;
        public ICommand ShowSectionCommand { get; private set; } = null;
        public System.Collections.ObjectModel.ObservableCollection<OverlaySectionChip> RestoreChips { get; } =
            new System.Collections.ObjectModel.ObservableCollection<OverlaySectionChip>();
        public bool HasRestoreChips => RestoreChips.Count > 0;

        /// <summary>
        /// A new table is built on every access so chip labels use the current language. Each entry
        /// pairs a key with its chip label and the name of the Visibility property to raise.
        /// </summary>
        private static (string Key, string Display, string Prop)[] SectionTable => new[]
        {
            ("career", LocalizationManager.Tr("CAREER"), "CareerBlockVisible"),
            ("profile", LocalizationManager.Tr("PROFILE"), "ProfileBlockVisible"),
            ("records", LocalizationManager.Tr("RECORDS"), "RecordsBlockVisible"),
            ("achievements", LocalizationManager.Tr("ACHIEVEMENTS"), "PcAchievementsVisible"),
            ("daily", LocalizationManager.Tr("CHALLENGES"), "DailyBlockVisible"),
            ("activity", LocalizationManager.Tr("Activity").ToUpperInvariant(), "ActivityBlockVisible"),
            ("retro", LocalizationManager.Tr("Retro").ToUpperInvariant(), "RetroCardVisible"),
            ("mentions", LocalizationManager.Tr("MENTIONS"), "MentionsBlockVisible"),
            ("discord", LocalizationManager.Tr("DISCORD"), "SocialBlockVisible"),
            ("friends", LocalizationManager.Tr("Friends").ToUpperInvariant(), "FriendsBlockVisible"),
        };

        private void InitSections()
        {
            HideSectionCommand = new RelayCommand(p => HideSection(p as string));
            ShowSectionCommand = new RelayCommand(p => ShowSection(p as string));
            RebuildRestoreChips();

            System.ComponentModel.PropertyChangedEventManager.AddHandler(
                LocalizationManager.Instance, OnSectionsLanguageChanged,
                nameof(LocalizationManager.CurrentLanguage));
        }

        private void OnSectionsLanguageChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RebuildRestoreChips();
        }

        private bool IsSectionHidden(string key)
        {
            return _hiddenSections.Contains(key);
        }

        private bool SectionApplicable(string key)
        {
            // Unknown keys never apply. "retro" depends only on IsRetro, and "achievements"
            // applies only to PC games. "friends" also needs the feature gate, which counts as
            // enabled when there is no gate state.
            return key switch
            {
                "career" => OverlayPreferences.ShowCareer && RC("ingameoverlay.career"),
                "profile" => OverlayPreferences.ShowProfile && RC("ingameoverlay.profile"),
                "records" => OverlayPreferences.ShowRecords && RC("nowplaying.overlay.records"),
                "achievements" => !IsRetro && OverlayPreferences.ShowAchievements && RC("ingameoverlay.achievements"),
                "retro" => IsRetro,
                "daily" => OverlayPreferences.ShowDaily && RC("ingameoverlay.daily"),
                "activity" => OverlayPreferences.ShowActivity && RC("ingameoverlay.activity"),
                "mentions" => OverlayPreferences.ShowDiscordMentions && RC("ingameoverlay.mentions"),
                "discord" => OverlayPreferences.ShowSocialDiscord && RC("ingameoverlay.social"),
                "friends" => OverlayPreferences.ShowFriends && RC("ingameoverlay.friends")
                             && (App.FeatureGate?.State?.IsFriendsEnabled ?? true),
                _ => false
            };
        }

        private Visibility SectionVisible(string key) => Vis(SectionApplicable(key) && !IsSectionHidden(key));

        private void HideSection(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            // HashSet.Add returns false for a key that is already hidden, so repeated clicks raise
            // nothing.
            if (_hiddenSections.Add(key))
            {
                Raise(PropFor(key));
                RebuildRestoreChips();
            }
        }

        private void ShowSection(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            // Remove returns false when the key was not hidden, so showing a visible section is a
            // no-op.
            if (_hiddenSections.Remove(key))
            {
                Raise(PropFor(key));
                RebuildRestoreChips();
            }
        }

        private void RebuildRestoreChips()
        {
            RestoreChips.Clear();
            foreach (var entry in SectionTable)
            {
                // A hidden section that no longer applies gets no chip but stays in the set. For
                // example, "retro" while a PC game is in the spotlight remains hidden and
                // reappears as a chip once it applies again.
                if (_hiddenSections.Contains(entry.Key) && SectionApplicable(entry.Key))
                    RestoreChips.Add(new OverlaySectionChip(entry.Key, entry.Display));
            }
            Raise(nameof(HasRestoreChips));
        }

        private static string PropFor(string key)
        {
            foreach (var entry in SectionTable)
                if (string.Equals(entry.Key, key, System.StringComparison.OrdinalIgnoreCase)) return entry.Prop;
            // An unknown key yields an empty name, and raising an empty name makes WPF bindings
            // refresh every property.
            return string.Empty;
        }
    }
}
