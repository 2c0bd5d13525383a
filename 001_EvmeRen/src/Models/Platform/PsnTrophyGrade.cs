/*
 * PSN trophy grades, numbered in order from Bronze 0 to Platinum 3.
 */
namespace EvmeRen.Models.Platform
{
    public enum PsnTrophyGrade { Bronze, Silver, Gold, Platinum }
}
