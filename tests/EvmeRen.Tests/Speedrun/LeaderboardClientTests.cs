using System.Net;
using System.Net.Sockets;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;
using Xunit;

namespace EvmeRen.Tests.Speedrun;

/// <summary>
/// The leaderboard site's answers, served from files by a small HTTP server on this machine that
/// the client is pointed at.
/// </summary>
public class LeaderboardClientTests
{
    internal sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, string> _routes;

        public FileServer(Dictionary<string, string> routes)
        {
            _routes = routes;
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Root = $"http://127.0.0.1:{port}/api/v1";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = ServeAsync();
        }

        public string Root { get; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var path = ctx.Request.Url!.AbsolutePath.Replace("/api/v1", "");
                if (_routes.TryGetValue(path, out var file))
                {
                    var body = await File.ReadAllBytesAsync(TestData.PathOf(file));
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.OutputStream.WriteAsync(body);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task Game_details_are_parsed_from_the_site_answers()
    {
        using var server = new FileServer(new()
        {
            ["/games/g1"] = "srcom-game.json",
            ["/games/g1/categories"] = "srcom-categories.json",
            ["/games/g1/variables"] = "srcom-variables.json",
        });
        var details = await new SpeedrunComClient(server.Root).GetGameDetailsAsync("g1");

        Assert.NotNull(details);
        Assert.Equal(("Test Platformer", "tp"), (details!.GameName, details.Abbreviation));
        Assert.True(details.RequireVideo);
        Assert.False(details.EmulatorsAllowed);
        Assert.True(details.ShowMilliseconds);
        Assert.Equal("ingame", details.DefaultTime);
        Assert.Equal(new[] { "realtime", "ingame" }, details.RunTimes);
        Assert.Equal(new[] { "PC", "Console X" }, details.Platforms.Select(p => p.Name));
        Assert.Equal(new[] { false, true }, details.Categories.Select(c => c.IsPerLevel));
        var variable = Assert.Single(details.Variables);
        Assert.True(variable.IsSubcategory && variable.Mandatory);
        Assert.Equal(new[] { "1.0", "1.1", "a3" }, variable.Values.Select(v => v.Label));
    }

    [Fact]
    public async Task Run_review_status_maps_to_submission_status()
    {
        using var server = new FileServer(new()
        {
            ["/runs/r1"] = "srcom-run-verified.json",
            ["/runs/r2"] = "srcom-run-rejected.json",
            ["/runs/r3"] = "srcom-run-new.json",
        });
        var client = new SpeedrunComClient(server.Root);

        var verified = await client.GetRunStatusAsync("r1");
        var rejected = await client.GetRunStatusAsync("r2");
        var pending = await client.GetRunStatusAsync("r3");
        var missing = await client.GetRunStatusAsync("gone");

        Assert.Equal((true, SpeedrunSubmissionStatus.Verified), (verified.Found, verified.Status));
        Assert.Equal((SpeedrunSubmissionStatus.Rejected, "No video"), (rejected.Status, rejected.Reason));
        Assert.Equal(SpeedrunSubmissionStatus.Pending, pending.Status);
        Assert.False(missing.Found);
    }

    [Fact]
    public async Task A_submission_without_key_or_category_goes_to_the_browser()
    {
        var client = new SpeedrunComClient("http://127.0.0.1:9/api/v1");
        var package = new SubmissionPackage { SpeedrunComCategoryId = "c1", FinalRtaMs = 1000 };

        var noKey = await client.SubmitRunAsync("", package);
        var noCategory = await client.SubmitRunAsync("key", new SubmissionPackage());

        Assert.True(!noKey.Ok && noKey.RequiresBrowserFallback);
        Assert.True(!noCategory.Ok && noCategory.RequiresBrowserFallback);
    }
}
