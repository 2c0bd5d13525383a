namespace EvmeRen.Models
{
    /// <summary>
    /// One row of the points ledger (PointsHistoryService): an amount of Game Score or wallet
    /// credits, why it was granted or spent (a structured Reason the ledger view humanizes), and when.
    /// </summary>
    public class PointsHistory
    {
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public int Amount { get; set; }
        public int XPEarned { get; set; }
        public string Reason { get; set; } = string.Empty;
        /// <summary>"GameScore", "Wallet", "BatchGameAdded", ...</summary>
        public string Type { get; set; } = string.Empty;
    }
}
