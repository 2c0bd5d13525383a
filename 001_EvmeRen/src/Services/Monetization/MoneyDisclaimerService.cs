namespace EvmeRen.Services.Monetization;

/// <summary>
/// The disclaimer shown where money is involved; registered at start-up.
/// </summary>
public sealed class MoneyDisclaimerService
{
}
