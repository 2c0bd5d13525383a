namespace EvmeRen.Controls.Social;

public class GameInviteOverlay
{
}
