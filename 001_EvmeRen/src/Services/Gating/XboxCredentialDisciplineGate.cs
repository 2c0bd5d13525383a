namespace EvmeRen.Services.Gating;

/// <summary>
/// The Xbox credentials the gate reads at start: BootstrapCredentialProvider gives the user id and
/// the auth header (empty when not signed in).
/// </summary>
public static class XboxCredentialDisciplineGate
{
    public static Func<(string UserId, string AuthHeader)>? BootstrapCredentialProvider { get; set; }
}
