namespace EvmeRen.Services.Server;

/// <summary>
/// Hands the avatar of a newly signed-in store account to the server through the action queue,
/// so it is kept across restarts and sent (with the queue's retries) once the user is signed in.
/// The same suggestion queued twice is sent once.
/// </summary>
public static class ServerAvatarBulkEnqueue
{
    public sealed record Suggestion(string Provider, string Username, string? AvatarUrl, string? ProfileUrl,
        YetkiOzetlerClass.AyarlarIcon Icon);

    private const string SuggestPath = "/api/platform/avatars/suggest";

    public static void Notify(Suggestion suggestion)
    {
        if (suggestion == null || string.IsNullOrWhiteSpace(suggestion.Provider)) return;
        try
        {
            var queue = App.Services?.GetService<ActionQueue>();
            if (queue == null) return;
            queue.Enqueue(SuggestPath, new Dictionary<string, string>
            {
                ["provider"] = suggestion.Provider,
                ["username"] = suggestion.Username ?? "",
                ["avatarUrl"] = suggestion.AvatarUrl ?? "",
                ["profileUrl"] = suggestion.ProfileUrl ?? "",
                ["icon"] = suggestion.Icon.ToString(),
            });
            _ = queue.DrainAsync();
        }
        catch { }
    }
}
