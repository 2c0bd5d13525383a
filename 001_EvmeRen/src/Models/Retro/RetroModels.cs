/*
 * Enums for the retro library: emulator kind, scraping, ROM file handling, sorting, bezels, media
 * types, regions, BIOS checks, view modes, box-art shape and smart-playlist fields and operators.
 */
namespace EvmeRen.Models.Retro
{
    public enum EmulatorType { RetroArch, Standalone }
    public enum ScrapeStatus { None, Partial, Complete, Failed }
    /// <summary>
    /// Copy is 0, so a file-handling value left unset means Copy.
    /// </summary>
    public enum FileHandling { Copy, Move, InPlace }
    public enum SortField { Title, LastPlayed, MostPlayed, Rating, DateAdded, ReleaseYear, Console }
    public enum BezelMode { ThemeFirst, SystemFirst, ThemeOnly, SystemOnly }
    /// <summary>
    /// The three kinds of change a ROM reconcile can report.
    /// </summary>
    public enum RomReconcileKind { Renamed, Added, Missing }

    public enum RemoveChoice { RemoveFromLibrary, DeleteFromDisk, Cancel }

    /// <summary>
    /// Pending is 0 and so the default state of a new job value.
    /// </summary>
    public enum ScrapeJobStatus { Pending, InProgress, Completed, Failed, Cancelled }

    public enum MediaType
    {
        BoxFront, BoxBack, Box3DRender, Cartridge, Disc, ClearLogo, TitleSnap,
        GameplaySnap, Screenshot, Fanart, Marquee, BannerWide, Manual, VideoSnap, StartupVideo, BoxSpine
    }

    /// <summary>
    /// Unknown is 0, so a region left unset reads as Unknown.
    /// </summary>
    public enum RegionCode { Unknown, USA, Europe, Japan, World, France, Germany, Spain, Italy, Korea, China, Brazil, Australia, Canada }
    public enum BiosStatus { Missing, Present, Md5Mismatch, Verified }

    // Retro presentation modes.
    public enum RetroViewMode { List, Grid, Boxes3D, Banners, Coverflow, Coverflow2D }

    // Box-art aspect ratio.
    public enum BoxArtAspectRatio { Portrait, Landscape, Square }

    /// <summary>
    /// Smart-playlist rules combine one of these fields with one of the operators in
    /// SmartPlaylistOperator below.
    /// </summary>
    public enum SmartPlaylistField
    {
        Platform, Genre, Favorite, Rating, Region, RecentlyPlayed, PlayCount,
        Tag, Completed, Series, YearRange, Developer, Publisher
    }

    public enum SmartPlaylistOperator { Equals, NotEquals, Contains, GreaterThan, LessThan, InLastDays, IsTrue, IsFalse }
}
