/*
 * Registers every help diagram group once per process: the first RegisterAll call sets the flag
 * before running each group's registration, so any later or re-entrant call returns immediately.
 */
namespace EvmeRen.Controls.Help.Diagrams;
public static class HelpDiagramCatalog {
    private static bool _registered;
    public static void RegisterAll() {
        if (_registered)
            return;
        _registered = true;
        HelpDiagramsPages.RegisterAll();
        HelpDiagramsPagesMore.RegisterAll();
        HelpDiagramsFeatures.RegisterAll();
        HelpDiagramsGlossary.RegisterAll();
        HelpDiagramsSettings.RegisterAll();
        HelpDiagramsExpertTips.RegisterAll();
    }
}
