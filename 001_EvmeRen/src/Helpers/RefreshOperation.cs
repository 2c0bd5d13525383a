namespace EvmeRen.Helpers;

/// <summary>
/// The refreshes that code outside the main window can ask of it.
/// </summary>
public enum RefreshOperation
{
    RefreshAuthViewModels,
}
