namespace EvmeRen.Controls.PublicProfile;

public class ProfileVideoOverlay
{
}
