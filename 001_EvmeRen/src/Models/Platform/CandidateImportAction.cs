/*
 * Three outcomes for one import candidate: Skipped 0, Flipped 1 and Added 2.
 */
namespace EvmeRen.Models.Platform
{
    public enum CandidateImportAction
    {
        Skipped,
        Flipped,
        Added,
    }
}
