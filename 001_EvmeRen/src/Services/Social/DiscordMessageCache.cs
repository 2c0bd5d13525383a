using System.Text.Json;
using EvmeRen.Models.Social;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Social
{
    /// <summary>
    /// Local cache of recent inbound Discord messages. Two ways it gets data:
    ///
    ///   1. A single "give me the recent messages" request to the server
    ///      (<see cref="EnsureSeededAsync"/> / <see cref="SeedAsync"/>).
    ///      The reply populates this cache.
    ///   2. From then on, every <c>DiscordMessageReceived</c> event from
    ///      the relay gets appended here directly.
    ///
    /// Readers subscribe to <see cref="Changed"/> to re-render.
    /// </summary>
    public sealed class DiscordMessageCache
    {
        public event Action? Changed;

        private readonly object _gate = new();
        private readonly List<DiscordMessageDto> _messages = new();
        private const int MaxMessages = 50;
        private readonly DiscordRelayClient _client;
        private bool _seeded;

        public DiscordMessageCache(PendingActionsApplier applier, DiscordRelayClient client)
        {
            _client = client;
            // Subscribe to live updates so any new Discord message we see in real time
            // gets auto-injected into the cache (and the UI).
            if (applier != null)
                applier.DiscordMessageReceived += OnDiscordMessageReceived;
        }

        /// <summary>Read-only snapshot of the cached messages, newest first.</summary>
        public IReadOnlyList<DiscordMessageDto> Messages
        {
            get
            {
                // Returns a new list each call, so callers can enumerate it while messages keep
                // arriving.
                lock (_gate) return _messages.OrderByDescending(m => m.CreatedUtc).ToList();
            }
        }

        /// <summary>Pull the most recent messages once per process. Safe to call repeatedly.</summary>
        public async Task EnsureSeededAsync(bool force = false, CancellationToken ct = default)
        {
            // _seeded is set only after a successful fetch, so a failed seed is retried on the
            // next call.
            if (_seeded && !force) return;
            await SeedAsync(ct);
        }

        /// <summary>Always refetch.</summary>
        public async Task SeedAsync(CancellationToken ct = default)
        {
            try
            {
                var rows = await _client.FetchMessagesAsync(since: null, ct);
                lock (_gate)
                {
                    // A seed replaces the whole cache; live messages appended before the reply are
                    // dropped unless the reply contains them.
                    _messages.Clear();
                    foreach (var m in rows) _messages.Add(m);
                    Trim();
                }
                _seeded = true;
                Changed?.Invoke();
            }
            catch
            {
                // Network failure etc. — the cache just stays as it was.
            }
        }

        /// <summary>
        /// Append a message we just posted ourselves so the user's own send shows
        /// up immediately, instead of having to wait for the echo. The
        /// echo is deduped by Id in <see cref="Append"/>.
        /// </summary>
        public void AddLocal(DiscordMessageDto dto)
        {
            if (dto == null) return;
            Append(dto);
        }

        private void OnDiscordMessageReceived(JsonElement payload)
        {
            var dto = DiscordRelayClient.Parse(payload);
            if (dto != null) Append(dto);
        }

        private void Append(DiscordMessageDto dto)
        {
            lock (_gate)
            {
                // De-dup against existing entries (server snapshot + live event can race, or the relay
                // can echo our own post with the same Id).
                if (dto.Id != 0 && _messages.Any(m => m.Id == dto.Id)) return;
                _messages.Add(dto);
                Trim();
            }
            // Raised outside the lock so handlers that read Messages do not reenter while it is
            // held.
            Changed?.Invoke();
        }

        private void Trim()
        {
            // Keeps the 50 newest by CreatedUtc; a message older than all 50 is dropped right
            // after it is appended.
            if (_messages.Count <= MaxMessages) return;
            var keep = _messages.OrderByDescending(m => m.CreatedUtc).Take(MaxMessages).ToList();
            _messages.Clear();
            _messages.AddRange(keep);
        }
    }
}
