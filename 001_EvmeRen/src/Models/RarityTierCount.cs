/*
 * Pairs a tier label with its count and an optional WPF brush.
 */
using System.Windows.Media;

namespace EvmeRen.Models
{
    public class RarityTierCount
    {
        public string Tier { get; set; } = string.Empty;
        public int Count { get; set; }
        public Brush? Color { get; set; }
    }
}
