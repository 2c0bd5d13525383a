namespace EvmeRen.Services.Server;

/// <summary>A message from the server to the client, e.g. "check-updates", handed to the main view model as JSON.</summary>
public sealed class ServerMessage
{
    public string? Content { get; set; }
}
