using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Windows
{
    // The notification and sound sections: switches built once, then filled from the stores
    // whenever the section opens or a store changes elsewhere.
    public partial class SettingsWindow
    {
        private const string ToastMuteAllKey = "*";
        private readonly List<(CheckBox Box, Func<bool> Get, Action<bool> Set)> _soundSwitches = new();
        private bool _soundsLoading;

        private void Toasts_Click(object sender, RoutedEventArgs e)
        {
            HighlightButton(ToastsButton);
            HideAllContentPanels();
            ToastsContent.Visibility = Visibility.Visible;
            if (_toastSwitchMap == null)
            {
                _toastSwitchMap = new Dictionary<ToggleButton, string>();
                AddToastSwitch(LocalizationManager.Tr("Mute all notifications"), ToastMuteAllKey);
                foreach (var category in ToastCategory.All) AddToastSwitch(LocalizationManager.Tr(category), category);
            }
            if (!_toastsSubscribed)
            {
                _toastsSubscribed = true;
                ToastPreferences.Changed += OnToastPreferencesChanged;
                Closed += (_, _) => ToastPreferences.Changed -= OnToastPreferencesChanged;
            }
            SeedToastSwitches();
        }

        private void AddToastSwitch(string label, string key)
        {
            var box = new CheckBox { Content = label };
            box.Checked += ToastSwitch_Changed;
            box.Unchecked += ToastSwitch_Changed;
            _toastSwitchMap[box] = key;
            ToastsListPanel.Children.Add(box);
        }

        private void SeedToastSwitches()
        {
            _toastsLoading = true;
            try
            {
                foreach (var (box, key) in _toastSwitchMap)
                    box.IsChecked = key == ToastMuteAllKey ? ToastPreferences.MuteAll : ToastPreferences.IsCategoryOn(key);
            }
            finally { _toastsLoading = false; }
        }

        private void ToastSwitch_Changed(object sender, RoutedEventArgs e)
        {
            if (_toastsLoading || sender is not ToggleButton box || !_toastSwitchMap.TryGetValue(box, out var key)) return;
            bool on = box.IsChecked == true;
            if (key == ToastMuteAllKey) ToastPreferences.MuteAll = on;
            else ToastPreferences.SetCategory(key, on);
        }

        // Muting all turns every category off (and a category on clears the mute), so the switches are refilled.
        private void OnToastPreferencesChanged() =>
            Dispatcher.BeginInvoke(new Action(() => { if (_toastSwitchMap != null) SeedToastSwitches(); }));

        private void Sounds_Click(object sender, RoutedEventArgs e)
        {
            HighlightButton(SoundsButton);
            HideAllContentPanels();
            SoundsContent.Visibility = Visibility.Visible;
            if (_soundSwitches.Count == 0)
            {
                AddSoundSwitch(LocalizationManager.Tr("Interface sounds"), () => AudioPreferences.Enabled, v => AudioPreferences.Enabled = v);
                AddSoundSwitch(LocalizationManager.Tr("Mute"), () => AudioPreferences.Muted, v => AudioPreferences.Muted = v);
                AddSoundSwitch(LocalizationManager.Tr("Completion sound"), () => AudioPreferences.CompletionSound, v => AudioPreferences.CompletionSound = v);
                AddSoundSwitch(LocalizationManager.Tr("List selection sound"), () => AudioPreferences.ListSelectionSound, v => AudioPreferences.ListSelectionSound = v);
                AddSoundSwitch(LocalizationManager.Tr("New message sound"), () => AudioPreferences.MessageSound, v => AudioPreferences.MessageSound = v);
                AddSoundSwitch(LocalizationManager.Tr("Message sent sound"), () => AudioPreferences.MessageSentSound, v => AudioPreferences.MessageSentSound = v);
                AddSoundSwitch(LocalizationManager.Tr("Friend request sound"), () => AudioPreferences.FriendRequestSound, v => AudioPreferences.FriendRequestSound = v);
            }
            if (!_soundsSubscribed)
            {
                _soundsSubscribed = true;
                AudioPreferences.Changed += OnAudioPreferencesChanged;
                Closed += (_, _) => AudioPreferences.Changed -= OnAudioPreferencesChanged;
            }
            SeedSoundSwitches();
        }

        private void AddSoundSwitch(string label, Func<bool> get, Action<bool> set)
        {
            var box = new CheckBox { Content = label };
            RoutedEventHandler changed = (_, _) => { if (!_soundsLoading) set(box.IsChecked == true); };
            box.Checked += changed;
            box.Unchecked += changed;
            _soundSwitches.Add((box, get, set));
            SoundsListPanel.Children.Add(box);
        }

        private void SeedSoundSwitches()
        {
            _soundsLoading = true;
            try
            {
                foreach (var (box, get, _) in _soundSwitches) box.IsChecked = get();
                SoundsVolumeSlider.Value = AudioPreferences.Volume;
            }
            finally { _soundsLoading = false; }
        }

        private void SoundsVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_soundsLoading || _soundSwitches.Count == 0) return;
            AudioPreferences.Volume = (int)Math.Round(e.NewValue);
        }

        private void OnAudioPreferencesChanged() =>
            Dispatcher.BeginInvoke(new Action(() => { if (_soundSwitches.Count > 0) SeedSoundSwitches(); }));
    }
}
