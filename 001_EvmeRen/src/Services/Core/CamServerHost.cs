namespace EvmeRen.Services.Core
{
    /// <summary>
    /// The camera host shared by the pages that can drive a camera with a gamepad. Shared is null
    /// while no host is up; nothing in the program starts one, so those pages see it as absent.
    /// </summary>
    public sealed class CamServerHost
    {
        public static CamServerHost? Shared { get; private set; }
    }
}
