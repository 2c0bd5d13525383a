using System.Windows;
using EvmeRen.Models.Community;
using EvmeRen.Models.History;
using EvmeRen.Models.Sync;
using EvmeRen.Helpers;
using EvmeRen.ViewModels.Base;
using EvmeRen.Services.Cache;
using EvmeRen.Services.Community;
using GSAppPath = EvmeRen.Services.AppPath;
using EvmeRen.Services.History;
using EvmeRen.Services.System;
using EvmeRen.Services.Sync;
using EvmeRen.Services.Games;

namespace EvmeRen.ViewModels.Pages
{
    /// <summary>
    /// Rank is a long like the reward amounts. IconKey may be null, so bindings need a fallback
    /// glyph for boards without one.
    /// </summary>
    public sealed record TopRankItem(string BoardKey, string Title, long Rank, string? IconKey);
}
