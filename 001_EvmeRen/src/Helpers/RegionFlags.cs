using EvmeRen.Models.Retro;

namespace EvmeRen.Helpers;

/// <summary>
/// Short region labels of ROM regions, as shown on tiles and matched by the region filter
/// ("USA", "EUR", "JPN", "WLD", ...). An unknown region has no label.
/// </summary>
public static class RegionFlags
{
    public static string GetShortName(RegionCode region) => region switch
    {
        RegionCode.USA => "USA",
        RegionCode.Europe => "EUR",
        RegionCode.Japan => "JPN",
        RegionCode.World => "WLD",
        RegionCode.France => "FRA",
        RegionCode.Germany => "GER",
        RegionCode.Spain => "SPA",
        RegionCode.Italy => "ITA",
        RegionCode.Korea => "KOR",
        RegionCode.China => "CHN",
        RegionCode.Brazil => "BRA",
        RegionCode.Australia => "AUS",
        RegionCode.Canada => "CAN",
        _ => string.Empty,
    };
}
