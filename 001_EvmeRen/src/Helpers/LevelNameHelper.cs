using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Name of a level: the name of the highest level milestone reached (the LEVEL_n achievements of
    /// the catalog: Rookie at 5, Apprentice at 10, ...). Levels below the first milestone carry its name.
    /// </summary>
    public static class LevelNameHelper
    {
        private static readonly (int Level, string Name)[] Milestones =
        {
            (5, "Rookie"), (10, "Apprentice"), (25, "Specialist"), (50, "Operator"),
            (100, "Veteran"), (200, "Elite"), (500, "Legend"),
        };

        public static string GetName(int level)
        {
            string name = Milestones[0].Name;
            foreach (var (at, n) in Milestones)
                if (level >= at) name = n;
            string translated = LocalizationManager.Tr(name);
            return string.IsNullOrWhiteSpace(translated) ? name : translated;
        }
    }
}
