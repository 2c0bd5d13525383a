namespace EvmeRen.Services.Server;

/// <summary>Settings-page summaries of the linked sign-ins; AyarlarIcon names the icon each one shows.</summary>
public static class YetkiOzetlerClass
{
    public enum AyarlarIcon
    {
        RetroAchievements,
    }
}
