/*
 * Holds one list of Steam app id strings, empty by default, which can contain repeats.
 */
using System.Collections.Generic;

namespace EvmeRen.Models
{
    public class SteamMasteryDedupData
    {
        public List<string> SettledAppIds { get; set; } = new List<string>();
    }
}
