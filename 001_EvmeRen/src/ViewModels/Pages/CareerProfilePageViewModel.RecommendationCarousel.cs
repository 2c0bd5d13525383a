using System.Windows;

namespace EvmeRen.ViewModels.Pages;

// Recommended games carousel.
public sealed partial class CareerProfilePageViewModel
{

    // ---- "Recommended For You" ----

    public bool HasRecommendations => Recommendations.Count > 0;

    public bool IsRecommendationsEnabled
    {
        // If no gate or state is loaded, recommendations are treated as enabled.
        get => App.FeatureGate?.State?.IsGameplayStatsRecommendationsEnabled ?? true;
    }

    public System.Windows.Input.ICommand RecommendationActionCommand
    {
        get => _recommendationActionCommand
            ??= new EvmeRen.Commands.RelayCommand(p => OnRecommendationAction(p as EvmeRen.Models.Playtime.RecommendationCard));
    }

    public async System.Threading.Tasks.Task LoadRecommendationsAsync()
    {
        // Respond to a live remote feature flip by re-raising IsRecommendationsEnabled.
        if (!_recommendationsFeatureSubscribed)
        {
            _recommendationsFeatureSubscribed = true;
            var gate = App.FeatureGate;
            if (gate != null) gate.FeaturesChanged += () => _ui.Invoke(() => OnChanged(nameof(IsRecommendationsEnabled)));
        }
        // Recommendation CTA + reason strings are localized when the cards are built,
        // so a language switch has to repaint the cached cards.
        if (!_recommendationsLanguageSubscribed)
        {
            _recommendationsLanguageSubscribed = true;
            // Subscribed once for this view model's lifetime on the shared LocalizationManager,
            // and never removed.
            EvmeRen.Helpers.Localization.LocalizationManager.Instance.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "CurrentLanguage")
                    _ui.Invoke(RepaintRecommendationsForLanguage);
            };
        }
        try
        {
            var svc = App.Services?.GetService<EvmeRen.Services.Career.GameRecommendationService>();
            // Asks for at most three cards. With no service, the carousel is cleared.
            var cards = svc != null ? await svc.BuildAsync(3) : new System.Collections.Generic.List<EvmeRen.Models.Playtime.RecommendationCard>();

            _ui.Invoke(() =>
            {
                Recommendations.Clear();
                foreach (var c in cards) Recommendations.Add(c);
                OnChanged(nameof(HasRecommendations));
                OnChanged(nameof(IsRecommendationsEnabled));
            });
        }
        catch { }
    }

    // Patch CTA + reason text in place whenever CurrentLanguage changes. Cheap: a
    // handful of cards, and only a language swap triggers it.
    private void RepaintRecommendationsForLanguage()
    {
        try
        {
            if (Recommendations.Count == 0) return;
            // A copy is iterated, so the bound collection can be cleared and refilled safely.
            var snapshot = new System.Collections.Generic.List<EvmeRen.Models.Playtime.RecommendationCard>(Recommendations);
            bool dirty = false;
            foreach (var card in snapshot)
            {
                if (card is null) continue;
                var ctaLocalized = EvmeRen.Services.Career.GameRecommendationService.CtaTextForKind(card.Kind);
                if (!string.Equals(card.CtaText, ctaLocalized, StringComparison.Ordinal))
                {
                    card.CtaText = ctaLocalized;
                    dirty = true;
                }
                var reasonLocalized = EvmeRen.Services.Career.GameRecommendationService.ReasonForKind(card.Kind, card.Name);
                // A null localized reason keeps the existing reason text.
                if (reasonLocalized != null && !string.Equals(card.Reason, reasonLocalized, StringComparison.Ordinal))
                {
                    card.Reason = reasonLocalized;
                    dirty = true;
                }
            }
            // Nothing changed, so the collection is left alone and no repaint happens.
            if (!dirty) return;

            // Rebuild the collection so the carousel paints the new strings without a
            // full tab reload.
            Recommendations.Clear();
            foreach (var card in snapshot) Recommendations.Add(card);
        }
        catch { }
    }

    private void OnRecommendationAction(EvmeRen.Models.Playtime.RecommendationCard card)
    {
        if (card == null) return;
        try
        {
            if (Application.Current?.MainWindow is not MainWindow w) return;
            // Resolve the card back to the live library row by its internal id and open
            // its details. Falls back to the library page if the game isn't found.
            EvmeRen.Models.GameData? match = null;
            if (w.ViewModel?.Games != null)
            {
                foreach (var g in w.ViewModel.Games)
                {
                    // Cards hold the internal id, so each library game's id is computed and
                    // compared ignoring case; the first match wins.
                    if (g != null && string.Equals(Services.Economy.InternalIdHelper.ComputeInternalId(g), card.GameId, StringComparison.OrdinalIgnoreCase))
                    { match = g; break; }
                }
            }
            if (match != null) Services.Core.WindowManagementService.ShowGameDetailsWindow(match, w, null);
            else w.NavigateToPCGamesSplitView();
        }
        catch { }
    }
}
