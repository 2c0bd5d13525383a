namespace EvmeRen.Views.Dialogs
{
    /// <summary>What the user chose in the remove-image dialog.</summary>
    public enum ImageRemovalChoice
    {
        Cancel,
        HideFromApp,
        DeleteFromDisk,
    }
}
