using EvmeRen.Helpers;
using EvmeRen.Models.Speedrun;
using EvmeRen.ViewModels.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Unified source for the Webcam panel and the Twitch/YouTube chat log panels, so one
/// camera view model and one shared message history serve every view.
/// </summary>
public sealed class StreamMediaHub
{
    /// <summary>
    /// Eagerly created singleton; the panels are created lazily and kept for the life of the
    /// process.
    /// </summary>
    private static readonly StreamMediaHub _instance = new();
    public static StreamMediaHub Instance => _instance;

    private readonly object _sync = new();
    private SpeedrunWebcamViewModel? _webcam;
    private SpeedrunChatViewModel? _twitchChat;
    private SpeedrunChatViewModel? _youtubeChat;

    private StreamMediaHub()
    {
    }

    public SpeedrunWebcamViewModel Webcam
    {
        get
        {
            // The lock stops two threads racing on first access from each creating a separate view
            // model, which would split the shared history.
            lock (_sync)
            {
                return _webcam ??= new SpeedrunWebcamViewModel();
            }
        }
    }

    public SpeedrunChatViewModel TwitchChat
    {
        get
        {
            lock (_sync)
            {
                return _twitchChat ??= new SpeedrunChatViewModel(StreamProvider.Twitch);
            }
        }
    }

    public SpeedrunChatViewModel YouTubeChat
    {
        get
        {
            lock (_sync)
            {
                return _youtubeChat ??= new SpeedrunChatViewModel(StreamProvider.YouTube);
            }
        }
    }
}
