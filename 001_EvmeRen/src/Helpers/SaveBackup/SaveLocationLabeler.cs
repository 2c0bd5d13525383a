using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers.SaveBackup;

/// <summary>Plain-English, localized label for a save-location kind as the resolver records it.</summary>
public static class SaveLocationLabeler
{
    public static string Friendly(string? kind)
    {
        string english = (kind ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "manual" => "Folder you chose",
            "steam_cloud" => "Steam Cloud folder",
            "xbox_wgs" => "Xbox app saves",
            "appdata_roaming" => "AppData (Roaming)",
            "appdata_local" => "AppData (Local)",
            "locallow" => "AppData (LocalLow)",
            "documents" => "Documents",
            "my_games" => "Documents - My Games",
            "saved_games_docs" or "saved_games" => "Saved Games",
            "programdata" => "ProgramData",
            "public_documents" => "Public Documents",
            "install_folder" => "Game folder",
            "server_db" => "Known save location",
            "registry" => "Registry",
            "heuristic" => "Detected folder",
            _ => "Save folder",
        };
        return LocalizationManager.Tr(english);
    }
}
