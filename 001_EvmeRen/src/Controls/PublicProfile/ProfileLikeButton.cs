namespace EvmeRen.Controls.PublicProfile;

public class ProfileLikeButton
{
}
