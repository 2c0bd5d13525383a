using System;

namespace EvmeRen.Models
{
    /// <summary>
    /// One row per day; the three split values are held alongside TotalValue.
    /// </summary>
    public class ValueSnapshot
    {
        public DateTime DateUtc { get; set; }           // start of the day, UTC
        public decimal TotalValue { get; set; }         // collection value at close of day
        public decimal TotalLooseValue { get; set; }    // cart/disc
        public decimal TotalCiBValue { get; set; }      // complete-in-box
        public decimal TotalSealedValue { get; set; }   // sealed/first-printing
        public int GamesCompleted { get; set; }         // running count at close of day
    }
}
