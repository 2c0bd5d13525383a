namespace EvmeRen.Services.Store;

/// <summary>
/// Refreshes the store's earnings from the game earnings ledger; registered at start-up.
/// </summary>
public sealed class EvmeRenEarningsRefreshService
{
    private readonly EvmeRen.Services.Economy.GameEarningsService _earnings;

    public EvmeRenEarningsRefreshService(EvmeRen.Services.Economy.GameEarningsService earnings)
    {
        _earnings = earnings;
    }
}
