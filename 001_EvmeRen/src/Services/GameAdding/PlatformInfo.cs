using System.Collections.Generic;
using EvmeRen.Models;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Credentials obtained from a platform (Steam, Valdemex, Epic, etc.)
    /// </summary>
    public class PlatformCredentials
    {
        /// <summary>
        /// Platform name
        /// </summary>
        public string Platform { get; init; } = "";
        /// <summary>
        /// Access token for API access
        /// </summary>
        public string AccessToken { get; init; } = "";
        /// <summary>
        /// Account ID for API access
        /// </summary>
        public string AccountId { get; init; } = "";
        /// <summary>
        /// User ID (used by some platforms)
        /// </summary>
        public string UserId { get; init; } = "";
        /// <summary>
        /// Refresh token (for platforms that use OAuth)
        /// </summary>
        public string RefreshToken { get; init; } = "";
        /// <summary>
        /// Persona ID (used by some platforms like Valdemex)
        /// </summary>
        public string PersonaId { get; init; } = "";
        /// <summary>
        /// Authentication ticket (EA App NucleusToken, etc.)
        /// </summary>
        public string Ticket { get; init; } = "";
        /// <summary>
        /// Session ID (used by some platforms)
        /// </summary>
        public string SessionId { get; init; } = "";
        /// <summary>
        /// Remember-me ticket (Valdemex Connect remember-me token)
        /// </summary>
        public string RememberMeTicket { get; init; } = "";
        /// <summary>
        /// Ticket expiry timestamp/value captured during detection.
        /// </summary>
        public string TicketExpiryUtc { get; init; } = "";
        /// <summary>
        /// Cached profile display name captured during detection.
        /// </summary>
        public string ProfileName { get; init; } = "";
        /// <summary>
        /// Cached profile country code captured during detection.
        /// </summary>
        public string CountryCode { get; init; } = "";
        /// <summary>
        /// Cached profile flag URL captured during detection.
        /// </summary>
        public string CountryFlagUrl { get; init; } = "";
        /// <summary>
        /// Member since label captured during detection.
        /// </summary>
        public string MemberSince { get; init; } = "";
        /// <summary>
        /// Cached profile avatar URL captured during detection.
        /// </summary>
        public string AvatarUrl { get; init; } = "";
        /// <summary>
        /// Xbox User Hash (uhs) - required for Xbox Live API calls
        /// </summary>
        public string XblUserHash { get; init; } = "";
        /// <summary>
        /// Xbox Secure Token Service (XSTS) token - required for authenticated Xbox Live API calls
        /// </summary>
        public string XstsToken { get; init; } = "";
        /// <summary>
        /// Discord user ID (from Discord RPC)
        /// </summary>
        public string DiscordUserId { get; init; } = "";
        /// <summary>
        /// Discord username (from Discord RPC)
        /// </summary>
        public string DiscordUsername { get; init; } = "";
        /// <summary>
        /// Discord avatar URL (from Discord RPC)
        /// </summary>
        public string DiscordAvatarUrl { get; init; } = "";
    }

    /// <summary>
    /// Represents the result of fetching games from a platform
    /// </summary>
    public class PlatformGameList
    {
        /// <summary>
        /// Total number of games found on the platform
        /// </summary>
        public int TotalGames { get; init; }
        /// <summary>
        /// Number of games already in the tracking system
        /// </summary>
        public int AlreadyAdded { get; init; }
        /// <summary>
        /// Number of new games to add
        /// </summary>
        public int ToAdd => TotalGames - AlreadyAdded;
        /// <summary>
        /// Total library-owned games the platform claims to have, separate from the subset currently returned/known here.
        /// </summary>
        public int ReportedTotal { get; init; }
        /// <summary>
        /// True when <see cref="TotalGames"/> already represents the full library/catalog the platform claims to own.
        /// False when the platform provider only knows about an installed/local subset.
        /// </summary>
        public bool Complete { get; init; } = true;
    }

    /// <summary>
    /// Result of adding games from a single source (platform or external file)
    /// </summary>
    public class GameAddResult
    {
        /// <summary>
        /// true if added to installed games list, false if added to available games
        /// </summary>
        public bool IsInstalled { get; init; }
        /// <summary>
        /// true if no games were added at all
        /// </summary>
        public bool WasSkipped { get; init; }
        /// <summary>
        /// Game data for added games
        /// </summary>
        public GameData GameData { get; init; } = null!;
        /// <summary>
        /// Platform-specific game ID (for linking back to platform API)
        /// </summary>
        public string PlatformGameId { get; init; } = "";
    }

    /// <summary>
    /// Statistics for adding games from a platform
    /// </summary>
    public class PlatformAddingStats
    {
        /// <summary>
        /// Platform name
        /// </summary>
        public string Platform { get; init; } = "";
        /// <summary>
        /// Total games added
        /// </summary>
        public int GamesAdded { get; set; }
        /// <summary>
        /// Games added to installed list
        /// </summary>
        public int GamesInstalled { get; set; }
        /// <summary>
        /// Games added to available list
        /// </summary>
        public int GamesNotInstalled { get; set; }
        /// <summary>
        /// Games skipped (couldn't add or no save location)
        /// </summary>
        public int GamesSkipped { get; set; }
        /// <summary>
        /// List of added games (for confirmation dialog)
        /// </summary>
        public List<GameData> AddedGames { get; } = [];
    }
}
