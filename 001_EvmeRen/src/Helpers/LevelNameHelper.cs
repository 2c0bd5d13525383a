namespace EvmeRen.Helpers
{
    /// <summary>
    /// Name of a level: the rank title of the level achievements' ladder, as
    /// <see cref="LevelTitleHelper.GetTitle"/> gives it.
    /// </summary>
    public static class LevelNameHelper
    {
        public static string GetName(int level) => LevelTitleHelper.GetTitle(level, 0);
    }
}
