namespace EvmeRen.Services.Store;

/// <summary>
/// The exchange store, paid from the game earnings ledger; registered at start-up.
/// </summary>
public sealed class ExgStoreService
{
    private readonly EvmeRen.Services.Economy.GameEarningsService _earnings;

    public ExgStoreService(EvmeRen.Services.Economy.GameEarningsService earnings)
    {
        _earnings = earnings;
    }
}
