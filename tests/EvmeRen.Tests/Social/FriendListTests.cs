using System.Reflection;
using EvmeRen.Models.Social;
using EvmeRen.Services.Server;
using EvmeRen.Services.Social;
using Xunit;

namespace EvmeRen.Tests.Social;

/// <summary>
/// Friends list and requests: the friend service as the program starts it, over a social server
/// that answers from lists held here. (The pushes arrive through the pending-actions applier,
/// whose dispatch method reaches WPF types and so can't run off Windows.)
/// </summary>
public class FriendListTests
{
    /// <summary>The social server: friends and blocks from lists, requests refused for "blocked" ids.</summary>
    public class Server : DispatchProxy
    {
        public List<FriendEntry> Friends = new();
        public int Reads;

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(ISocialApiClient.GetFriendsAsync) => Task.FromResult<IReadOnlyList<FriendEntry>>(Read()),
            nameof(ISocialApiClient.GetBlockedAsync) => Task.FromResult<IReadOnlyList<BlockedUser>>(new List<BlockedUser>()),
            nameof(ISocialApiClient.SendRequestAsync) => Task.FromResult(Send((string)args![0]!)),
            _ => throw new NotSupportedException(method.Name),
        };

        private List<FriendEntry> Read() { Reads++; return Friends.ToList(); }

        private SocialActionResult Send(string target)
        {
            if (target.StartsWith("blocked")) return new SocialActionResult { Ok = false, Error = "blocked" };
            Friends.Add(new FriendEntry { PublicId = target, DisplayName = target, Status = "pending", Direction = "outgoing" });
            return new SocialActionResult { Ok = true };
        }
    }

    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }

    [Fact]
    public async Task Started_service_lists_friends_counts_requests_and_reloads_after_an_accepted_send()
    {
        var api = DispatchProxy.Create<ISocialApiClient, Server>();
        var server = (Server)(object)api;
        server.Friends.AddRange(new[]
        {
            new FriendEntry { PublicId = "ADA01", DisplayName = "Ada", Status = "accepted", Direction = "outgoing", UnreadCount = 2 },
            new FriendEntry { PublicId = "bo02", DisplayName = "Bo", Status = "pending", Direction = "incoming" },
            new FriendEntry { PublicId = "", DisplayName = "row without an id" },
        });
        var applier = new PendingActionsApplier(new ServerAuthBridge(), new L6DB2Cache());
        var friends = new FriendService(api, applier);

        friends.Start();
        await Until(() => friends.Friends.Count == 2);
        Assert.Equal(1, friends.PendingRequestCount);
        Assert.Equal(2, friends.TotalUnread);
        Assert.Equal("Ada", friends.TryGet("ada01")?.DisplayName);

        // An accepted send reloads the lists; a refused one leaves them as they were.
        var sent = await friends.SendRequestAsync("cy03");
        Assert.True(sent.Ok);
        Assert.Equal("outgoing", friends.TryGet("cy03")?.Direction);
        int reads = server.Reads;
        var refused = await friends.SendRequestAsync("blocked-9");
        Assert.Equal((false, "blocked"), (refused.Ok, refused.Error));
        Assert.Equal(reads, server.Reads);

        // Unread counts follow incoming messages until the conversation is opened.
        friends.NoteIncomingMessage("Ada01");
        Assert.Equal(3, friends.TotalUnread);
        friends.ClearUnread("ada01");
        Assert.Equal(0, friends.TotalUnread);
    }
}
