namespace EvmeRen.ViewModels;

/// <summary>
/// What a metadata lookup of the mark-complete dialog did: found the game, filled some empty
/// fields without a confirmed match, or found nothing (also on failure or cancellation).
/// </summary>
public enum LookupOutcome
{
    NothingFound,
    PartiallyFilled,
    Found
}
