using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// The start-up continuation's closure (shape of compiled code): the main window it
        /// works on, a cached delegate per lambda, and the lambdas the deferred jobs are handed.
        /// The sync jobs get what the main window's own sweeps hand them: a library snapshot
        /// taken on the UI thread, a save callback and the platform's credentials.
        /// </summary>
        private sealed partial class gk
        {
            internal MainWindow mainWindow = null!;

            /// <summary>How long the seed's metadata fill waits, so it does not compete with start-up I/O.</summary>
            internal static readonly TimeSpan SeedMetadataFillDelay = TimeSpan.FromSeconds(20);
            /// <summary>How long the check for newly installed games waits after start.</summary>
            internal static readonly TimeSpan LaunchSweepDelay = TimeSpan.FromSeconds(30);

            internal Func<Task<(string clientId, string clientSecret)>>? mmh;
            internal Func<(string userId, string authHeader)>? mmi, mmj;
            internal Func<(string ticket, string sessionId)>? mmk, mml;
            internal Func<(string accessToken, string personaId)>? mmm, mmn;
            internal Func<Task>? mmo, mmp, mmq, mmr, mms, mmt, mmw;
            internal Func<IReadOnlyList<GameData>>? mmu, mmv, mmy, mmz;
            internal Action? mmx;
            internal Func<List<GameData>>? mna, mnb, mnc, mnd, mng, mnh, mni, mnj;
            internal Func<string>? mne, mnf, mnn;
            internal Func<IReadOnlyList<GameData>>? mnk, mnl, mno, mnp, mns, mnt, mnw, mnx, mob, moc, mof, mog,
                mok, mol, mop, moq, mou, mov, moz, mpa, mpb, mpc, mpd, mpe, mpi, mpj;
            internal Func<Task>? mnm, mnq, mnu, mny, moe, moh, mom, mor, mow, mpf, mpk;
            internal Func<Task<(string userId, string token)>>? mnr, mnv;
            internal Func<Task<(string accountId, string accessToken)>>? mnz, moa;
            internal Func<(string userId, string authHeader)>? moj, moo;
            internal Func<(string accessToken, string personaId)>? mot;
            internal Func<(string ticket, string sessionId)>? moy, mpm;
            internal Func<string>? mph;

            // The Steam base directory the privacy watchdog reads (the first Steam library root).
            internal string mrb() => System.Linq.Enumerable.FirstOrDefault(EvmeRen.Services.Platform.SteamLibraryLocator.GetLibraryRoots()) ?? string.Empty;

            // Completed-date heal: the library and the historical list, each copied on the UI thread.
            internal List<GameData> mrc() => mainWindow.Dispatcher.Invoke(mng ?? (mng = mrd));
            internal List<GameData> mrd() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal List<GameData> mre() => mainWindow.Dispatcher.Invoke(mni ?? (mni = mrf));
            internal List<GameData> mrf() => new List<GameData>(mainWindow.ViewModel.HistoricalGames);

            // Steam achievements: snapshot, save, and the Steam id read once on the UI thread.
            internal IReadOnlyList<GameData> mrg() => mainWindow.Dispatcher.Invoke(mnk ?? (mnk = mrh));
            internal IReadOnlyList<GameData> mrh() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task mri() => mainWindow.SaveGamesAsync();
            internal string mrj() => mainWindow.ViewModel.Steam64Id ?? string.Empty;

            // GOG achievements: snapshot, save, fresh Galaxy credentials.
            internal IReadOnlyList<GameData> mrk() => mainWindow.Dispatcher.Invoke(mno ?? (mno = mrl));
            internal IReadOnlyList<GameData> mrl() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task mrm() => mainWindow.SaveGamesAsync();
            internal Task<(string userId, string token)> mrn() => mainWindow.GetFreshGogGalaxyCredsAsync();

            // GOG playtime: the same three.
            internal IReadOnlyList<GameData> mro() => mainWindow.Dispatcher.Invoke(mns ?? (mns = mrp));
            internal IReadOnlyList<GameData> mrp() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task mrq() => mainWindow.SaveGamesAsync();
            internal Task<(string userId, string token)> mrr() => mainWindow.GetFreshGogGalaxyCredsAsync();

            // Epic playtime: snapshot, save, and the Epic account id and token read on the UI thread.
            internal IReadOnlyList<GameData> mrs() => mainWindow.Dispatcher.Invoke(mnw ?? (mnw = mrt));
            internal IReadOnlyList<GameData> mrt() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task mru() => mainWindow.SaveGamesAsync();
            internal Task<(string accountId, string accessToken)> mrv() => mainWindow.Dispatcher.Invoke(mnz ?? (mnz = mrw));
            internal Task<(string accountId, string accessToken)> mrw()
            {
                var c = mainWindow.AuthViewModel.EpicCredentials;
                return Task.FromResult((c?.AccountId ?? string.Empty, c?.AccessToken ?? string.Empty));
            }

            // Steam playtime: snapshot and save.
            internal IReadOnlyList<GameData> mrx() => mainWindow.Dispatcher.Invoke(mob ?? (mob = mry));
            internal IReadOnlyList<GameData> mry() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task mrz() => mainWindow.SaveGamesAsync();

            // Xbox achievements: snapshot, save, Xbox user id and auth header.
            internal IReadOnlyList<GameData> msa() => mainWindow.Dispatcher.Invoke(mof ?? (mof = msb));
            internal IReadOnlyList<GameData> msb() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task msc() => mainWindow.SaveGamesAsync();
            internal (string userId, string authHeader) msd() => ReadXboxCreds();

            // Xbox playtime: the same three.
            internal IReadOnlyList<GameData> msf() => mainWindow.Dispatcher.Invoke(mok ?? (mok = msg));
            internal IReadOnlyList<GameData> msg() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task msi() => mainWindow.SaveGamesAsync();
            internal (string userId, string authHeader) msj() => ReadXboxCreds();

            // EA achievements: snapshot, save, EA token and persona id.
            internal IReadOnlyList<GameData> msl() => mainWindow.Dispatcher.Invoke(mop ?? (mop = msm));
            internal IReadOnlyList<GameData> msm() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task msn() => mainWindow.SaveGamesAsync();
            internal (string accessToken, string personaId) mso() => ReadEaCreds();

            // Valdemex achievements: snapshot, save, ticket and session id.
            internal IReadOnlyList<GameData> msq() => mainWindow.Dispatcher.Invoke(mou ?? (mou = msr));
            internal IReadOnlyList<GameData> msr() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task mss() => mainWindow.SaveGamesAsync();
            internal (string ticket, string sessionId) mst() => ReadValdemexCreds();

            // Achievement and playtime reports: the library as the reporters read it.
            internal IReadOnlyList<GameData> msv() => mainWindow.Dispatcher.Invoke(moz ?? (moz = msw));
            internal IReadOnlyList<GameData> msw() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal IReadOnlyList<GameData> msx() => mainWindow.Dispatcher.Invoke(mpb ?? (mpb = msy));
            internal IReadOnlyList<GameData> msy() => new List<GameData>(mainWindow.ViewModel.LibraryGames);

            // EA playtime: snapshot, save, EA token.
            internal IReadOnlyList<GameData> msz() => mainWindow.Dispatcher.Invoke(mpd ?? (mpd = mta));
            internal IReadOnlyList<GameData> mta() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task mtb() => mainWindow.SaveGamesAsync();
            internal string mtc() => ReadEaCreds().accessToken;

            // Valdemex playtime: snapshot, save, ticket and session id.
            internal IReadOnlyList<GameData> mte() => mainWindow.Dispatcher.Invoke(mpi ?? (mpi = mtf));
            internal IReadOnlyList<GameData> mtf() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task mtg() => mainWindow.SaveGamesAsync();
            internal (string ticket, string sessionId) mth() => ReadValdemexCreds();
        }

        /// <summary>Closure of the completed-games warm-up job.</summary>
        private sealed class gp
        {
            internal EvmeRen.Services.Completion.CompletedGameService? __cgr;

            // Loads the completed list once so its cached count is ready for the pages.
            internal async Task mty()
            {
                try { if (__cgr != null) await __cgr.GetAllAsync().ConfigureAwait(false); }
                catch { }
            }
        }

        /// <summary>Closure of the completed-value history job.</summary>
        private sealed class gq
        {
            internal EvmeRen.Services.Data.CompletedValueHistoryService? __cvh;
            internal EvmeRen.Services.Completion.CompletedGameService? __cgs;

            // Records today's value snapshot of the completed list.
            internal async Task mtz()
            {
                try
                {
                    if (__cvh == null || __cgs == null) return;
                    var all = await __cgs.GetAllAsync().ConfigureAwait(false);
                    await __cvh.CaptureSnapshotAsync(all).ConfigureAwait(false);
                }
                catch { }
            }
        }
    }
}
