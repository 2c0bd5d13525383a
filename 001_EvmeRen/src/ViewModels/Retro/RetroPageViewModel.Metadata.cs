using System.Threading.Tasks;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.ViewModels.Retro;

public partial class RetroPageViewModel
{
    // Background metadata refresh service.
    public RetroMetadataRefreshService? MetadataRefreshService
        => App.Services.GetService<RetroMetadataRefreshService>();

    // True when scraping would add something a game is missing.
    public static bool NeedsMetadata(RetroGame game) => RetroMetadataEnricher.NeedsEnrichment(game);

    // Metadata scrape for one game that lacks metadata. Swallows all exceptions.
    public async Task<bool> EnrichMetadataAsync(EvmeRen.Models.Retro.RetroGame game)
    {
        try
        {
            if (game == null) return false;
            // Checked before resolving the enricher so that games with full metadata never reach
            // the service.
            if (!RetroMetadataEnricher.NeedsEnrichment(game)) return false;
            var enricher = App.Services.GetService<RetroMetadataEnricher>();
            if (enricher == null) return false;
            // ConfigureAwait(false) means the caller may resume off the UI thread.
            return await enricher.EnrichOneAsync(game).ConfigureAwait(false);
        }
        catch { return false; }
    }
}
