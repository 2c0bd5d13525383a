/*
 * Serves the feature spotlight sheet: fixed text, steps, rarities and rooms come straight from
 * FeatureSpotlightContent, while store prices and the artifact ownership count come from live
 * services. The constructor starts RefreshLivePricesAsync without awaiting it, so the sheet first
 * shows fallback prices and the current count. Once the catalogue and ownership refreshes finish,
 * RaiseLiveProperties tells the view to read StoreTiles and the progress properties again, and
 * those getters then read the new state. DontShowAgain writes the dismissal choice through
 * FeatureSpotlightGateStore. Each service call is wrapped so that a failure leaves fallback values
 * in place and never throws out of the view model.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Career;
using EvmeRen.Models.Spotlight;
using EvmeRen.Services.Career;
using EvmeRen.Services.Economy;

namespace EvmeRen.ViewModels
{
    // Ordinary view model: it wraps already-resolved content. The spotlight is data, not one
    // window per feature.
    public class FeatureSpotlightViewModel : INotifyPropertyChanged
    {
        private readonly string _featureId;
        private bool _dontShowAgain;
        // The catalogue that the live refresh fetched; null until it lands, so tiles show fallback prices.
        private List<Models.StoreItem>? _liveCatalog;

        public FeatureSpotlightViewModel(string featureId)
        {
            // A null id becomes empty, so PersistDismissChoice never passes null to the gate
            // store. The parameterless constructor lands here with an empty id as well.
            _featureId = featureId ?? string.Empty;
            // Some text on this sheet is composed in C# (RoomShapeText and StoreTiles use
            // String.Format) rather than being a binding that updates itself, so a language
            // change re-raises every property.
            LanguageChangeListener.Attach(this, () => OnPropertyChanged(string.Empty));
            // Fire-and-forget: the returned Task is discarded and the constructor returns at once.
            // The method catches all of its own exceptions, so none go unobserved.
            RefreshLivePricesAsync();
        }

        public FeatureSpotlightViewModel() : this(string.Empty)
        {
        }

        public string Headline => FeatureSpotlightContent.Headline;
        public string Kicker => FeatureSpotlightContent.Kicker;
        public string Intro => FeatureSpotlightContent.Intro;

        public IReadOnlyList<SpotlightStep> Steps => FeatureSpotlightContent.Steps;
        public IReadOnlyList<SpotlightRarity> Rarities => FeatureSpotlightContent.Rarities;
        public IReadOnlyList<SpotlightRoom> Rooms => FeatureSpotlightContent.Rooms;

        // Built per access so it reads the catalogue as it stands.
        public IReadOnlyList<SpotlightStoreTile> StoreTiles
        {
            get
            {
                var tiles = new List<SpotlightStoreTile>();
                string crSuffix = " CR";
                foreach (var artifact in FeatureSpotlightContent.StoreArtifacts)
                {
                    var payout = ArtifactRewardTable.For(artifact.Tier);
                    // Find yields null when the catalogue has not arrived or lacks this item, and
                    // the tile then uses FallbackPrice. For example, a fallback of 12500 renders
                    // as "12,500 CR" under an en-US culture.
                    var live = _liveCatalog?.Find(i => i.Id == artifact.StoreItemId);
                    tiles.Add(new SpotlightStoreTile(
                        artifact.StoreItemId,
                        artifact.Name,
                        ArtifactRewardTable.DisplayName(artifact.Tier),
                        $"{(live != null ? live.PriceCredits : artifact.FallbackPrice):N0}{crSuffix}",
                        string.Format(LocalizationManager.Instance["Pays back {0}"], $"{payout.Cr:N0}{crSuffix}"),
                        AccentFor(artifact.Tier),
                        BorderFor(artifact.Tier),
                        artifact.ArtKey));
                }
                return tiles;
            }
        }

        public int OwnedCount
        {
            get
            {
                // If the ownership service throws, the count reads as 0, so the caption says the
                // artifacts are waiting and the fraction is 0.
                try { return ArtifactOwnershipService.Instance.ArmoryOwnedCount; }
                catch { return 0; }
            }
        }

        public int TotalCount => FeatureSpotlightContent.ArmoryPieceCount;

        public string ProgressText => $"{OwnedCount:N0} / {TotalCount:N0}";

        public string ProgressCaption =>
            OwnedCount > 0
                ? LocalizationManager.Tr("Armory artifacts you already hold")
                : LocalizationManager.Tr("Armory artifacts waiting to be found");

        /// <summary>
        /// For example, 3 owned of 12 gives 0.25. Clamp caps the value at 1 if the owned count
        /// exceeds the total, and a total of 0 returns 0 instead of dividing by zero.
        /// </summary>
        public double ProgressFraction => TotalCount > 0 ? System.Math.Clamp((double)OwnedCount / TotalCount, 0, 1) : 0;

        public int SetCount => FeatureSpotlightContent.ArmorySetCount;

        public string RoomShapeText => string.Format(
            LocalizationManager.Instance["{0} artifacts across {1} sets, in the one room that is open today."],
            TotalCount.ToString("N0"), SetCount.ToString("N0"));

        public bool DontShowAgain
        {
            get => _dontShowAgain;
            set
            {
                // The guard stops a binding that reassigns the same value from raising a
                // notification again and rewriting the stored dismissal.
                if (_dontShowAgain == value) return;
                _dontShowAgain = value;
                OnPropertyChanged(nameof(DontShowAgain));
                PersistDismissChoice(value);
            }
        }

        private void PersistDismissChoice(bool dontShow)
        {
            try
            {
                if (dontShow)
                {
                    // Records this sheet's feature id as dismissed. Any exception from the store
                    // is swallowed below, so the checkbox keeps its new state even if saving
                    // fails.
                    FeatureSpotlightGateStore.SetDismissedFeatureId(_featureId);
                }
                else
                {
                    // Unticking the checkbox clears the stored dismissal.
                    FeatureSpotlightGateStore.SetDismissedFeatureId("");
                }
            }
            catch { }
        }

        // Refreshes the store catalogue and the ownership counts, then re-raises the live values.
        private async Task RefreshLivePricesAsync()
        {
            try
            {
                // App.Services or the service may be null, and then _liveCatalog stays null and
                // the tiles keep their fallback prices.
                var store = App.Services?.GetService<StoreInventoryService>();
                // Kept for StoreTiles, which prices each tile from it when it is re-raised.
                if (store != null) _liveCatalog = await store.GetCatalogAsync();
            }
            catch { }

            // This runs in its own try, after the catalogue fetch, so a failed price fetch does
            // not skip the ownership refresh.
            try { await ArtifactOwnershipService.Instance.RefreshAsync(); }
            catch { }

            try
            {
                var disp = System.Windows.Application.Current?.Dispatcher;
                // The code after the awaits may resume off the UI thread, so the notifications are
                // raised through the dispatcher with a synchronous Invoke. With no WPF application
                // they are raised directly.
                if (disp != null) disp.Invoke(RaiseLiveProperties);
                else RaiseLiveProperties();
            }
            catch { }
        }

        /// <summary>
        /// Only the properties that read live data are re-raised; the static content does not
        /// change after construction.
        /// </summary>
        private void RaiseLiveProperties()
        {
            OnPropertyChanged(nameof(StoreTiles));
            OnPropertyChanged(nameof(OwnedCount));
            OnPropertyChanged(nameof(ProgressText));
            OnPropertyChanged(nameof(ProgressCaption));
            OnPropertyChanged(nameof(ProgressFraction));
        }

        /// <summary>
        /// Any tier not listed, including one added to ArtifactTier later, falls through to the
        /// default arm; BorderFor works the same way.
        /// </summary>
        private static string AccentFor(ArtifactTier tier)
        {
            return tier switch
            {
                ArtifactTier.Gold => "#C8A24A",
                ArtifactTier.Legendary => "#FF8F2E",
                ArtifactTier.Platinum => "#BFE0FF",
                ArtifactTier.Ultra => "#FFB33D",
                _ => "#C9D4E8"
            };
        }

        private static string BorderFor(ArtifactTier tier)
        {
            return tier switch
            {
                ArtifactTier.Gold => "#5C4718",
                ArtifactTier.Legendary => "#6B4318",
                ArtifactTier.Platinum => "#38536E",
                ArtifactTier.Ultra => "#8A5218",
                _ => "#2E3540"
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
