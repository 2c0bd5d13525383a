namespace EvmeRen.Helpers;

/// <summary>Accumulated game-mode facts for one game.</summary>
public sealed class GameModeFacts
{
    // Steam Web API feature ids are stable enough for mode tagging even when
    // localized descriptions vary. Keep this focused on ids we explicitly read;
    // broad categories like online/cross-platform are not equivalent to MMO.
    private const int CatMultiPlayer  = 1;   // MultiPlayer
    private const int CatSinglePlayer = 2;   // SinglePlayer
    private const int CatCoop         = 9;
    private const int CatMmo          = 20;
    private const int CatSharedSplitScreen = 24;
    private const int CatCrossPlatform= 27;  // CrossPlatformMultiplayerOnline
    private const int CatOnlinePvp    = 36;
    private const int CatSplitScreenPvp = 37;
    private const int CatOnlineCoop   = 38;
    private const int CatSplitScreenCoop = 39;
    private const int CatRemotePlayTogether = 44;
    private const int CatLanPvp       = 47;
    private const int CatLanCoop      = 48;
    private const int CatPvp          = 49;

    public bool SinglePlayer { get; set; }
    public bool MultiPlayer { get; set; }
    public bool Coop { get; set; }
    public bool OnlineCoop { get; set; }
    public bool LocalCoop { get; set; }
    public bool Pvp { get; set; }
    public bool Mmo { get; set; }
    public bool RemotePlayTogether { get; set; }
    public bool CrossPlatform { get; set; }

    /// <summary>True when any play-together style mode was seen.</summary>
    public bool PlaysTogether =>
        MultiPlayer || Coop || OnlineCoop || LocalCoop || Pvp || Mmo || RemotePlayTogether;

    /// <summary>
    /// Single-player and the play-together flags decide emptiness; CrossPlatform alone still leaves
    /// the facts empty.
    /// </summary>
    public bool IsEmpty => !SinglePlayer && !PlaysTogether;

    /// <summary>Read one Steam category (id + localized description).</summary>
    public void ReadSteamCategory(int id, string description)
    {
        // Flags only ever turn on, so reading the same or overlapping categories in any order
        // gives the same result.
        switch (id)
        {
            case CatSinglePlayer: SinglePlayer = true; break;
            case CatMultiPlayer:  MultiPlayer = true; break;
            case CatCoop:         Coop = true; break;
            // Online and local co-op also set Coop, so badge and detail logic can test Coop alone
            // for "any co-op".
            case CatOnlineCoop:
                OnlineCoop = true;
                Coop = true;
                break;
            case CatSplitScreenCoop:
            case CatLanCoop:
                LocalCoop = true;
                Coop = true;
                break;
            case CatOnlinePvp:
            case CatSplitScreenPvp:
            case CatLanPvp:
            case CatPvp:
                Pvp = true;
                break;
            case CatMmo:          Mmo = true; break;
            case CatCrossPlatform: CrossPlatform = true; break;   // no badge
            case CatRemotePlayTogether: RemotePlayTogether = true; break;
            // Shared/split screen counts as local co-op but does not set Coop, so the detail list
            // shows "LOCAL CO-OP" without a plain "CO-OP".
            case CatSharedSplitScreen: LocalCoop = true; break;
            default:
                // Unknown id — fall back to the localized description, lowercased.
                if (string.IsNullOrWhiteSpace(description)) break;
                // Exact matches are tried before substring checks, so "multiplayer" never falls
                // into the co-op or MMO branches below.
                string d = description.Trim().ToLowerInvariant();
                if (d == "single-player" || d == "single player") SinglePlayer = true;
                else if (d == "multi-player" || d == "multiplayer") MultiPlayer = true;
                else if (d.Contains("co-op") || d.Contains("coop"))
                {
                    Coop = true;
                    // A description can set both OnlineCoop and LocalCoop, e.g. "online co-op
                    // (lan)".
                    if (d.Contains("online")) OnlineCoop = true;
                    if (d.Contains("split") || d.Contains("shared") || d.Contains("lan"))
                        LocalCoop = true;
                }
                else if (d.Contains("pvp")) Pvp = true;
                else if (d.Contains("mmo") || d.Contains("massively")) Mmo = true;
                break;
        }
    }

    /// <summary>
    /// Read a single IGDB game-mode name (e.g. "Single player", "Multiplayer",
    /// "Co-operative", "Split screen", "Massively Multiplayer Online (MMO)",
    /// "Battle Royale"); matching is case-insensitive.
    /// </summary>
    public void ReadIgdbGameMode(string name)
    {
        // Null, empty or whitespace names add nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        string d = name.Trim().ToLowerInvariant();
        // The branches are exclusive: a name sets at most one flag, checked in this order.
        if (d == "single player" || d == "single-player" || d == "singleplayer") SinglePlayer = true;
        else if (d == "multiplayer" || d == "multi-player" || d == "multi player") MultiPlayer = true;
        else if (d.StartsWith("co-operative", StringComparison.Ordinal)
              || d.StartsWith("cooperative", StringComparison.Ordinal)
              || d == "co-op" || d == "coop") Coop = true;
        else if (d.StartsWith("split screen", StringComparison.Ordinal)
              || d.StartsWith("split-screen", StringComparison.Ordinal)) LocalCoop = true;
        else if (d.Contains("massively multiplayer") || d == "mmo") Mmo = true;
        else if (d.StartsWith("battle royale", StringComparison.Ordinal)) Pvp = true;
        else if (d == "pvp" || d == "player vs player" || d == "player versus player") Pvp = true;
    }

    /// <summary>
    /// The single mode badge, by priority CO-OP → MMO → MULTIPLAYER → SINGLE-PLAYER.
    /// Returns "N/A" when there is nothing to badge.
    /// </summary>
    public string ToDisplayToken()
    {
        // Co-op wins even when Mmo or Pvp is also set, e.g. Coop + Mmo gives "CO-OP".
        if (Coop || OnlineCoop || LocalCoop) return "CO-OP";
        if (Mmo) return "MMO";
        if (Pvp || MultiPlayer || RemotePlayTogether) return "MULTIPLAYER";
        // CrossPlatform alone gives "N/A"; it never produces a badge.
        return SinglePlayer ? "SINGLE-PLAYER" : "N/A";
    }

    /// <summary>All gathered tokens, comma-joined, for the Overview summary (may be empty).</summary>
    public string ToDetailTokens()
    {
        var tokens = new List<string>(8);
        if (SinglePlayer) tokens.Add("SINGLE-PLAYER");
        if (OnlineCoop) tokens.Add("ONLINE CO-OP");
        if (LocalCoop) tokens.Add("LOCAL CO-OP");
        // Plain "CO-OP" is listed only when no more specific co-op token was added.
        if (Coop && !OnlineCoop && !LocalCoop) tokens.Add("CO-OP");
        if (Pvp) tokens.Add("PVP");
        if (Mmo) tokens.Add("MMO");
        // "MULTIPLAYER" is listed only when nothing more specific covers it; MultiPlayer + Pvp
        // gives just "PVP".
        if (MultiPlayer && !Coop && !Pvp && !Mmo) tokens.Add("MULTIPLAYER");
        if (RemotePlayTogether) tokens.Add("REMOTE PLAY TOGETHER");
        if (tokens.Count == 0) return string.Empty;
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < tokens.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(tokens[i]);
        }
        return sb.ToString();
    }
}
