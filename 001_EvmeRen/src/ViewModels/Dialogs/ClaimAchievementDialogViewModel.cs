/*
 * Backs a dialog for claiming the reward of a pending achievement. The constructor turns
 * PendingToastData into fixed display values: localized texts, reward labels, a rarity brush, and
 * one of three icon forms chosen in order as thumbnail, brand logo or vector glyph. ClaimCommand
 * runs ClaimAsync, which guards against re-entry with CanClaim and calls the claim service. On
 * success it dismisses the matching toast and raises Claimed. On failure it shows an error and
 * enables claiming again. CloseRequested is raised only by CancelCommand.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Commands;
using EvmeRen.Helpers.Achievements;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Career;
using System.Runtime.CompilerServices;

namespace EvmeRen.ViewModels.Dialogs
{
    public sealed class ClaimAchievementDialogViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly AchievementClaimService _claimService;

        public string AchievementKey { get; }
        public string Title { get; }
        public string Description { get; }
        public Geometry? IconGeometry { get; }
        public Brush RarityBrush { get; }
        public ImageSource? ThumbnailImage { get; }
        public ImageSource? BrandLogoImage { get; }
        public Brush IconBackgroundBrush { get; }
        /// <summary>
        /// Exactly one of these three flags is true for any combination of thumbnail and logo.
        /// </summary>
        public bool ShowThumbnail => ThumbnailImage != null;
        public bool ShowBrandLogo => ThumbnailImage == null && BrandLogoImage != null;
        public bool ShowVectorGlyph => ThumbnailImage == null && BrandLogoImage == null;

        public string RewardCrText { get; }
        public string RewardGsText { get; }
        public string RewardXpText { get; }
        /// <summary>
        /// Each flag is set only for a positive amount. The texts are always built, so 0 credits
        /// gives "+0 CR", which HasCr hides.
        /// </summary>
        public bool HasCr { get; }
        public bool HasGs { get; }
        public bool HasXp { get; }

        private bool _canClaim = true;
        /// <summary>
        /// These setters raise PropertyChanged even when the value does not change.
        /// </summary>
        public bool CanClaim { get => _canClaim; private set { _canClaim = value; OnChanged(); } }

        private bool _isClaiming;
        public bool IsClaiming { get => _isClaiming; private set { _isClaiming = value; OnChanged(); } }

        private bool _isSuccess;
        public bool IsSuccess { get => _isSuccess; private set { _isSuccess = value; OnChanged(); } }

        private string _statusMessage = string.Empty;
        public string StatusMessage { get => _statusMessage; private set { _statusMessage = value; OnChanged(); } }

        private bool _hasError;
        public bool HasError { get => _hasError; private set { _hasError = value; OnChanged(); } }

        public ICommand ClaimCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Carries the service result and is raised only when the result is Ok.
        /// </summary>
        public event Action<AchievementClaimResult>? Claimed;
        public event Action? CloseRequested;

        /// <summary>
        /// Null or empty strings are returned unchanged without a lookup.
        /// </summary>
        private static string L(string s) => string.IsNullOrEmpty(s) ? s : LocalizationManager.Instance[s];

        public ClaimAchievementDialogViewModel(
            PendingToastData data,
            AchievementClaimService claimService)
        {
            _claimService = claimService;
            AchievementKey = data.AchievementKey ?? string.Empty;
            Title = string.IsNullOrWhiteSpace(data.Name)
                ? L("Achievement")
                : L(data.Name);
            Description = L(data.Description ?? string.Empty);

            // Falls back to the achievement key when no icon key is given.
            var iconKey = !string.IsNullOrWhiteSpace(data.IconKey) ? data.IconKey : AchievementKey;
            IconGeometry = AchievementIconMapper.ResolveGeometry(iconKey);
            RarityBrush  = BuildRarityBrush(data.RarityColor);
            ThumbnailImage = TryLoadThumbnail(data.ThumbnailPath);
            // The brand logo is looked up only when there is no thumbnail.
            if (ThumbnailImage == null)
                BrandLogoImage = TryLoadBrandLogo(data);
            // A brand logo sits on a dark disc, while a thumbnail or glyph sits on the rarity
            // colour.
            IconBackgroundBrush = (ThumbnailImage == null && BrandLogoImage != null)
                ? DarkDiscBrush()
                : RarityBrush;

            HasCr = data.CreditsAwarded > 0;
            HasGs = data.PointsAwarded > 0;
            HasXp = data.XpAwarded > 0;
            RewardCrText = $"+{data.CreditsAwarded} CR";
            RewardGsText = $"+{data.PointsAwarded} GS";
            RewardXpText = $"+{data.XpAwarded} XP";

            ClaimCommand = new AsyncRelayCommand(_ => ClaimAsync(), _ => CanClaim);
            CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke());
        }

        /// <summary>
        /// CanClaim is cleared before the await, so another call made during a claim returns at
        /// once. An Ok result with Awarded false still counts as success and shows "Already
        /// claimed.". A failure or exception re-enables claiming so the user can retry.
        /// </summary>
        private async System.Threading.Tasks.Task ClaimAsync()
        {
            if (!CanClaim) return;
            CanClaim = false;
            IsClaiming = true;
            HasError = false;
            StatusMessage = string.Empty;

            try
            {
                var result = await _claimService.ClaimAsync(AchievementKey);
                IsClaiming = false;

                if (result.Ok)
                {
                    IsSuccess = true;
                    StatusMessage = result.Awarded
                        ? string.Format(L("Claimed!  +{0} CR   +{1} GS   +{2} XP"), result.DeltaCr, result.DeltaGs, result.DeltaXp)
                        : L("Already claimed.");

                    // A failure to dismiss the toast is ignored so Claimed is still raised.
                    try { EvmeRen.Controls.AchievementToast.DismissByKey(result.AchievementKey); } catch { }
                    Claimed?.Invoke(result);
                }
                else
                {
                    HasError = true;
                    CanClaim = true;
                    // The service's own error text is shown when it has one, otherwise a localized
                    // retry message.
                    StatusMessage = result.Error ?? L("Couldn't claim right now — please try again.");
                }
            }
            catch (Exception ex)
            {
                IsClaiming = false;
                HasError = true;
                CanClaim = true;
                StatusMessage = string.Format(L("Claim error: {0}"), Helpers.FriendlyError.For(ex));
            }
        }

        /// <summary>
        /// Parses the colour string with ColorConverter. An empty or unparsable value gives a fixed
        /// green. Brushes are frozen, which makes them immutable and usable across threads.
        /// </summary>
        private static Brush BuildRarityBrush(string? hex)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(hex))
                {
                    var color = (Color)ColorConverter.ConvertFromString(hex)!;
                    var brush = new SolidColorBrush(color);
                    brush.Freeze();
                    return brush;
                }
            }
            catch { }
            var fallback = new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53));
            fallback.Freeze();
            return fallback;
        }

        /// <summary>
        /// Pack URIs skip the file-existence check, while other paths must exist on disk. Any
        /// exception gives null.
        /// </summary>
        private static ImageSource? TryLoadThumbnail(string? path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return null;
                if (!path.StartsWith("pack:", StringComparison.OrdinalIgnoreCase)
                    && !System.IO.File.Exists(path)) return null;
                return LoadFrozenBitmap(path);
            }
            catch { return null; }
        }

        /// <summary>
        /// Uses the achievement and icon keys when either is set, otherwise the header text and
        /// name. A bundled image is used when the mapper returns nothing. A load failure gives
        /// null.
        /// </summary>
        private static ImageSource? TryLoadBrandLogo(PendingToastData data)
        {
            try
            {
                string? path;
                if (!string.IsNullOrWhiteSpace(data.AchievementKey) || !string.IsNullOrWhiteSpace(data.IconKey))
                    path = AchievementIconMapper.ResolveBrandLogoPack(data.AchievementKey, data.IconKey);
                else
                    path = AchievementIconMapper.ResolveBrandLogoPack(data.HeaderText, data.Name);

                if (string.IsNullOrWhiteSpace(path))
                    path = "pack://application:,,,/img/ssbuttonlogo_blended.png";
                if (string.IsNullOrWhiteSpace(path)) return null;
                return LoadFrozenBitmap(path);
            }
            catch { return null; }
        }

        /// <summary>
        /// Decodes at a height of 128 pixels.
        /// </summary>
        private static ImageSource? LoadFrozenBitmap(string uri)
        {
            return Helpers.Imaging.GatedBitmap.FromUri(uri, decodeHeight: 128, timeoutMs: 0);
        }

        private static Brush DarkDiscBrush()
        {
            var b = new SolidColorBrush(Color.FromRgb(0x0C, 0x14, 0x0C));
            b.Freeze();
            return b;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters above pass no
        /// argument.
        /// </summary>
        private void OnChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
