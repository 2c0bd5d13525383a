using System.Diagnostics;
using System.Net;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.GameAdding.Search;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Executables;
using EvmeRen.Services.Platform.Itch;
using EvmeRen.Services.Platform.Launching;
using Xunit;

namespace EvmeRen.Tests.Platforms;

/// <summary>Adding a game by search, launching it and tracking its process, and uninstalling it.</summary>
public class AddAndLaunchTests
{
    [Fact]
    public async Task A_store_search_gives_addable_hits_and_the_picked_hit_its_details()
    {
        var store = new SteamStoreSearchService(new HttpClient(new FileHandler()));

        var hits = await store.SearchAsync("portal", CancellationToken.None);
        Assert.Equal(new[] { ("620", "Portal 2"), ("400", "Portal") }, hits.Select(h => (h.ExternalId, h.Name)));
        Assert.Equal(GameStorefront.Steam, hits[0].Storefront);
        Assert.Empty(await store.SearchAsync("  ", CancellationToken.None));

        var details = await store.FetchMetadataAsync("620", CancellationToken.None);
        Assert.Equal("Valve", details.Developer);
        Assert.Equal("Action, Adventure", details.Genre);
        Assert.Equal(new[] { "Single-player" }, details.Categories);
        Assert.Equal(new DateTime(2011, 4, 18), details.ReleaseDate);
        Assert.Null(await store.FetchMetadataAsync("400", CancellationToken.None));
    }

