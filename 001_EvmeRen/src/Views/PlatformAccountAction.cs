namespace EvmeRen.Views
{
    /// <summary>What the user chose in the platform account popup before it closed.</summary>
    public enum PlatformAccountAction
    {
        Cancel,
        LogOut,
        LogOutAndRemoveGames,
        AddAnotherAccount,
        ImportLibrary,
    }
}
