using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Retro;

namespace EvmeRen.ViewModels.Retro;

/// <summary>
/// The RetroAchievements sign-in dialog: username and web API key in, the account's points and
/// rank and the number of library games known to have achievements out.
/// </summary>
public class RetroAchievementsViewModel : INotifyPropertyChanged
{
    private readonly IRetroAchievementsService _service;
    private readonly IRomLibraryService _library;
    private readonly RetroPlatformCatalog _catalog;
    private string _statusText = string.Empty;
    private bool _isBusy;

    public RetroAchievementsViewModel(IRetroAchievementsService service, IRomLibraryService library, RetroPlatformCatalog catalog)
    {
        _service = service;
        _library = library;
        _catalog = catalog;
        Username = service.Current?.Username ?? string.Empty;
    }

    public string Username { get; set; }
    public string ApiKey { get; set; } = string.Empty;

    public bool IsSignedIn => _service.IsSignedIn;
    public string AccountSummary => IsSignedIn
        ? string.Format(LocalizationManager.Tr("{0} · {1:N0} points · rank {2:N0}"), _service.Current.Username, _service.Current.TotalPoints, _service.Current.Rank)
        : string.Empty;
    /// <summary>Library games on consoles RetroAchievements supports, and those found to have achievements.</summary>
    public int SupportedGameCount => _library.Games.Count(g => RaHashService.IsConsoleSupported(g.PlatformId) && _catalog.GetById(g.PlatformId) != null);
    public int CompatibleGameCount => _library.Games.Count(g => g.RaCompatible == true);

    public string StatusText
    {
        get => _statusText;
        private set { _statusText = value; OnPropertyChanged(); }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set { _isBusy = value; OnPropertyChanged(); }
    }

    public async Task<bool> SignInAsync()
    {
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(ApiKey))
        {
            StatusText = LocalizationManager.Tr("Enter your username and web API key.");
            return false;
        }
        IsBusy = true;
        StatusText = LocalizationManager.Tr("Signing in…");
        try
        {
            var ok = await _service.SignInAsync(Username.Trim(), ApiKey.Trim());
            StatusText = ok ? LocalizationManager.Tr("Signed in") : LocalizationManager.Tr("Sign-in failed. Check the username and API key.");
            Changed();
            return ok;
        }
        finally { IsBusy = false; }
    }

    public void SignOut()
    {
        _service.SignOut();
        ApiKey = string.Empty;
        StatusText = LocalizationManager.Tr("Not connected");
        Changed();
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(AccountSummary));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
