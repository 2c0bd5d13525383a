using System.Threading.Tasks;
using System.Windows.Controls;

namespace EvmeRen.Controls.PublicProfile;

public partial class ProfileInlineVideo
{
    /// <summary>The panel the player is mounted on while it plays, or null when it is not mounted.</summary>
    public Panel? Container => Parent as Panel;

    public bool HasContainer => Container != null;

    /// <summary>Pauses a playing video and resumes a paused one.</summary>
    public async Task TogglePauseAsync()
    {
        if (await IsPausedAsync()) ResumePlayback(); else PausePlayback();
    }

    /// <summary>Stops playback on the control's own thread.</summary>
    public Task StopAsync() => Dispatcher.InvokeAsync(Stop).Task;
}
