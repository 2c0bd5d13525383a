/*
 * Builds an EvmeRenAccountStamp from the cache's current snapshot on every GetStamp call, so the
 * stamp always matches what the cache holds at that moment. With no snapshot or a UserId of 0, the
 * result is a default stamp; otherwise it fills in the name, country code, flag URL and
 * member-since text, and sets HasAccount.
 */
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Profile;

/// <summary>
/// Builds the account stamp from the cached account snapshot on demand.
/// </summary>
public sealed class EvmeRenAccountStampProvider
{
    private readonly L6DB2Cache _cache;

    public EvmeRenAccountStampProvider(L6DB2Cache cache)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
    }

    public EvmeRenAccountStamp GetStamp()
    {
        var snapshot = _cache.Current;
        if (snapshot == null || snapshot.UserId == 0)
            return new EvmeRenAccountStamp();

        // Uses DisplayName, then Username, then an empty string, skipping any value that is blank
        // or whitespace.
        var globalName = !string.IsNullOrWhiteSpace(snapshot.DisplayName)
            ? snapshot.DisplayName
            : (!string.IsNullOrWhiteSpace(snapshot.Username) ? snapshot.Username : "");

        var countryCode = (snapshot.CountryCode ?? "").Trim();
        var flagUrl = CountryFlagUrl(countryCode);

        return new EvmeRenAccountStamp
        {
            DisplayName = globalName,
            CountryCode = countryCode,
            CountryFlag = flagUrl,
            MemberSinceUtc = snapshot.MemberSinceUtc,
            MemberSinceText = snapshot.MemberSinceUtc.HasValue
                ? DateDisplayHelper.MonthYear(snapshot.MemberSinceUtc.Value)
                : "",
            HasAccount = true
        };
    }

    private static string CountryFlagUrl(string countryCode)
    {
        // The code was trimmed earlier. Only two-letter codes give a URL: "DE" becomes
        // ".../w40/de.png", while "" or "DEU" gives "".
        if (string.IsNullOrWhiteSpace(countryCode) || countryCode.Length != 2)
            return "";

        return $"https://flagcdn.com/w40/{countryCode.ToLowerInvariant()}.png";
    }
}
