using System;
using System.Threading.Tasks;
using System.Windows.Media;
using EvmeRen.Commands;
using EvmeRen.Models.Career;
using EvmeRen.Services.Profile;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// Everything theme-related on the career profile, in one place:
/// the gallery picker (open, close, equip) and the brushes built from the
/// equipped theme's accent.
/// </summary>
public sealed partial class CareerProfilePageViewModel
{
    // ---- Equipped accent -----------------------------------------------------

    /// <summary>
    /// Solid brush of the equipped profile theme's accent, bound to the profile
    /// chrome.
    /// </summary>
    public Brush ProfileThemeAccentBrush =>
        BuildAccentBrush(EquippedThemeAccent, 1.0);

    /// <summary>
    /// A lighter variant of the equipped accent.
    /// </summary>
    public Brush ProfileThemeAccentLightBrush =>
        BuildAccentBrush(EquippedThemeAccent, 1.28);

    /// <summary>
    /// A dimmer variant of the equipped accent.
    /// </summary>
    public Brush ProfileThemeAccentDimBrush =>
        BuildAccentBrush(EquippedThemeAccent, 0.62);

    // ---- Theme picker ----------------------------------------------------------

    public bool IsThemePickerOpen
    {
        get => _isThemePickerOpen;
        private set { if (_isThemePickerOpen == value) return; _isThemePickerOpen = value; OnChanged(nameof(IsThemePickerOpen)); }
    }

    public string ThemePickerStatus
    {
        get => _themePickerStatus;
        private set
        {
            if (_themePickerStatus == value) return;
            _themePickerStatus = value;
            OnChanged(nameof(ThemePickerStatus));
            // HasThemePickerStatus is computed from the status, so it is raised along with it.
            OnChanged(nameof(HasThemePickerStatus));
        }
    }

    public bool HasThemePickerStatus => !string.IsNullOrEmpty(_themePickerStatus);

    /// <summary>
    /// Raised when the picker opens.
    /// </summary>
    public event Action ThemePickerRequested;

    /// <summary>
    /// Raised when the picker closes.
    /// </summary>
    public event Action ThemePickerClosed;

    private void InitTheme()
    {
        // The load runs fire-and-forget; failures end up in ThemePickerStatus, not in the command.
        OpenThemePickerCommand = new RelayCommand(_ => _ = OpenThemePickerAsync());
        CloseThemePickerCommand = new RelayCommand(_ => CloseThemePicker());
        EquipThemeCommand = new RelayCommand(p => _ = EquipThemeAsync(p as ThemePickerItem));
    }

    private async Task OpenThemePickerAsync()
    {
        // The flag and event fire before the load, so the picker shows its loading status while
        // themes arrive.
        IsThemePickerOpen = true;
        ThemePickerRequested?.Invoke();
        await LoadThemesAsync();
    }

    private void CloseThemePicker()
    {
        IsThemePickerOpen = false;
        ThemePickerClosed?.Invoke();
    }

    /// <summary>
    /// Load the theme gallery into the picker. A missing service or a failure
    /// leaves a status line in the picker instead.
    /// </summary>
    private async Task LoadThemesAsync()
    {
        ThemePickerStatus = L("Loading profile themes…");

        try
        {
            var svc = App.Services?.GetService<ThemeService>();
            if (svc is null)
            {
                ThemePickerStatus = L("Profile themes are unavailable right now.");
                return;
            }

            // After this await the code may not be on the UI thread, hence the dispatch below.
            var list = await svc.GetThemesAsync();

            void Apply()
            {
                Themes.Clear();
                ThemePickerStatus = "";
                // A null list clears the gallery and leaves no status line.
                if (list is not null) ApplyThemeList(list);
            }

            // Themes is bound to the view and must be changed on the UI thread; Invoke blocks
            // until that is done.
            if (_ui.CheckAccess()) Apply(); else _ui.Invoke(Apply);
        }
        catch
        {
            // Any failure, including a missing service error thrown later, leaves the same retry
            // message.
            ThemePickerStatus = L("We couldn't load profile themes. Please try again.");
        }
    }

}