    [Fact]
    public async Task A_riot_game_launches_its_game_executable_not_the_launcher_shim()
    {
        string root = StoreLibraryTests.TempDir();
        try
        {
            string bin = Path.Combine(root, "ShooterGame", "Binaries", "Win64");
            Directory.CreateDirectory(bin);
            File.WriteAllBytes(Path.Combine(root, "VALORANT.exe"), new byte[16]);
            File.WriteAllBytes(Path.Combine(bin, "VALORANT-Win64-Shipping.exe"), new byte[16]);
            var game = new GameData { Name = "VALORANT", Platform = "Riot", RiotProductId = "valorant", Path = root };

            var resolved = await ExecutableResolverFactory.For(game).ResolveAsync(game);

            Assert.Equal(Path.Combine(bin, "VALORANT-Win64-Shipping.exe"), resolved.PrimaryPath);
            Assert.True(resolved.Confident);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task GOG_Riot_itch_and_PSN_games_get_their_store_launcher_which_starts_the_games_executable()
    {
        string root = StoreLibraryTests.TempDir();
        try
        {
            string source = OperatingSystem.IsWindows() ? Path.Combine(Environment.SystemDirectory, "hostname.exe") : "/bin/true";
            string exe = Path.Combine(root, "game.exe");
            File.Copy(source, exe);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, File.GetUnixFileMode(source));
            var stores = new[]
            {
                ("GOG", "GOG Galaxy", "https://www.gog.com/en/games?query=Hades"),
                ("Riot", "Riot Client", "https://www.riotgames.com/en/games"),
                ("itch", "itch", "https://itch.io/search?q=Hades"),
                ("PSN", "PS Remote Play", "https://store.playstation.com/en-us/search/Hades"),
            };
            foreach (var (platform, label, storePage) in stores)
            {
                var game = new GameData { Name = "Hades", Platform = platform, ExecutablePath = exe };
                var launcher = PlatformLauncherFactory.Get(game);
                Assert.NotNull(launcher);
                Assert.Equal(label, launcher.LauncherName);
                Assert.Equal(storePage, launcher.BuildStoreFallbackUrl(game));
                // With no store id the PC stores start the game's executable; a PSN game runs on
                // the console, so without PS Remote Play it goes on to its store page.
                Assert.Equal(platform != "PSN", await launcher.TryLaunchAsync(game));
            }
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task An_itch_archive_that_failed_to_unpack_is_unpacked_again_once_it_is_whole()
    {
        string root = StoreLibraryTests.TempDir();
        try
        {
            string zip = Path.Combine(root, "game.zip");
            File.WriteAllText(zip, "an unfinished download");
            var game = new GameData { Name = "Ember", Platform = "itch", Status = "INSTALLED", Path = root };
            Assert.Null(await ItchZipExtractionService.ExtractAndResolveExeAsync(game));

            File.Delete(zip);
            using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
            using (var entry = archive.CreateEntry("Ember.exe").Open())
                entry.Write(new byte[16]);

            string? exe = await ItchZipExtractionService.ExtractAndResolveExeAsync(game);
            Assert.Equal(Path.Combine(root, "_gs_game", "Ember.exe"), exe);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task A_running_game_executable_is_tracked_from_start_to_stop()
    {
        string root = StoreLibraryTests.TempDir();
        Process? proc = null;
        var watcher = new ProcessWatcherService();
        try
        {
            var (source, args) = OperatingSystem.IsWindows()
                ? (Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/c ping -n 30 localhost")
                : ("/bin/sleep", "30");
            string exe = Path.Combine(root, "platformstestgame.exe");
            File.Copy(source, exe);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, File.GetUnixFileMode(source));
            // An installed game known by its executable alone (the folder rules compare Windows paths).
            var game = new GameData { ID = "tracked", Name = "Tracked Game", Platform = "Custom", Status = "INSTALLED", PrimaryExecutablePath = exe, ExecutablePaths = { exe } };
            var started = new TaskCompletionSource<ProcessWatchInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
            var stopped = new TaskCompletionSource<ProcessWatchInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
            watcher.ProcessStarted += i => started.TrySetResult(i);
            watcher.ProcessStopped += i => stopped.TrySetResult(i);
            watcher.SetGamesProvider(() => new[] { game });
            watcher.Start();

            proc = Process.Start(exe, args);
            watcher.PollNow();
            var info = await started.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(proc.Id, info.Pid);
            Assert.Equal(EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(game), info.GameId);

            proc.Kill(true);
            Assert.Equal(proc.Id, (await stopped.Task.WaitAsync(TimeSpan.FromSeconds(20))).Pid);
        }
        finally
        {
            watcher.Stop();
            try { proc?.Kill(true); proc?.WaitForExit(5000); } catch { }
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task Uninstall_picks_the_store_or_the_folders_uninstaller_else_asks_and_deletes_the_folder()
    {
        string root = StoreLibraryTests.TempDir();
        try
        {
            string exe = Path.Combine(root, "game.exe");
            File.WriteAllBytes(exe, new byte[16]);
            var service = new UninstallService();
            var steam = new GameData { Name = "Portal", Platform = "Steam", AppId = "400", Status = "INSTALLED", Path = root };
            Assert.Equal("steam://uninstall/400", service.ResolveMethod(steam).LauncherUri);

            var game = new GameData { Name = "Local Game", Status = "INSTALLED", Path = root, PrimaryExecutablePath = exe, ExecutablePaths = { exe } };
            string uninstaller = Path.Combine(root, "unins000.exe");
            File.WriteAllBytes(uninstaller, new byte[16]);
            var method = service.ResolveMethod(game);
            Assert.Equal(UninstallMethodKind.LocalUninstallerExe, method.Kind);
            Assert.Equal(uninstaller, method.UninstallerExePath);

            File.Delete(uninstaller);
            method = service.ResolveMethod(game);
            Assert.Equal(UninstallMethodKind.LocalNoUninstaller, method.Kind);
            Assert.False(await service.ExecuteAsync(game, method, UninstallChoice.Cancel, () => Task.CompletedTask));
            Assert.Equal("INSTALLED", game.Status);

            bool saved = false;
            Assert.True(await service.ExecuteAsync(game, method, UninstallChoice.DeleteFiles, () => { saved = true; return Task.CompletedTask; }));
            Assert.False(Directory.Exists(root));
            Assert.Equal("NOT INSTALLED", game.Status);
            Assert.True(saved);
            Assert.Equal(UninstallMethodKind.AlreadyNotInstalled, service.ResolveMethod(game).Kind);
        }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }

    /// <summary>Answers the store's search and details requests from the sample files; anything else is a 404.</summary>
    private sealed class FileHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string url = request.RequestUri!.ToString();
            string? file = url.Contains("/storesearch/") ? "steam-search.json"
                         : url.Contains("/appdetails?appids=620") ? "steam-appdetails.json" : null;
            var response = file == null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(File.ReadAllText(StoreLibraryTests.Sample(file))) };
            return Task.FromResult(response);
        }
    }
}
