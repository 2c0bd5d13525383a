/*
 * Declares an immutable record pairing a board key and title with a rank and optional icon key.
 */
using System.Windows;
using EvmeRen.Models.History;
using EvmeRen.Helpers;

namespace EvmeRen.ViewModels.Pages
{
    public sealed record TopRankItem(string BoardKey, string Title, long Rank, string? IconKey);
}
