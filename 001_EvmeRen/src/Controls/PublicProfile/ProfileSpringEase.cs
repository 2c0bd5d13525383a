namespace EvmeRen.Controls.PublicProfile;

public class ProfileSpringEase
{
}
