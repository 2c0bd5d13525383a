namespace EvmeRen.Controls.PublicProfile;

public enum ProfileLikeTarget
{
}
