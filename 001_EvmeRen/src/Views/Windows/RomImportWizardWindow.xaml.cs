/*
 * Runs a five-step ROM import wizard. Step 1 picks a folder and scans it through the view model,
 * step 2 reviews the detected files, step 3 sets scraping options, step 4 picks file handling and
 * folder watching, and step 5 only reshapes the buttons while an import is running. Every step
 * change goes through ShowStep, which writes CurrentStep to the view model, so Next and Back both
 * take their action from that one shared value. A step's control values are copied into the view
 * model only when Next leaves that step. Finishing passes an optional sign-in gate, then closes
 * the window with ReadyToImport and DialogResult set to true; this window does not run the import
 * itself.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers;
using EvmeRen.Views.Dialogs;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels.Retro;
using RetroGameModel = EvmeRen.Models.Retro.RetroGame;
using EvmeRen.Models.Retro;

namespace EvmeRen.Views.Windows
{
    public partial class RomImportWizardWindow : Window
    {
        /// <summary>Opens in the system browser for the Import-gate hyperlink.</summary>
        private const string ScreenScraperSignUpUrl = "https://www.screenscraper.fr/membreinscription.php";

        /// <summary>
        /// Also serves as the DataContext, and holds the current step, the scan and import state,
        /// and every option the wizard collects.
        /// </summary>
        private readonly RomImportWizardViewModel _viewModel;
        private readonly IScreenScraperAuthService _authService;
        private readonly IAutoImportWatcher _autoWatcher;
        private readonly RetroPlatformCatalog _catalog;
        private Action<RetroGameModel>? _onGameReady;

        /// <summary>
        /// Becomes true only in ProceedToImport, together with DialogResult; cancelling or closing
        /// the window leaves it false.
        /// </summary>
        public bool ReadyToImport { get; private set; }
        /// <summary>
        /// Lets code holding the window read the folder, the selection and the options from the
        /// view model once the dialog has closed.
        /// </summary>
        public RomImportWizardViewModel ViewModel => _viewModel;

        public RomImportWizardWindow(
            RomImportWizardViewModel viewModel,
            IScreenScraperAuthService authService,
            IAutoImportWatcher autoWatcher,
            RetroPlatformCatalog catalog)
        {
            // Must run before any named control is used, because the constructor sets several
            // controls right after it.
            InitializeComponent();

            _viewModel = viewModel;
            _authService = authService;
            _autoWatcher = autoWatcher;
            _catalog = catalog;

            DataContext = _viewModel;
            Owner = Application.Current.MainWindow;

            // Pre-check from saved preference; falls back to checked if settings unavailable.
            bool scrapeDefault = App.Services.GetService<IRomLibraryService>()?.Settings?.ScrapeOnImport ?? true;
            // Both boxes start from the single ScrapeOnImport setting, but the user can change
            // them independently; step 3's Next reads them back.
            ScrapeMediaCheck.IsChecked    = scrapeDefault;
            ScrapeMetadataCheck.IsChecked = scrapeDefault;

            // Scan-progress overlay text
            ScanTitleText.Text = LocalizationManager.Tr("READING YOUR FOLDER…");
            ScanHintText.Text = LocalizationManager.Tr("Large game folders can take a few minutes to read. Please keep this window open — it's working.");
            CancelScanBtn.Content = LocalizationManager.Tr("Cancel scan");

            // Starting at step 1 means the first press of Next runs the folder-and-scan case.
            ShowStep(1);
        }

        public void SetOnGameReady(Action<RetroGameModel> callback)
        {
            _onGameReady = callback;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void ShowStep(int step)
        {
            _viewModel.CurrentStep = step;
            // Example: at step 4 the label reads "Step 4 of 5 — " followed by the view model's
            // StepTitle, Back is shown, and Next reads "Add Games".
            StepLabel.Text = string.Format(LocalizationManager.Tr("Step {0} of 5 — {1}"), step, _viewModel.StepTitle);

            Step1Panel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            Step2Panel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            Step3Panel.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
            Step4Panel.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
            Step5Panel.Visibility = step == 5 ? Visibility.Visible : Visibility.Collapsed;

            // Back appears only on steps 2 to 4. Step 1 has nothing before it, and step 5 offers
            // no way back.
            BackBtn.Visibility = step > 1 && step < 5 ? Visibility.Visible : Visibility.Collapsed;
            NextBtn.Content = step == 4 ? LocalizationManager.Tr("Add Games") : step == 5 ? LocalizationManager.Tr("Done") : LocalizationManager.Tr("Next →");
            // Next is disabled only on step 5 while an import runs; once IsImporting is false,
            // "Done" becomes clickable.
            NextBtn.IsEnabled = step != 5 || !_viewModel.IsImporting;
            // Cancel is always shown on steps 1 to 4, and on step 5 only while an import is still
            // running.
            CancelBtn.Visibility = step == 5 && _viewModel.IsImporting ? Visibility.Visible :
                                   step < 5 ? Visibility.Visible : Visibility.Collapsed;

            // Refreshing the status each time step 3 appears keeps it current after a sign-in made
            // elsewhere.
            if (step == 3)
            {
                UpdateScreenScraperStatus();
            }
        }

        private async void Next_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await Next_ClickCoreAsync(sender, e);
            }
            catch (Exception ex)
            {
                // A click handler that throws would take the whole app down.
                // Record the failure and put the wizard back ready to retry.
                CrashLogger.Breadcrumb($"RomImportWizard.Next_Click (suppressed): {ex.Message}");
                // This inner try keeps a failure in the recovery step itself from escaping the
                // async void handler.
                try
                {
                    NextBtn.IsEnabled = true;
                    ScanningOverlay.Visibility = Visibility.Collapsed;
                }
                catch { }
            }
        }

        private async Task Next_ClickCoreAsync(object sender, RoutedEventArgs e)
        {
            switch (_viewModel.CurrentStep)
            {
                case 1:
                    // An empty box keeps the user on step 1 with a warning, and nothing is
                    // scanned.
                    if (string.IsNullOrEmpty(FolderPathBox.Text))
                    {
                        DarkMessageBox.Show(LocalizationManager.Tr("Please select a folder."), LocalizationManager.Tr("No Folder Selected"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    _viewModel.FolderPath = FolderPathBox.Text;
                    _viewModel.IgnoreSubfolders = IgnoreSubfoldersCheck.IsChecked ?? false;

                    // "Auto-detect" sentinel → detect per file instead of one chosen system.
                    var chosenSystem = _viewModel.SelectedConsoleOverride;
                    // Example: with no override chosen, DetectPerFile is true and SelectedPlatform
                    // is null. With a specific system chosen, DetectPerFile is false and that
                    // system's Platform is used.
                    _viewModel.DetectPerFile = chosenSystem == null || chosenSystem.IsAuto;
                    _viewModel.SelectedPlatform = chosenSystem?.Platform;

                    // Next is disabled and the list is unbound before the await, so a second click
                    // cannot start another scan and stale results do not sit under the overlay.
                    NextBtn.IsEnabled = false;
                    DetectedFilesList.ItemsSource = null;
                    ScanningOverlay.Visibility = Visibility.Visible;
                    bool scanCompleted = await _viewModel.ScanFolderAsync();
                    // The overlay is hidden and Next re-enabled whether the scan finished or was
                    // cancelled. If the scan throws, Next_Click's catch restores both instead.
                    ScanningOverlay.Visibility = Visibility.Collapsed;
                    NextBtn.IsEnabled = true;

                    // A cancelled scan keeps the user on Step 1, with whatever it had
                    // read so far loaded — rather than assuming it ran to completion.
                    if (!scanCompleted) return;

                    DetectedFilesList.ItemsSource = _viewModel.DetectedFiles;
                    // Example: 120 detected, 100 selected and 20 duplicates gives "DETECTED 120
                    // FILES · 100 SELECTED · 20 DUPLICATES".
                    DetectedCountText.Text = string.Format(LocalizationManager.Tr("DETECTED {0} FILES · {1} SELECTED · {2} DUPLICATES"), _viewModel.DetectedFiles.Count, _viewModel.SelectedCount, _viewModel.DuplicateCount);
                    ShowStep(2);
                    break;

                case 2:
                    if (_viewModel.SelectedCount == 0)
                    {
                        DarkMessageBox.Show(LocalizationManager.Tr("No games selected to add."), LocalizationManager.Tr("Nothing Selected"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    ShowStep(3);
                    break;

                case 3:
                    // A null (indeterminate) checkbox counts as unchecked.
                    _viewModel.ScrapeMedia    = ScrapeMediaCheck.IsChecked    ?? false;
                    _viewModel.ScrapeMetadata = ScrapeMetadataCheck.IsChecked ?? false;
                    ShowStep(4);
                    break;

                case 4:
                    // If no radio button is checked, FileHandling keeps whatever value the view
                    // model already had.
                    if (InPlaceRadio.IsChecked == true)
                        _viewModel.FileHandling = FileHandling.InPlace;
                    else if (CopyRadio.IsChecked == true)
                        _viewModel.FileHandling = FileHandling.Copy;
                    else if (MoveRadio.IsChecked == true)
                        _viewModel.FileHandling = FileHandling.Move;

                    _viewModel.EnableFolderWatch = FolderWatchCheck.IsChecked ?? false;
                    // From here the wizard either closes at once or waits on the gate overlay; it
                    // does not move to step 5.
                    StartImportOrShowGate();
                    break;

            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.CurrentStep > 1)
                ShowStep(_viewModel.CurrentStep - 1);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Priority order: a running scan is stopped first, then a running import; only when
            // neither is running does the button close the wizard.
            if (_viewModel.IsScanning)
            {
                _viewModel.CancelScan();
            }
            else if (_viewModel.IsImporting)
            {
                _viewModel.CancelImport();
            }
            else
            {
                // Setting DialogResult assumes the window was opened with ShowDialog, because WPF
                // throws otherwise.
                DialogResult = false;
                Close();
            }
        }

        private void CancelScan_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.CancelScan();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Both kinds of work are cancelled before closing. DialogResult is left unset, so
            // ShowDialog returns false.
            if (_viewModel.IsScanning) _viewModel.CancelScan();
            if (_viewModel.IsImporting) _viewModel.CancelImport();
            Close();
        }

        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = LocalizationManager.Tr("Select ROM Folder"),
                ShowNewFolderButton = false,
                UseDescriptionForTitle = true
            };

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Only the text box is filled here; the path is checked and copied to the view
                // model on step 1's Next.
                FolderPathBox.Text = dlg.SelectedPath;
            }
        }

        private void ScreenScraperSignIn_Click(object sender, RoutedEventArgs e)
        {
            if (_authService != null)
            {
                var dlg = new ScreenScraperSignInDialog(_authService)
                {
                    Owner = this
                };
                dlg.ShowDialog();
                // The status is refreshed whatever the dialog's outcome, because the dialog may
                // have signed the user in or out.
                UpdateScreenScraperStatus();
            }
        }

        private void UpdateScreenScraperStatus()
        {
            if (_authService?.IsSignedIn == true)
            {
                // Each state gets its own dot color, so the status can be read even without the
                // text.
                ScreenScraperStatusDot.Fill  = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0, 200, 83));
                // Current.Username is read only on this branch, where IsSignedIn has already been
                // confirmed true.
                ScreenScraperStatusText.Text = string.Format(LocalizationManager.Tr("ScreenScraper: Signed in as {0}"), _authService.Current.Username);
            }
            else
            {
                ScreenScraperStatusDot.Fill  = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(85, 85, 85));
                ScreenScraperStatusText.Text = LocalizationManager.Tr("ScreenScraper: Not signed in");
            }
        }

        // Called by the Add Games button on Step 4. Unless already signed in,
        // the user is offered ScreenScraper sign-in before the import starts.
        private void StartImportOrShowGate()
        {
            // A null auth service fails the == true test, so it shows the gate just as a
            // signed-out user would.
            if (_authService?.IsSignedIn == true)
            {
                ProceedToImport();
                return;
            }
            // The wizard stays open on step 4 until a gate button calls ProceedToImport or Enter
            // hides the overlay.
            ScreenScraperGateOverlay.Visibility = Visibility.Visible;
        }

        private void ProceedToImport()
        {
            ScreenScraperGateOverlay.Visibility = Visibility.Collapsed;
            // Set before DialogResult, since assigning DialogResult on a modal window starts
            // closing it.
            ReadyToImport = true;
            DialogResult = true;
            Close();
        }

        private void ScreenScraperGateLogin_Click(object sender, RoutedEventArgs e)
        {
            // Without an auth service there is nothing to sign in to, so the import goes ahead
            // directly.
            if (_authService == null) { ProceedToImport(); return; }

            var dlg = new ScreenScraperSignInDialog(_authService)
            {
                Owner = this
            };
            dlg.ShowDialog();

            // If the dialog closes without a sign-in, the gate stays visible so the user can retry
            // or choose Later.
            if (_authService.IsSignedIn)
            {
                UpdateScreenScraperStatus();
                ProceedToImport();
            }
        }

        private void ScreenScraperGateLater_Click(object sender, RoutedEventArgs e)
        {
            ProceedToImport();
        }

        // Enter dismisses the Import gate overlay while it is shown.
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter is handled, and only while the gate is visible; any other key continues
            // through normal handling.
            if (e.Key != Key.Enter) return;
            if (ScreenScraperGateOverlay == null) return;
            if (ScreenScraperGateOverlay.Visibility != Visibility.Visible) return;

            ScreenScraperGateOverlay.Visibility = Visibility.Collapsed;
            // Because this is a preview (tunnelling) event, marking it handled stops Enter from
            // also reaching the focused gate button.
            e.Handled = true;
        }

        private void ScreenScraperGateSignupLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute must be true for a web address to open in the default browser
                // instead of being run as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = ScreenScraperSignUpUrl,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Best effort — silently ignore if the shell can't open the URL.
            }
        }
    }
}
