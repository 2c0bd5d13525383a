using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Rig;
using EvmeRen.Services.Profile;
using EvmeRen.ViewModels.Pages;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Views.Pages.CareerTabs.RigLayouts
{
    public partial class RigLayoutFusion : UserControl
    {
        public RigLayoutFusion()
        {
            InitializeComponent();
            // Load the sharing state once the control is loaded.
            Loaded += (_, _) => _ = LoadRigPhotoSharingStateAsync();
            // Re-label the toggle on language change (its label/tooltip aren't INPC).
            LocalizationRefresh.OnLanguageChanged(this, ApplyRigPhotoShareLabel);
        }

        // ---------- Rig-photo sharing mini-toggle ----------
        private bool _rigPhotoHidden;        // true = photo hidden from others
        /// <summary>
        /// Stays false if the fetch throws, so the toggle keeps its dimmed 0.65 opacity as a sign
        /// the state is unconfirmed.
        /// </summary>
        private bool _rigPhotoStateLoaded;   // true once the state has been fetched
        private bool _rigPhotoBusy;          // a toggle request is in flight — disable clicks

        /// <summary>Fetch the account's photo-sharing flag and update the button label.</summary>
        internal async Task LoadRigPhotoSharingStateAsync()
        {
            try
            {
                var (_, hidden) = await RigPhotoSync.GetStateAsync();
                _rigPhotoHidden = hidden;
                _rigPhotoStateLoaded = true;
            }
            catch
            {
                // Fall back to "shown" and let the next click correct the state
                // if it was wrong.
                _rigPhotoHidden = false;
            }
            finally
            {
                ApplyRigPhotoShareLabel();
            }
        }

        private void OnToggleRigPhotoSharingClick(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a request is in flight, so two quick clicks can't send opposing
            // requests that race each other.
            if (_rigPhotoBusy) return;
            _rigPhotoBusy = true;
            // Target is captured before the flip so the background task and the revert both use
            // the same value.
            var target = !_rigPhotoHidden;
            // Optimistic UI — flip immediately, revert on failure.
            _rigPhotoHidden = target;
            ApplyRigPhotoShareLabel();

            // Runs off the UI thread; every field write and label update inside must go through
            // the Dispatcher.
            _ = Task.Run(async () =>
            {
                bool ok = false;
                // A thrown exception counts as failure, so the optimistic flip is reverted just as
                // for a false result.
                try { ok = await RigPhotoSync.SetHiddenAsync(target); } catch { ok = false; }

                try
                {
                    // Invoke can throw if the dispatcher has shut down; the catch below still
                    // clears the busy flag so the toggle never stays locked.
                    Dispatcher.Invoke(() =>
                    {
                        if (!ok)
                        {
                            // Reverts to the pre-click value, which is the opposite of target.
                            _rigPhotoHidden = !target;   // revert
                            ApplyRigPhotoShareLabel();
                        }
                        _rigPhotoBusy = false;
                    });
                }
                catch { _rigPhotoBusy = false; }
            });
        }

        private void ApplyRigPhotoShareLabel()
        {
            try
            {
                // Guards against calls before the named element exists, such as an early
                // language-change callback.
                if (ShareRigPhotoButton == null) return;
                ShareRigPhotoButton.Content = _rigPhotoHidden
                    ? LocalizationManager.Tr("Hidden from my profile")
                    : LocalizationManager.Tr("Shown on my profile");
                ShareRigPhotoButton.ToolTip = _rigPhotoHidden
                    ? LocalizationManager.Tr("Other players cannot see your PC photo. Your hardware list is still shown.")
                    : LocalizationManager.Tr("Other players can see your PC photo. Click here to hide it.");
                // Dimmed until a fetch has succeeded at least once; a failed load leaves it dimmed
                // even though it shows "shown".
                ShareRigPhotoButton.Opacity = _rigPhotoStateLoaded ? 1.0 : 0.65;
            }
            catch { /* XAML not yet wired — ignore */ }
        }

        // ---------- Rig photo ----------
        private void OnAddRigPhotoClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = LocalizationManager.Tr("Choose a photo of your PC"),
                    Filter = "Images|*.png;*.jpg;*.jpeg;*.webp",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                };
                if (dialog.ShowDialog() != true) return;

                // An empty or blank result means the copy failed; only a non-blank path may be
                // stored.
                var stored = RigPhotoPreferences.ImportPhoto(dialog.FileName);
                if (string.IsNullOrWhiteSpace(stored))
                {
                    // The photo couldn't be copied. Surface the failure instead of
                    // persisting an empty path.
                    DarkMessageBox.Show(
                        LocalizationManager.Tr("That photo could not be copied. Please try a different file."),
                        LocalizationManager.Tr("Choose a photo of your PC"),
                        MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }

                // The stored copy's path is saved rather than the picked file, so the page keeps
                // using the copy.
                RigPhotoPreferences.SetPhotoPath(stored);
                (DataContext as MyRigViewModel)?.LoadPhoto();

                // Best-effort cloud sync, fire-and-forget so it can't block the UI thread.
                _ = RigPhotoUploadService.UploadAsync(stored);
            }
            catch { }
        }

        private void OnRotateRigPhotoLeftClick(object sender, RoutedEventArgs e) => RotateRigPhoto(clockwise: false);
        private void OnRotateRigPhotoRightClick(object sender, RoutedEventArgs e) => RotateRigPhoto(clockwise: true);

        private void RotateRigPhoto(bool clockwise)
        {
            try
            {
                var current = RigPhotoPreferences.GetPhotoPath();
                // No photo is set, so there is nothing to rotate and nothing is uploaded.
                if (string.IsNullOrWhiteSpace(current)) return;

                var rotated = RigPhotoRotator.Rotate(current, clockwise);
                // A blank result means rotation failed; the current path is kept unchanged.
                if (string.IsNullOrWhiteSpace(rotated)) return;

                RigPhotoPreferences.SetPhotoPath(rotated);
                (DataContext as MyRigViewModel)?.LoadPhoto();

                // Re-upload the rotated image so the shared copy stays consistent.
                _ = RigPhotoUploadService.UploadAsync(rotated);
            }
            catch { }
        }

        private void OnRemoveRigPhotoClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The local state is cleared before the remote delete, so the view updates even if
                // the cloud call fails.
                RigPhotoPreferences.Clear();
                (DataContext as MyRigViewModel)?.LoadPhoto();

                // Best-effort cloud clean-up.
                _ = RigPhotoUploadService.DeleteAsync();
            }
            catch { }
        }
    }
}
