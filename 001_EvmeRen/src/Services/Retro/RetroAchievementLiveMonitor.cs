using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.Services.Retro
{
    /// <summary>
    /// Monitors RetroAchievements while a game is running and fires unlock events
    /// as soon as an achievement is earned, instead of waiting for the backup-confirm flow.
    ///
    /// Fluxo:
    ///  - Assina eventos Launched/Exited do IRetroLaunchService.
    ///  - Ao lançar um jogo, inicia um laço de polling (15 s) que consulta o RetroAchievements
    ///    e compara os Earned com o baseline gravado no momento do launch.
    ///  - Emite AchievementUnlocked para cada nova conquista (delta baseline vs. atual).
    ///  - Emite SessionMastered se o jogo atingir 100 % durante a sessão.
    /// </summary>
    public class RetroAchievementLiveMonitor
    {
        private const int PollIntervalSeconds = 15;

        private readonly IRetroLaunchService _launchService;
        private readonly IRetroAchievementsService _raService;
        private readonly IRomLibraryService _libraryService;
        private readonly RetroPlatformCatalog _catalog;

        /// <summary>Disparado quando uma conquista é desbloqueada ao vivo.</summary>
        public event EventHandler<RetroAchievementUnlockedEventArgs>? AchievementUnlocked;

        /// <summary>Disparado quando todas as conquistas da sessão estão desbloqueadas.</summary>
        public event EventHandler<RetroSessionMasteredEventArgs>? SessionMastered;

        // Sessões ativas por GameId.
        private readonly ConcurrentDictionary<string, MonitorSession> _sessions = new();

        public RetroAchievementLiveMonitor(
            IRetroLaunchService launchService,
            IRetroAchievementsService raService,
            IRomLibraryService libraryService,
            RetroPlatformCatalog catalog)
        {
            _launchService = launchService;
            _raService = raService;
            _libraryService = libraryService;
            _catalog = catalog;

            _launchService.Launched += OnGameLaunched;
            _launchService.Exited += OnGameExited;
        }

        private async void OnGameLaunched(object? sender, RetroLaunchEventArgs e)
        {
            try
            {
                if (!_raService.IsSignedIn || string.IsNullOrEmpty(e.GameId))
                    return;

                var game = _libraryService.Games.FirstOrDefault(g => g.Id == e.GameId);
                if (game == null) return;

                // Garante RetroAchievementsGameId antes de iniciar o loop.
                if (!game.RetroAchievementsGameId.HasValue)
                {
                    var platform = _catalog?.GetById(game.PlatformId);
                    if (platform != null)
                    {
                        try
                        {
                            await _raService.ResolveRaGameIdAsync(game, platform, CancellationToken.None);
                        }
                        catch { /* resolução falhou – monitor será inativado */ }
                    }
                }

                if (!game.RetroAchievementsGameId.HasValue)
                    return;

                var cts = new CancellationTokenSource();
                var session = new MonitorSession(game, cts);

                // Substitui sessão existente (ex.: duplo-clique rápido antes do exit detectado)
                if (_sessions.TryRemove(e.GameId!, out var old))
                {
                    try { old.Cts.Cancel(); old.Cts.Dispose(); } catch { }
                }

                _sessions[e.GameId!] = session;

                // Roda em background sem bloquear o evento Launched
                _ = RunSessionAsync(session, cts.Token);
            }
            catch (Exception ex)
            {
                LogDebug($"OnGameLaunched monitor error: {ex.Message}");
            }
        }

        private async void OnGameExited(object? sender, RetroExitEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(e.GameId))
                    return;

                if (!_sessions.TryRemove(e.GameId!, out var session))
                    return;

                // Último poll com baseline final (jogo encerrado por qualquer motivo)
                try { await PollAsync(session, CancellationToken.None); } catch { }

                try { session.Cts.Cancel(); session.Cts.Dispose(); } catch { }
            }
            catch (Exception ex)
            {
                LogDebug($"OnGameExited monitor error: {ex.Message}");
            }
        }

        /// <summary>Laço de polling: poll imediato no launch + a cada 15 s enquanto jogo rodar.</summary>
        private async Task RunSessionAsync(MonitorSession session, CancellationToken ct)
        {
            try
            {
                // Poll inicial imediato: estabelece o BASELINE das conquistas já
                // desbloqueadas antes da partida — sem esse passo o delta de conquistas
                // jamais aparece.
                await PollAsync(session, ct);

                // Laço de polling enquanto o jogo estiver rodando
                while (!ct.IsCancellationRequested && _launchService.IsRunning(session.Game.Id))
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(PollIntervalSeconds), ct);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }

                    if (ct.IsCancellationRequested) break;

                    await PollAsync(session, ct);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                LogDebug($"RunSession error for {session.Game.Title}: {ex.Message}");
            }
        }

        private async Task PollAsync(MonitorSession session, CancellationToken ct)
        {
            if (!_raService.IsSignedIn || !session.Game.RetroAchievementsGameId.HasValue)
                return;

            var allAchievements = await _raService.GetAchievementsAsync(session.Game, ct);
            if (allAchievements == null || allAchievements.Count == 0) return;

            var newlyUnlocked = new List<RaAchievement>();
            bool reachedMastery = false;

            lock (session.Gate)
            {
                foreach (var a in allAchievements)
                {
                    if (!a.IsEarned) continue;

                    if (!session.BaselineDone)
                    {
                        // Primeiro poll do launch ⇒ conquistas já feitas (sessões anteriores)
                        // viram o baseline: seria "re-spam" ver cada uma como conquista nova.
                        session.EarnedSeen.Add(a.Id);
                        session.BaselineCount = session.EarnedSeen.Count;
                        continue;
                    }

                    if (session.EarnedSeen.Add(a.Id))
                        newlyUnlocked.Add(a);
                }
                session.BaselineDone = true;

                // Mestria 100 %: disparada na TRANSIÇÃO (baseline parcial → todas as
                // conquistas atingidas durante a partida). Se o jogador re-abre um
                // jogo 100 % de partidas anteriores, o baseline já vem completo e
                // nenhum evento é gerado.
                if (!session.MasterySignaled && newlyUnlocked.Count > 0)
                {
                    int total = allAchievements.Count;
                    int earned = allAchievements.Count(a => a.IsEarned);
                    if (total > 0 && earned >= total)
                    {
                        session.MasterySignaled = true;
                        reachedMastery = true;
                    }
                }
            }

            int raGameId = session.Game.RetroAchievementsGameId!.Value;

            // Dispara eventos fora do lock para evitar deadlock
            foreach (var achievement in newlyUnlocked)
            {
                try
                {
                    AchievementUnlocked?.Invoke(this, new RetroAchievementUnlockedEventArgs
                    {
                        GameId = session.Game.Id,
                        GameTitle = session.Game.Title,
                        RaGameId = raGameId,
                        Achievement = achievement
                    });

                    LogDebug($"Live RA unlock: {achievement.Title} in {session.Game.Title}");
                }
                catch { }
            }

            if (reachedMastery)
            {
                try
                {
                    SessionMastered?.Invoke(this, new RetroSessionMasteredEventArgs
                    {
                        GameId = session.Game.Id,
                        GameTitle = session.Game.Title,
                        RaGameId = raGameId,
                        EarnedGain = session.EarnedSeen.Count - session.BaselineCount,
                        ElapsedMinutes = (int)(DateTime.UtcNow - session.StartedUtc).TotalMinutes
                    });
                    LogDebug($"Live RA MASTERY (100%) reached in {session.Game.Title}");
                }
                catch { }
            }
        }

        private static void LogDebug(string message)
        {
#if DEBUG
            System.Diagnostics.Debug.WriteLine($"[RaLiveMonitor] {message}");
#endif
        }

        private sealed class MonitorSession
        {
            public readonly HashSet<int> EarnedSeen = new();
            public readonly object Gate = new();
            public bool BaselineDone;
            public bool MasterySignaled;
            public int BaselineCount;
            public readonly DateTime StartedUtc = DateTime.UtcNow;

            public RetroGame Game { get; }
            public CancellationTokenSource Cts { get; }

            public MonitorSession(RetroGame game, CancellationTokenSource cts)
            {
                Game = game;
                Cts = cts;
            }
        }
    }

    // --- EventArgs ---

    public class RetroAchievementUnlockedEventArgs : EventArgs
    {
        public string GameId { get; init; } = string.Empty;
        public string GameTitle { get; init; } = string.Empty;
        /// <summary>RA (AchievementSet) game id — estável por jogo, ≠ GameId (guid da lib).</summary>
        public int RaGameId { get; init; }
        public RaAchievement Achievement { get; init; } = new();
        public string GameName => GameTitle;
        public string AchievementName => Achievement.Title;
    }

    public class RetroSessionMasteredEventArgs : EventArgs
    {
        public string GameId { get; init; } = string.Empty;
        public string GameTitle { get; init; } = string.Empty;
        /// <summary>RA (AchievementSet) game id — estável por jogo, ≠ GameId (guid da lib).</summary>
        public int RaGameId { get; init; }
        public string GameName => GameTitle;
        /// <summary>Achievements earned during the session, beyond the launch baseline.</summary>
        public int EarnedGain { get; init; }
        /// <summary>Null when the session's length is not known.</summary>
        public int? ElapsedMinutes { get; init; }
    }
}
