namespace EvmeRen.Helpers.Speedrun
{
    /// <summary>Which art a speedrun target shows: the wide hero banner or the portrait cover.</summary>
    public enum SpeedrunArtSlot
    {
        Hero,
        Portrait
    }
}
