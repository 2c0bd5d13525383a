/*
 * Builds the application's service graph at startup. Each service is constructed with its
 * dependencies passed explicitly, then added to the static Services registry, so statement order
 * is what keeps constructor arguments and registry lookups resolvable. Along the way the method
 * attaches handlers that turn server-pushed payloads and session, artifact and snapshot events
 * into toasts and UI updates. It builds PSN and Xbox token read and repair delegates that run
 * their reads on the WPF dispatcher, and it starts several background warmups and pollers without
 * waiting for them. Once everything is registered it calls WireServiceEvents, awaits
 * InitializeServiceData and starts the social and system-message services, all inside one
 * try/catch that logs a failure and lets startup continue.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Security;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Speedrun;

namespace EvmeRen
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Failures anywhere in the body are caught at the end and only logged, so a caller
        /// awaiting this task sees it complete rather than fault, even when the service graph was
        /// left half built.
        /// </summary>
        private async Task InitializeLayeredServicesAsync()
        {
            // One try covers every step. If any constructor or registration throws, every service
            // after it is never created or registered, and WireServiceEvents,
            // InitializeServiceData and the Start calls at the end are skipped too.
            try
            {
                // Explicit dependency registration, in initialization order.

                // LAYER 0: Core infrastructure (no dependencies)
                var secureFileService = new SecureFileService();
                // Registered first because it is the most widely shared constructor argument
                // below, used by the points and purchase ledgers, the throttle, the counters, the
                // career, retro and speedrun stores and others, so it must exist before any of
                // them.
                EvmeRen.Services.Core.Services.RegisterService(secureFileService);

                // Local append-only lifetime-earned ledger.
                var pointsHistoryService = new EvmeRen.Services.Economy.PointsHistoryService(secureFileService);
                // The same ledger instance is later handed to AchievementEngine, ChallengeService
                // and PointsGatekeeperService, so all three write to the one object that is also
                // in the registry.
                EvmeRen.Services.Core.Services.RegisterService(pointsHistoryService);

                // Local record of real money paid.
                var purchaseHistoryService = new EvmeRen.Services.Economy.PurchaseHistoryService(secureFileService);
                // No constructor in this method receives this instance, so other code can reach it
                // only through the registry.
                EvmeRen.Services.Core.Services.RegisterService(purchaseHistoryService);

                // LAYER 1: Server cache. Created and registered before ServerAuthBridge.
                var l6db2Cache = new L6DB2Cache();
                // The empty catch means a missing or unreadable cache file does not stop startup.
                // The cache is still registered on the next line in whatever state its constructor
                // left, and the many services built on it start from that state.
                try { l6db2Cache.LoadFromDisk(); } catch { }  // cold-start warmup
                // This instance is passed directly to a large share of what follows, including the
                // entitlement updater, vault key, pending actions, action queue, economy, wallet,
                // score and store services, so they all read and write one shared cache.
                EvmeRen.Services.Core.Services.RegisterService(l6db2Cache);
                // Static initialization of the balance hub against the shared cache. A throw here
                // is swallowed, so the hub can stay uninitialized while the rest of startup
                // carries on.
                try { EvmeRen.Services.Economy.CrBalanceHub.Initialize(l6db2Cache); } catch { }

                // Async stamp provider.
                var evmeRenAccountStampProvider = new EvmeRen.Services.Profile.EvmeRenAccountStampProvider(l6db2Cache);
                // The stamp provider is built on the same cache instance, so what it produces
                // follows the cache's state.
                EvmeRen.Services.Core.Services.RegisterService(evmeRenAccountStampProvider);

                // Installed-games detector.
                var installedGamesDriveScanner = new InstalledGamesDriveScanner();
                // The scanner is registered before its warmup is queued, so code that resolves it
                // early gets the same instance the background task is filling.
                EvmeRen.Services.Core.Services.RegisterService(installedGamesDriveScanner);

                // Warm the installed-games cache off the main thread; never blocks startup.
                _ = Task.Run(async () =>
                {
                    // Awaiting inside the lambda routes both synchronous throws and faulted tasks
                    // from WarmCacheAsync into the catch. The outer task is discarded, so nothing
                    // else observes it.
                    try { await installedGamesDriveScanner.WarmCacheAsync(); }
                    catch { /* opportunistic warmup; ignore */ }
                });

                // Registered with no constructor arguments and not held in a local, so it is
                // reachable only through the registry.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.GameAdding.OwnedGamesReadinessGate());

                // Platform-agnostic install-state probe (Steam/Epic/GOG).
                EvmeRen.Services.Core.Services.RegisterService(new InstallStateProbe());

                // Registered by concrete type with no arguments, like the neighbouring
                // install-state services.
                EvmeRen.Services.Core.Services.RegisterService(new UninstallService());

                // Constructed without arguments, so it holds no reference to the probe registered
                // above.
                EvmeRen.Services.Core.Services.RegisterService(new InstallStateWatcher());

                // Points for platform connections, the SteamGridDB covers play-to-add reads, and the token renewal InitializeServicesAsync starts.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.GameAdding.GameAddingPointsService());
                // Registered with no arguments. Anything that uses it resolves it from the
                // registry.
                EvmeRen.Services.Core.Services.RegisterService(new GameImageManager());
                // Only registered here. Starting it is left to later startup code.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Core.PlatformTokenRefreshService());

                // How Long To Beat client + backfill.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Data.HltbService());

                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Data.HltbBackfillService(null));

                // Wishlist + backlog recommender.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Data.BacklogRecommendationService());
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Data.WishlistService());

                // Backlog challenges.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Data.BacklogChallengeService());
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Data.BacklogPledgeService());

                // Backlog Challenge completion history.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Data.BacklogHistoryService());

                // Pulse.
                var pulseStoryStore = new EvmeRen.Services.Core.PulseStoryStore();
                // The store is kept in a local so that PulseService on the next line receives the
                // very instance the registry holds.
                EvmeRen.Services.Core.Services.RegisterService(pulseStoryStore);
                // PulseService and any registry lookup of PulseStoryStore therefore share one
                // store.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Core.PulseService(pulseStoryStore));

                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Core.OnboardingLockService());

                // EntitlementCacheUpdater BEFORE ServerAuthBridge.
                var entitlementCacheUpdater = new EvmeRen.Services.Server.EntitlementCacheUpdater(l6db2Cache);
                // This instance is later passed straight to PointsGatekeeperService, so that
                // service updates the cache through the same updater the registry exposes.
                EvmeRen.Services.Core.Services.RegisterService(entitlementCacheUpdater);

                // Server Auth Bridge.
                var serverAuthBridge = new EvmeRen.Services.Server.ServerAuthBridge();
                // Built with no arguments. Many server, social and speedrun clients below take
                // this local in their constructors, so it must be created before all of them.
                EvmeRen.Services.Core.Services.RegisterService(serverAuthBridge);

                // Per-user vault encryption key.
                var vaultKeyService = new VaultKeyService(serverAuthBridge, l6db2Cache);
                // The key service draws on both the auth bridge and the shared cache.
                // ServerSealedFile wraps it next, and JournalService later stores entries through
                // that wrapper, which makes this the start of a three-step chain.
                EvmeRen.Services.Core.Services.RegisterService(vaultKeyService);

                // Server-sealed file wrapper.
                var serverSealedFile = new ServerSealedFile(vaultKeyService);
                // Holds the vault key service directly, so it depends on the bridge and cache
                // transitively.
                EvmeRen.Services.Core.Services.RegisterService(serverSealedFile);

                // Remote config / feature flag provider.
                var remoteConfigClient = new EvmeRen.Services.Server.RemoteConfigClient(serverAuthBridge);
                // The remote-config client feeds PendingActionsApplier and so must be built before
                // it.
                EvmeRen.Services.Core.Services.RegisterService(remoteConfigClient);

                // Consumer for backend → client side effects.
                var pendingActionsApplier = new EvmeRen.Services.Server.PendingActionsApplier(
                    serverAuthBridge, l6db2Cache, remoteConfigClient);
                // This applier is the fan-out point for backend side effects. Friend, presence,
                // messaging, system-message, me-fetcher, stipend, paywall, help-content,
                // Discord-cache and remote-config services receive it, and this method attaches
                // the invite, busy, profile-like and Pro-downgrade handlers to its events further
                // down.
                EvmeRen.Services.Core.Services.RegisterService(pendingActionsApplier);

                // Discord in-app messaging (client half).
                var discordRelayClient = new EvmeRen.Services.Server.DiscordRelayClient(serverAuthBridge);
                // The relay client is handed to DiscordMessageCache below along with the applier.
                EvmeRen.Services.Core.Services.RegisterService(discordRelayClient);

                // Overlay broadcasts.
                var overlayBroadcastClient = new EvmeRen.Services.Server.OverlayBroadcastClient(serverAuthBridge);
                // Built on the auth bridge alone. Nothing else here takes it as an argument.
                EvmeRen.Services.Core.Services.RegisterService(overlayBroadcastClient);

                // Unified Discord-message cache.
                var discordMessageCache = new EvmeRen.Services.Social.DiscordMessageCache(
                    pendingActionsApplier, discordRelayClient);
                // Merges two feeds into one cache: pushes arriving through the applier and
                // messages from the relay client.
                EvmeRen.Services.Core.Services.RegisterService(discordMessageCache);

                // Typed remote config provider.
                var remoteConfigProvider = new EvmeRen.Services.Server.RemoteConfigProvider(
                    l6db2Cache, pendingActionsApplier);
                // Registered twice, under the IRemoteConfigProvider interface here and under its
                // concrete type next, so lookups by either type yield this one instance.
                // ScreenScraperClient later resolves it by the interface, which works only because
                // this registration ran first.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Server.IRemoteConfigProvider>(
                    remoteConfigProvider);
                EvmeRen.Services.Core.Services.RegisterService(remoteConfigProvider);

                // Remote-flag gate.
                var remoteFeatureGate = new EvmeRen.Services.Server.RemoteFeatureGate(remoteConfigProvider);
                // The same gate instance is registered and also assigned to the static
                // FeatureGate, so registry users and static callers see identical flag answers.
                EvmeRen.Services.Core.Services.RegisterService(remoteFeatureGate);

                // Static accessor so features can be gated without DI ceremony.
                FeatureGate = remoteFeatureGate;

                // Server mutation queue.
                var actionQueue = new EvmeRen.Services.Server.ActionQueue(
                    serverAuthBridge, l6db2Cache);
                // The mutation queue is shared by the economy, activity, play-to-add, SSE, time
                // and store clients and by ServerSyncStartupService. ChallengeService also
                // subscribes to its ActionDrained event further down.
                EvmeRen.Services.Core.Services.RegisterService(actionQueue);

                // Queue-aware economy wrapper.
                var serverEconomyClient = new EvmeRen.Services.Server.ServerEconomyClient(
                    serverAuthBridge, l6db2Cache, actionQueue);
                // Wraps the auth bridge and cache around the queue. The points gatekeeper,
                // achievement claiming and the achievement sync services all receive this
                // instance.
                EvmeRen.Services.Core.Services.RegisterService(serverEconomyClient);

                // Activity heartbeats + achievement copies/mirrors.
                var serverActivityClient = new EvmeRen.Services.Server.ServerActivityClient(
                    serverAuthBridge, actionQueue);
                // Sends its traffic through the action queue. BeginSession is called on it only at
                // the very end, after service data has loaded.
                EvmeRen.Services.Core.Services.RegisterService(serverActivityClient);

                // Built on the same bridge and queue as the activity client.
                var playToAddClient = new EvmeRen.Services.Server.PlayToAddClient(
                    serverAuthBridge, actionQueue);
                EvmeRen.Services.Core.Services.RegisterService(playToAddClient);

                // SSE client.
                var sseClient = new EvmeRen.Services.Server.SseClient(
                    serverAuthBridge, pendingActionsApplier, actionQueue);
                // Gets the applier and the action queue, and is itself passed to
                // ServerSyncStartupService, so the sync service is created later in the method.
                EvmeRen.Services.Core.Services.RegisterService(sseClient);

                // Social API client (friends / DMs).
                var socialApiClient = new EvmeRen.Services.Social.SocialApiClient(serverAuthBridge);
                // Registered under the ISocialApiClient interface. The friend, presence and
                // messaging services get this instance directly.
                EvmeRen.Services.Core.Services.RegisterService<
                    EvmeRen.Services.Social.ISocialApiClient>(socialApiClient);

                // Player reports.
                var reportService = new EvmeRen.Services.Social.ReportService(serverAuthBridge);
                // Registered under IReportService and built on the auth bridge only.
                EvmeRen.Services.Core.Services.RegisterService<
                    EvmeRen.Services.Social.IReportService>(reportService);

                // E2EE crypto service.
                var messageCryptoService = new EvmeRen.Services.Social.MessageCryptoService();
                // Constructed with no dependencies and passed straight to MessagingService.
                EvmeRen.Services.Core.Services.RegisterService<
                    EvmeRen.Services.Social.IMessageCryptoService>(messageCryptoService);

                // Friend service. Must register before MessagingService.
                var friendService = new EvmeRen.Services.Social.FriendService(
                    socialApiClient, pendingActionsApplier);
                // Registered under IFriendService. PresenceService and MessagingService receive
                // this same object, and its Start runs only at the end of the method.
                EvmeRen.Services.Core.Services.RegisterService<
                    EvmeRen.Services.Social.IFriendService>(friendService);
                // Per-(from, to) friend-request cooldown.
                EvmeRen.Services.Core.Services.RegisterService(
                    new EvmeRen.Services.Social.FriendRequestThrottle(secureFileService));

                // Presence service.
                var presenceService = new EvmeRen.Services.Social.PresenceService(
                    socialApiClient, friendService, pendingActionsApplier);
                // Combines the social API, the friend service and the applier. Start is deferred
                // to the end, after InitializeServiceData completes.
                EvmeRen.Services.Core.Services.RegisterService<
                    EvmeRen.Services.Social.IPresenceService>(presenceService);

                // P2P image transfer for DM chat.
                var mediaRelay = new EvmeRen.Services.Social.MediaRelayClient(serverAuthBridge);
                // The relay client is the only dependency of the P2P transfer service built next.
                EvmeRen.Services.Core.Services.RegisterService(mediaRelay);

                // Kept in a local because MessagingService takes it as its fifth argument.
                var p2pImageTransfer = new EvmeRen.Services.Social.P2pImageTransferService(
                    mediaRelay);
                // Registered under its interface only.
                EvmeRen.Services.Core.Services.RegisterService<
                    EvmeRen.Services.Social.IP2pImageTransferService>(p2pImageTransfer);

                // Social messaging service.
                var messagingService = new EvmeRen.Services.Social.MessagingService(
                    socialApiClient, messageCryptoService, friendService,
                    pendingActionsApplier, p2pImageTransfer);
                // Built last among the social services because it needs the API client, crypto
                // service, friend service, applier and image transfer. All five are locals created
                // above.
                EvmeRen.Services.Core.Services.RegisterService<
                    EvmeRen.Services.Social.IMessagingService>(messagingService);

                // Party invites: show the invite toast.
                pendingActionsApplier.GameInviteReceived += (payload) =>
                {
                    // Each push handler in this group wraps its UI call in its own try and only
                    // leaves a breadcrumb on failure, so a bad payload or an overlay exception
                    // does not escape back into the applier raising the event.
                    try
                    {
                        // The overlay receives five payload fields in this order: sender name,
                        // sender public id, game name, platform and app id.
                        EvmeRen.Controls.Social.GameInviteOverlay.Show(
                            Jstr(payload, "fromName"), Jstr(payload, "fromPublicId"),
                            Jstr(payload, "gameName"), Jstr(payload, "platform"), Jstr(payload, "appId"));
                    }
                    catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("game_invite push (suppressed): " + ex.Message); }
                };

                // The sender's own confirmation that their invite went out.
                pendingActionsApplier.PartyInviteSent += (payload) =>
                {
                    // The same suppression pattern as the invite handler, logged under a different
                    // breadcrumb prefix.
                    try
                    {
                        // This handler reads "toName" where the incoming-invite handler reads
                        // "fromName", because it confirms an outgoing invite to its sender.
                        EvmeRen.Controls.Social.InviteSentOverlay.Show(
                            Jstr(payload, "toName"), Jstr(payload, "gameName"),
                            Jstr(payload, "platform"), Jstr(payload, "appId"));
                    }
                    catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("party_invite_sent push (suppressed): " + ex.Message); }
                };

                // "<friend> busy" reply.
                pendingActionsApplier.PartyBusy += (payload) =>
                {
                    // Failures are logged under their own prefix so breadcrumbs show which push
                    // type failed.
                    try
                    {
                        // Name and avatar are read as strings and "minutes" through Jint, so the
                        // toast receives the busy duration as a number.
                        EvmeRen.Controls.AchievementToast.ShowPartyBusyToast(
                            Jstr(payload, "fromName"), Jstr(payload, "fromAvatar"),
                            Jint(payload, "minutes"));
                    }
                    catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("party_busy push (suppressed): " + ex.Message); }
                };

                // "<user> liked your profile" / video like.
                pendingActionsApplier.ProfileLikeReceived += (payload) =>
                {
                    // One handler serves both profile likes and video likes. The branch below
                    // picks the toast.
                    try
                    {
                        // The comparison ignores case, so "video" or "VIDEO" goes to the video
                        // toast. Any other value, including whatever Jstr returns for a missing
                        // key, falls through to the profile-like toast.
                        if (string.Equals(Jstr(payload, "likeKind"), "video", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only the video branch reads "videoPlatform". The profile branch
                            // ignores it.
                            EvmeRen.Controls.AchievementToast.ShowVideoLikeReceivedToast(
                                Jstr(payload, "fromName"), Jstr(payload, "fromAvatar"),
                                Jstr(payload, "videoPlatform"));
                        }
                        else
                        {
                            // The default branch, taken whenever likeKind is not "video".
                            EvmeRen.Controls.AchievementToast.ShowProfileLikeReceivedToast(
                                Jstr(payload, "fromName"), Jstr(payload, "fromAvatar"));
                        }
                    }
                    catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("profile_like push (suppressed): " + ex.Message); }
                };

                // System messages.
                var systemMessageClient = new EvmeRen.Services.Server.SystemMessageClient(serverAuthBridge);
                // Registered under ISystemMessageClient. The service built next wraps it.
                EvmeRen.Services.Core.Services.RegisterService<
                    EvmeRen.Services.Server.ISystemMessageClient>(systemMessageClient);

                // Pairs the client with the applier. SupportReplyToastListener is built on this
                // service, and its Start is called last in the method.
                var systemMessageService = new EvmeRen.Services.Server.SystemMessageService(
                    systemMessageClient, pendingActionsApplier);
                // Registered under ISystemMessageService.
                EvmeRen.Services.Core.Services.RegisterService<
                    EvmeRen.Services.Server.ISystemMessageService>(systemMessageService);

                // Me fetcher.
                var serverMeFetcher = new EvmeRen.Services.Server.ServerMeFetcher(
                    serverAuthBridge, l6db2Cache, pendingActionsApplier);
                // Built on bridge, cache and applier. ServerSyncStartupService and
                // ProExpiryWatcher both receive this instance.
                EvmeRen.Services.Core.Services.RegisterService(serverMeFetcher);

                // Built on the bridge only and not passed to anything here.
                var serverHistoryClient = new EvmeRen.Services.Server.ServerHistoryClient(serverAuthBridge);
                EvmeRen.Services.Core.Services.RegisterService(serverHistoryClient);

                // Completed-games list from the server.
                var completedGamesClient = new EvmeRen.Services.Server.CompletedGamesClient(serverAuthBridge);
                // Registry-only, like the other bridge-only clients.
                EvmeRen.Services.Core.Services.RegisterService(completedGamesClient);

                // Session time billing.
                var evmeRenTimeClient = new EvmeRen.Services.Server.EvmeRenTimeClient(serverAuthBridge, actionQueue);
                // Session billing traffic goes through the shared action queue.
                EvmeRen.Services.Core.Services.RegisterService(evmeRenTimeClient);

                // Client→server sync on startup.
                var serverSyncStartup = new EvmeRen.Services.Server.ServerSyncStartupService(
                    l6db2Cache, serverAuthBridge, serverMeFetcher, actionQueue, sseClient);
                // Created after all five of its arguments exist: cache, bridge, me fetcher, action
                // queue and SSE client.
                EvmeRen.Services.Core.Services.RegisterService(serverSyncStartup);

                // Listens on the shared cache, so it sees the same snapshot data as the services
                // built on it.
                var rankClimbToastListener = new EvmeRen.Helpers.RankClimbToastListener(l6db2Cache);
                EvmeRen.Services.Core.Services.RegisterService(rankClimbToastListener);

                // Built on the system-message service rather than on the client.
                var supportReplyToastListener = new EvmeRen.Helpers.SupportReplyToastListener(systemMessageService);
                EvmeRen.Services.Core.Services.RegisterService(supportReplyToastListener);

                // Pro welcome toast.
                var proWelcomeWatcher = new EvmeRen.Helpers.ProWelcomeWatcher(l6db2Cache);
                // Watches the shared cache.
                EvmeRen.Services.Core.Services.RegisterService(proWelcomeWatcher);

                // Pro tenure rewards.
                var stipendRewardWatcher = new EvmeRen.Helpers.StipendRewardWatcher(pendingActionsApplier);
                // Driven by the applier, unlike the neighbouring watchers built on the cache.
                EvmeRen.Services.Core.Services.RegisterService(stipendRewardWatcher);

                // Pro expiry.
                var proExpiryWatcher = new EvmeRen.Helpers.ProExpiryWatcher(l6db2Cache, serverMeFetcher);
                // Needs both the cache and the me fetcher, so it comes after ServerMeFetcher.
                EvmeRen.Services.Core.Services.RegisterService(proExpiryWatcher);

                // Pro revoked out-of-band -> snap the UI back to non-Pro right away.
                pendingActionsApplier.ProDowngraded += () =>
                {
                    // Invoke is synchronous, so the thread raising ProDowngraded waits until
                    // ApplyProPresentation has run on the UI thread. A missing Application,
                    // dispatcher or MainWindow turns the call into a no-op, and any exception is
                    // swallowed.
                    try { App.Current?.Dispatcher?.Invoke(() => (App.Current.MainWindow as MainWindow)?.ApplyProPresentation()); }
                    catch { }
                };

                // LAYER 2: Core game services
                var storeItemKeyMap = new EvmeRen.Services.Economy.Store.StoreItemKeyMap();
                // The key map is shared by entitlements, the server catalog merge and the points
                // gatekeeper.
                EvmeRen.Services.Core.Services.RegisterService(storeItemKeyMap);

                var viewAsService = new EvmeRen.Services.Economy.ViewAsService(l6db2Cache);
                // Built on the cache and handed to EntitlementsService next.
                EvmeRen.Services.Core.Services.RegisterService(viewAsService);

                // EntitlementsService must exist before WalletService.
                var entitlementsService = new EvmeRen.Services.Economy.EntitlementsService(
                    l6db2Cache, storeItemKeyMap, viewAsService);
                // Combines cache, key map and view-as service. Both PowerUserGate and
                // WalletService take this instance.
                EvmeRen.Services.Core.Services.RegisterService(entitlementsService);

                // PowerUserGate must exist before WalletService.
                var powerUserGate = new EvmeRen.Services.Economy.PowerUserGate(entitlementsService, l6db2Cache);
                // Needs the entitlements service and the cache.
                EvmeRen.Services.Core.Services.RegisterService(powerUserGate);

                // WalletService must exist before StoreInventoryService.
                var walletService = new EvmeRen.Services.Economy.WalletService(
                    l6db2Cache, entitlementsService);
                // The wallet is later passed to StoreInventoryService, ActivityTracker,
                // PointsGatekeeperService and ChallengeService.
                EvmeRen.Services.Core.Services.RegisterService(walletService);

                // Local today/week/month activity counter.
                var localActivityCounters = new EvmeRen.Services.Career.LocalActivityCounterService(secureFileService);
                // Registered before its load starts, so lookups get the instance even while it is
                // still loading.
                EvmeRen.Services.Core.Services.RegisterService(localActivityCounters);
                // Not awaited, so startup carries on while the counters load.
                localActivityCounters.EnsureLoadedAsync();

                // GameScoreService must register BEFORE AchievementEngine.
                var gameScoreService = new EvmeRen.Services.Career.GameScoreService(l6db2Cache, localActivityCounters);
                // Built on cache and counters. The achievement engine, leveling, milestone,
                // retention, activity tracker, challenge and retro reward services all receive
                // this one instance.
                EvmeRen.Services.Core.Services.RegisterService(gameScoreService);

                // Takes the secure file service, the score service and the points ledger, all
                // created above.
                var achievementEngine = new EvmeRen.Services.Career.AchievementEngine(
                    secureFileService,
                    gameScoreService,
                    pointsHistoryService);  // For housekeeping point tracking
                // Registered before LevelingService, which takes it as a constructor argument.
                EvmeRen.Services.Core.Services.RegisterService(achievementEngine);

                // Easter egg toasts
                var easterEggService = new EvmeRen.Services.EasterEggs.EasterEggService(secureFileService);
                // Kept in a local so InitializeAsync can be started on the next line.
                EvmeRen.Services.Core.Services.RegisterService(easterEggService);
                // Started without awaiting, so startup continues while the service initializes.
                easterEggService.InitializeAsync();

                // Needs the score service and the achievement engine, so it comes after both.
                var levelingService = new EvmeRen.Services.Career.LevelingService(
                    secureFileService,
                    gameScoreService,
                    achievementEngine);
                // The leveling instance is later passed to PointsGatekeeperService and
                // ChallengeService.
                EvmeRen.Services.Core.Services.RegisterService(levelingService);

                // Lifetime milestone celebrations
                var lifetimeMilestoneService = new EvmeRen.Services.Career.LifetimeMilestoneService(
                    secureFileService, gameScoreService);
                // Kept in a local because ActivityTracker receives it through a setter below.
                EvmeRen.Services.Core.Services.RegisterService(lifetimeMilestoneService);

                // Streak milestones
                var retentionBonusService = new EvmeRen.Services.Career.RetentionBonusService(
                    secureFileService, gameScoreService);
                // Also handed to ActivityTracker through a setter.
                EvmeRen.Services.Core.Services.RegisterService(retentionBonusService);

                // Built on the secure file service alone.
                var playtimeRewardService = new EvmeRen.Services.Career.PlaytimeRewardService(secureFileService);
                EvmeRen.Services.Core.Services.RegisterService(playtimeRewardService);

                // Per-game play time with session tracking
                var gamePlaytimeService = new EvmeRen.Services.Career.GamePlaytimeService(secureFileService);
                // The playtime service is shared by the SessionEnded handler, cheers, recap,
                // after-action report, goal coaching and the Now Playing view model.
                EvmeRen.Services.Core.Services.RegisterService(gamePlaytimeService);

                // Per-game earnings ledger.
                var gameEarningsService = new EvmeRen.Services.Economy.GameEarningsService(secureFileService);
                // Registered before its warmup is queued.
                EvmeRen.Services.Core.Services.RegisterService(gameEarningsService);
                // The GetAllAsync result is discarded. The call serves only to load the ledger in
                // the background, and any failure is swallowed.
                _ = Task.Run(async () => { try { await gameEarningsService.GetAllAsync(); } catch { } });

                // Gameplay insights.
                var gameplayInsightsService = new EvmeRen.Services.Career.GameplayInsightsService();
                // The insight, pattern and recommendation services take no arguments here.
                EvmeRen.Services.Core.Services.RegisterService(gameplayInsightsService);

                // Play-pattern analyzer.
                var playPatternService = new EvmeRen.Services.Career.PlayPatternService();
                // Constructed with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(playPatternService);

                // Suggested next game.
                var gameRecommendationService = new EvmeRen.Services.Career.GameRecommendationService();
                // Constructed with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(gameRecommendationService);

                // ActivityTracker: player_stats increments
                var activityTracker = new EvmeRen.Services.Career.ActivityTracker(
                    gameScoreService,
                    walletService,
                    secureFileService);
                // The milestone and retention services go in through setters, not the constructor.
                // Both setters run before registration, so anyone resolving ActivityTracker from
                // the registry gets it fully wired.
                activityTracker.SetLifetimeMilestoneService(lifetimeMilestoneService);
                // The second setter, also applied before registration.
                activityTracker.SetRetentionBonusService(retentionBonusService);
                // Registered only after both setters have run.
                EvmeRen.Services.Core.Services.RegisterService(activityTracker);

                // The capture service and ShareService are registered without arguments.
                var screenshotCaptureService = new EvmeRen.Services.Social.ScreenshotCaptureService();
                EvmeRen.Services.Core.Services.RegisterService(screenshotCaptureService);
                // Not kept in a local, so it is reachable only through the registry.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Social.ShareService());

                // Registered with no arguments.
                var modernGameSessionMonitor = new EvmeRen.Services.Data.ModernGameSessionMonitor();
                EvmeRen.Services.Core.Services.RegisterService(modernGameSessionMonitor);

                // Executable path backfill for legacy rows.
                var executableBackfillService = new EvmeRen.Services.Platform.Executables.ExecutableBackfillService();
                // Registered only. Nothing here runs the backfill.
                EvmeRen.Services.Core.Services.RegisterService(executableBackfillService);

                // LAYER 4: Process monitoring
                var processWatcherService = new EvmeRen.Services.Platform.ProcessWatcherService();
                // The process watcher is handed to PlayToAddCoordinator further down.
                EvmeRen.Services.Core.Services.RegisterService(processWatcherService);

                // Unified session tracking.
                var gameSessionCoordinator = new EvmeRen.Services.Data.GameSessionCoordinator();
                // The coordinator is the source of session events for the play reporter, game
                // close, performance mode, cheers, recap, after-action report, Discord presence
                // and Now Playing, all of which get this instance.
                EvmeRen.Services.Core.Services.RegisterService(gameSessionCoordinator);

                // Server play-telemetry reporter.
                var coPlayReporter = new EvmeRen.Services.Server.CoPlayReporter(serverAuthBridge, gameSessionCoordinator);
                // Registered before Start is called on the next line.
                EvmeRen.Services.Core.Services.RegisterService(coPlayReporter);
                // Started as soon as it is registered, before the later session consumers exist.
                coPlayReporter.Start();

                // Not kept in a local.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Server.InviteSnoozeClient(serverAuthBridge));

                // Built on the session coordinator.
                var gameCloseService = new EvmeRen.Services.Platform.GameCloseService(gameSessionCoordinator);
                EvmeRen.Services.Core.Services.RegisterService(gameCloseService);

                // A static helper is initialized with the coordinator rather than registered.
                EvmeRen.Helpers.GamePerformanceMode.Initialize(gameSessionCoordinator);

                // Overlay foundation.
                var overlayWindowController = new EvmeRen.Services.Core.OverlayWindowController();
                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(overlayWindowController);
                // The metrics source is never registered. It is reachable only through the
                // controller built on the next line.
                var basicOverlaySource = new EvmeRen.Services.Overlay.RealBasicMetricsSource();
                // Owns the metrics source created just above.
                var basicOverlayController = new EvmeRen.Services.Overlay.BasicOverlayController(basicOverlaySource);
                // Only the controller goes into the registry.
                EvmeRen.Services.Core.Services.RegisterService(basicOverlayController);
                // Crosshair library, guard and overlay controller.
                var crosshairLibraryService = new EvmeRen.Services.Crosshair.CrosshairLibraryService();
                // The crosshair library, guard and overlay controller are built independently with
                // no shared arguments.
                EvmeRen.Services.Core.Services.RegisterService(crosshairLibraryService);
                var crosshairGuardService = new EvmeRen.Services.Crosshair.CrosshairGuardService();
                // Constructed with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(crosshairGuardService);
                var crosshairOverlayController = new EvmeRen.Services.Overlay.CrosshairOverlayController();
                // Constructed with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(crosshairOverlayController);
                // GS Launcher.
                var gsLauncherController = new EvmeRen.Services.Core.GSLauncherWindowController();
                // The launcher window controller and launch service are separate instances with no
                // links here.
                EvmeRen.Services.Core.Services.RegisterService(gsLauncherController);
                var gsLauncherLaunchService = new EvmeRen.Services.Core.GSLauncherLaunchService();
                // Constructed with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(gsLauncherLaunchService);
                var overlayCornerService = new EvmeRen.Services.Core.OverlayCornerService();
                // Constructed with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(overlayCornerService);
                var overlayLaunchNotifier = new EvmeRen.Services.Core.OverlayLaunchNotifier();
                // Constructed with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(overlayLaunchNotifier);
                var overlayFullscreenWatcher = new EvmeRen.Services.Core.OverlayFullscreenWatcher();
                // Constructed with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(overlayFullscreenWatcher);

                // Subscribe to session end events.
                gameSessionCoordinator.SessionEnded += async session =>
                {
                    // The handler is an async lambda on an event, so any exception from recording
                    // is caught here and only written to debug output. A failed session record
                    // therefore leaves no breadcrumb.
                    try { await gamePlaytimeService.RecordSessionEndedAsync(session); }
                    catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[App PlaytimeHeartbeat] {ex.Message}"); }
                };

                // Play-to-add.
                var playToAddResolver = new EvmeRen.Services.GameAdding.PlayToAddMetadataResolver();
                // The resolver is passed to the coordinator on the next lines.
                EvmeRen.Services.Core.Services.RegisterService(playToAddResolver);
                // Combines the process watcher with the metadata resolver.
                var playToAddCoordinator = new EvmeRen.Services.Data.PlayToAddCoordinator(processWatcherService, playToAddResolver);
                // Registered before Start.
                EvmeRen.Services.Core.Services.RegisterService(playToAddCoordinator);
                // Started right after registration.
                playToAddCoordinator.Start();

                // Session cheers.
                var sessionCheerService = new EvmeRen.Services.Career.SessionCheerService(gameSessionCoordinator, gamePlaytimeService);
                // Initialize runs before registration, so the registry only ever holds an
                // initialized instance. The recap, after-action and goal coaching services follow
                // the same order.
                sessionCheerService.Initialize();
                // Registered after Initialize.
                EvmeRen.Services.Core.Services.RegisterService(sessionCheerService);

                // Back-to-app session recap.
                var backToAppRecapService = new EvmeRen.Services.Career.BackToAppRecapService(gameSessionCoordinator, gamePlaytimeService, gameEarningsService, secureFileService);
                // Initialized before it is registered.
                backToAppRecapService.Initialize();
                // Registered after Initialize.
                EvmeRen.Services.Core.Services.RegisterService(backToAppRecapService);

                // After action report.
                var afterActionReportService = new EvmeRen.Services.Career.AfterActionReportService(
                    gameSessionCoordinator, gamePlaytimeService, gameEarningsService, l6db2Cache);
                // Initialized before it is registered.
                afterActionReportService.Initialize();
                // Registered after Initialize.
                EvmeRen.Services.Core.Services.RegisterService(afterActionReportService);

                // Prestige look by level.
                PrestigeMetalTheme.ApplyForLevel(l6db2Cache.Current?.Level ?? 0);
                // The theme is applied once from the current snapshot and again on each snapshot
                // change. A null cache snapshot or null argument falls back to level 0, and a
                // snapshot with Level 12 calls ApplyForLevel(12).
                l6db2Cache.SnapshotChanged += snap =>
                    PrestigeMetalTheme.ApplyForLevel(snap?.Level ?? 0);

                // Goal coaching.
                var goalCoachingService = new EvmeRen.Services.Career.GoalCoachingService(secureFileService, gamePlaytimeService);
                // Initialized before it is registered.
                goalCoachingService.Initialize();
                // Registered after Initialize.
                EvmeRen.Services.Core.Services.RegisterService(goalCoachingService);

                // LAYER 4+: Features that use the unified architecture
                var discordRichPresenceService = new EvmeRen.Services.Social.DiscordRichPresenceService(gameSessionCoordinator);
                // Built on the session coordinator.
                EvmeRen.Services.Core.Services.RegisterService(discordRichPresenceService);

                // Avatar image upload service.
                var avatarUploadService = new EvmeRen.Services.Profile.AvatarUploadService(serverAuthBridge, l6db2Cache);
                // Uses the bridge plus the shared cache.
                EvmeRen.Services.Core.Services.RegisterService(avatarUploadService);

                // Earned emblem system.
                var emblemService = new EvmeRen.Services.Profile.EmblemService(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(emblemService);

                // App-chrome theme.
                var themeService = new EvmeRen.Services.Profile.ThemeService(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(themeService);

                // Wallet migration client (manual trigger only).
                var walletMigrationClient = new EvmeRen.Services.Server.WalletMigrationClient(serverAuthBridge);
                // Registered only. Nothing here triggers a migration.
                EvmeRen.Services.Core.Services.RegisterService(walletMigrationClient);

                var ledgerClient = new EvmeRen.Services.Server.LedgerClient(serverAuthBridge);
                // The ledger client is the only dependency of CareerAnalyticsService.
                EvmeRen.Services.Core.Services.RegisterService(ledgerClient);

                var careerAnalyticsService = new EvmeRen.Services.Analytics.CareerAnalyticsService(ledgerClient);
                // Built on the ledger client.
                EvmeRen.Services.Core.Services.RegisterService(careerAnalyticsService);

                // Profile self-edit client.
                var profileSelfEditClient = new EvmeRen.Services.Server.ProfileSelfEditClient(serverAuthBridge);
                // The self-edit client is shared by the region and language push services below.
                EvmeRen.Services.Core.Services.RegisterService(profileSelfEditClient);

                // Detected-system specs.
                var systemSpecsClient = new EvmeRen.Services.Server.SystemSpecsClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(systemSpecsClient);

                // Region auto-fill.
                var regionAutoFillService = new EvmeRen.Services.Server.RegionAutoFillService(
                    l6db2Cache, profileSelfEditClient, serverAuthBridge);
                // Needs the cache, the self-edit client and the bridge.
                EvmeRen.Services.Core.Services.RegisterService(regionAutoFillService);

                // Language auto-push.
                var languagePushService = new EvmeRen.Services.Server.LanguagePushService(
                    l6db2Cache, profileSelfEditClient, serverAuthBridge);
                // Same three dependencies as the region service.
                EvmeRen.Services.Core.Services.RegisterService(languagePushService);

                // Per-event toast-mute preference.
                var toastPreferenceClient = new EvmeRen.Services.Server.ToastPreferenceClient(serverAuthBridge);
                // The preference client is passed to the push service next.
                EvmeRen.Services.Core.Services.RegisterService(toastPreferenceClient);
                var toastPreferencePushService = new EvmeRen.Services.Server.ToastPreferencePushService(
                    l6db2Cache, toastPreferenceClient, serverAuthBridge);
                // Combines cache, preference client and bridge.
                EvmeRen.Services.Core.Services.RegisterService(toastPreferencePushService);

                // Signed-in sessions management.
                var sessionsClient = new EvmeRen.Services.Server.SessionsClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(sessionsClient);

                // My Devices.
                var devicesClient = new EvmeRen.Services.Server.DevicesClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(devicesClient);

                // Password + email change.
                var changePasswordClient = new EvmeRen.Services.Server.ChangePasswordClient(serverAuthBridge);
                // The password and email clients are independent, each built on the bridge.
                EvmeRen.Services.Core.Services.RegisterService(changePasswordClient);
                var changeEmailClient = new EvmeRen.Services.Server.ChangeEmailClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(changeEmailClient);

                // In-app bug reports.
                var bugReportClient = new EvmeRen.Services.Server.BugReportClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(bugReportClient);

                // Non-game incident reports.
                var nonGameReportClient = new EvmeRen.Services.Server.NonGameReportClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(nonGameReportClient);

                // Invite game-picker publisher.
                var inviteGamesPublisher = new EvmeRen.Services.Server.InviteGamesPublisher(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(inviteGamesPublisher);

                // Description translation.
                var descriptionTranslateClient = new EvmeRen.Services.Server.DescriptionTranslateClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(descriptionTranslateClient);

                // Non-game block list: cached snapshot + background refresh.
                var nonGameBlocklistClient = new EvmeRen.Services.Server.NonGameBlocklistClient();
                // Constructed without the auth bridge.
                EvmeRen.Services.Core.Services.RegisterService(nonGameBlocklistClient);
                // The cached list is loaded through a static call on the type before the
                // background refresh starts.
                EvmeRen.Services.Server.NonGameBlocklistClient.LoadCached();
                // The refresh task is discarded, so nothing here observes whether it succeeds.
                _ = Task.Run(() => nonGameBlocklistClient.RefreshAsync());

                // Achievement catalog.
                var achievementCatalogClient = new EvmeRen.Services.Server.AchievementCatalogClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(achievementCatalogClient);

                var steamSchemaServerClient = new EvmeRen.Services.Server.SteamSchemaServerClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(steamSchemaServerClient);

                var achievementStatsClient = new EvmeRen.Services.Server.AchievementStatsClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(achievementStatsClient);

                // Artifact catches.
                var artifactServerClient = new EvmeRen.Services.Career.ArtifactServerClient(serverAuthBridge);
                // Registered before the artifact ownership handlers are attached and the service
                // started.
                EvmeRen.Services.Core.Services.RegisterService(artifactServerClient);
                // The handler marks the artifact as Displayed only when the toast call returns
                // non-null. If the toast throws, Displayed is left as it was, and the leaderboard
                // refresh below still runs because it sits in its own try.
                EvmeRen.Services.Career.ArtifactOwnershipService.Instance.ArtifactFound += (_, found) =>
                {
                    // The returned toast object is reduced to a true or false Displayed flag.
                    try { found.Displayed = EvmeRen.Controls.AchievementToast.ShowArtifactToast(found.Name, found.Tier, found.Story, found.ArtKey, found.Cr, found.Gs, found.Xp) != null; } catch { }
                    // Refresh leaderboards and show the next-level popover on the UI thread.
                    try
                    {
                        // The Application is read at event time, so the handler tolerates events
                        // raised after shutdown has begun.
                        var app = System.Windows.Application.Current;
                        // BeginInvoke queues the refresh and returns at once, so the event raiser
                        // does not wait for the leaderboards. This differs from the blocking
                        // Invoke used for Pro downgrade.
                        app?.Dispatcher?.BeginInvoke(new Action(() =>
                        {
                            // Both artifact handlers call the same refresh with the next-level
                            // popover enabled. Only the reason text differs.
                            try { (app.MainWindow as MainWindow)?.UpdateAllLeaderboardsNow("artifact found", showNextLevelPopover: true); } catch { }
                        }));
                    }
                    catch { }
                };
                // Catch-up summary card.
                EvmeRen.Services.Career.ArtifactOwnershipService.Instance.ArtifactBatchFound += (_, batch) =>
                {
                    // The batch handler mirrors the single-artifact handler and sets Displayed
                    // from whether the summary toast came back non-null.
                    try { batch.Displayed = EvmeRen.Controls.AchievementToast.ShowArtifactBatchToast(batch.Count, batch.Cr, batch.Gs, batch.Xp) != null; } catch { }
                    // The refresh is wrapped separately so a toast failure does not skip it.
                    try
                    {
                        // Read at event time, as in the single-artifact handler.
                        var app = System.Windows.Application.Current;
                        // Queued with BeginInvoke, so the raiser does not wait.
                        app?.Dispatcher?.BeginInvoke(new Action(() =>
                        {
                            // Same refresh call as the single-artifact handler, with reason
                            // "artifact catch-up".
                            try { (app.MainWindow as MainWindow)?.UpdateAllLeaderboardsNow("artifact catch-up", showNextLevelPopover: true); } catch { }
                        }));
                    }
                    catch { }
                };
                // Started only after both handlers are attached, so artifacts reported once it
                // runs reach the toast and refresh logic.
                EvmeRen.Services.Career.ArtifactOwnershipService.Instance.Start();
                // A static watcher started right after the artifact service.
                EvmeRen.Services.Career.SetCompletionWatcher.Start();

                // Leaderboard percentile.
                var leaderboardPercentileClient = new EvmeRen.Services.Server.LeaderboardPercentileClient(serverAuthBridge);
                // The two percentile clients are independent, each built on the bridge.
                EvmeRen.Services.Core.Services.RegisterService(leaderboardPercentileClient);
                var rigPercentileClient = new EvmeRen.Services.Server.RigPercentileClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(rigPercentileClient);

                // Friends-completion feed.
                var friendsCompletionsClient = new EvmeRen.Services.Server.FriendsCompletionsClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(friendsCompletionsClient);

                // Platform link status.
                var platformLinkClient = new EvmeRen.Services.Server.PlatformLinkClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(platformLinkClient);

                var steamOwnedGamesClient = new EvmeRen.Services.Server.SteamOwnedGamesClient(serverAuthBridge);
                // This instance feeds SteamPlaytimeSyncService further down.
                EvmeRen.Services.Core.Services.RegisterService(steamOwnedGamesClient);

                // Platform-credential mirror.
                var platformCredentialsClient = new EvmeRen.Services.Server.PlatformCredentialsClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(platformCredentialsClient);

                // Leaderboards.
                var leaderboardsClient = new EvmeRen.Services.Server.LeaderboardsClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(leaderboardsClient);

                // Public profile viewer.
                var publicProfileClient = new EvmeRen.Services.Server.PublicProfileClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(publicProfileClient);

                var profileCustomizationClient = new EvmeRen.Services.Server.ProfileCustomizationClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(profileCustomizationClient);

                // Store, billing and donations.
                var serverStoreClient = new EvmeRen.Services.Server.ServerStoreClient(serverAuthBridge, l6db2Cache, actionQueue);
                // The store client goes through the action queue and is passed to both the catalog
                // merge and the points gatekeeper.
                EvmeRen.Services.Core.Services.RegisterService(serverStoreClient);
                var serverBillingClient = new EvmeRen.Services.Server.ServerBillingClient(serverAuthBridge);
                // Billing and donations are built on the bridge only.
                EvmeRen.Services.Core.Services.RegisterService(serverBillingClient);
                var serverDonationClient = new EvmeRen.Services.Server.ServerDonationClient(serverAuthBridge);
                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(serverDonationClient);

                var saveLocationClient = new EvmeRen.Services.Server.SaveLocationClient();
                // Built without the auth bridge, unlike the reporter registered next.
                EvmeRen.Services.Core.Services.RegisterService(saveLocationClient);
                // The reporter is not kept in a local.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Server.SaveLocationReporter(serverAuthBridge));

                // Remote help content.
                var helpContentRemoteClient = new EvmeRen.Services.Server.HelpContentRemoteClient(
                    serverAuthBridge, secureFileService, pendingActionsApplier);
                // Built on bridge, secure files and applier.
                EvmeRen.Services.Core.Services.RegisterService(helpContentRemoteClient);
                // Warmup is started and not awaited.
                helpContentRemoteClient.WarmAsync();

                // Pulse feed.
                var pulseFeedClient = new EvmeRen.Services.Server.PulseFeedClient(serverAuthBridge);
                EvmeRen.Services.Core.Services.RegisterService(pulseFeedClient);
                // Not awaited.
                pulseFeedClient.WarmAsync();
                // The taste-profile store is a static singleton warmed in place. Any throw is
                // swallowed.
                try { EvmeRen.Services.Pulse.PulseTasteProfileStore.Instance.Warm(); } catch { }

                // The wishlist dependency comes from the registry, not a local. It resolves
                // because WishlistService was registered much earlier in this method.
                var pulseWishlistClient = new EvmeRen.Services.Server.PulseWishlistClient(
                    serverAuthBridge, EvmeRen.Services.Core.Services.GetService<EvmeRen.Services.Data.WishlistService>());
                EvmeRen.Services.Core.Services.RegisterService(pulseWishlistClient);
                // Sync is started and not awaited.
                pulseWishlistClient.SyncAsync();

                // The existing static Current instance is put into the registry, so the static
                // accessor and registry lookups return the same resolver.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Pulse.PulseGameVideoResolver>(
                    EvmeRen.Services.Pulse.PulseGameVideoResolver.Current);

                // Registered with no arguments.
                var careerUserService = new EvmeRen.Services.Career.CareerUserService();
                EvmeRen.Services.Core.Services.RegisterService(careerUserService);

                var sourceOfTruthService = new EvmeRen.Services.Data.SourceOfTruthService(l6db2Cache);
                // The source-of-truth service is passed to PointsGatekeeperService.
                EvmeRen.Services.Core.Services.RegisterService(sourceOfTruthService);

                var gameIdentityService = new EvmeRen.Services.Platform.GameIdentityService();
                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(gameIdentityService);

                // LAYER 1: Store services
                var storeImageService = new EvmeRen.Services.Economy.StoreImageService();
                // The image service feeds the catalog merge.
                EvmeRen.Services.Core.Services.RegisterService(storeImageService);

                // Server catalog merged into the Store.
                var serverCatalogMergeService = new EvmeRen.Services.Economy.ServerCatalogMergeService(
                    serverStoreClient, storeItemKeyMap, storeImageService);
                // Merges the server store client's catalog using the key map and image service.
                EvmeRen.Services.Core.Services.RegisterService(serverCatalogMergeService);

                // StoreInventoryService depends on WalletService.
                var storeInventoryService = new EvmeRen.Services.Economy.StoreInventoryService(
                    secureFileService,
                    walletService,
                    serverCatalogMergeService);  // For server catalog data

                // Built after the wallet and the merge service, both of which it takes.
                EvmeRen.Services.Core.Services.RegisterService(storeInventoryService);

                // Subscription nag paywall. Registered after StoreInventoryService.
                var nagPaywallService = new EvmeRen.Services.Economy.NagPaywallService(
                    entitlementsService, storeInventoryService, pendingActionsApplier);
                // Comes after StoreInventoryService because it takes the inventory instance, plus
                // entitlements and the applier.
                EvmeRen.Services.Core.Services.RegisterService(nagPaywallService);

                var oneTimeToastGate = new EvmeRen.Services.Career.OneTimeToastGate(secureFileService);
                // The one-time toast gate is the last of the gatekeeper's inputs to be created.
                EvmeRen.Services.Core.Services.RegisterService(oneTimeToastGate);
                // Built only once all eleven arguments exist. This is where the local score,
                // wallet, ledger and leveling services meet the server economy, store and
                // entitlement updater.
                var pointsGatekeeperService = new EvmeRen.Services.Career.PointsGatekeeperService(
                    gameScoreService,
                    walletService,
                    sourceOfTruthService,
                    pointsHistoryService,
                    levelingService,
                    serverEconomyClient,
                    l6db2Cache,
                    storeItemKeyMap,
                    serverStoreClient,
                    entitlementCacheUpdater,
                    oneTimeToastGate);
                // Registered after construction with all eleven dependencies.
                EvmeRen.Services.Core.Services.RegisterService(pointsGatekeeperService);

                // Now Playing ViewModel.
                var nowPlayingViewModel = new EvmeRen.ViewModels.NowPlaying.NowPlayingViewModel(
                    gameSessionCoordinator, gamePlaytimeService);
                // Built on the coordinator and the playtime service.
                EvmeRen.Services.Core.Services.RegisterService(nowPlayingViewModel);

                // Server library proof gate.
                var libraryProofClient = new EvmeRen.Services.Server.LibraryProofClient(serverAuthBridge);
                // The library proof client is passed to AchievementClaimService.
                EvmeRen.Services.Core.Services.RegisterService(libraryProofClient);

                // Achievement claiming + cross-profile mirroring.
                var achievementClaimService = new EvmeRen.Services.Career.AchievementClaimService(
                    serverEconomyClient, l6db2Cache, libraryProofClient, serverActivityClient);
                // Combines the economy client, cache, proof client and activity client.
                EvmeRen.Services.Core.Services.RegisterService(achievementClaimService);

                // LAYER 4: Challenge service
                var analyticsService = new EvmeRen.Services.Career.AnalyticsService(secureFileService);
                // Built on the secure file service and passed to ChallengeService.
                EvmeRen.Services.Core.Services.RegisterService(analyticsService);

                // Takes seven dependencies created earlier: secure files, score, wallet, leveling,
                // points ledger, achievement engine and analytics.
                var challengeService = new EvmeRen.Services.Career.ChallengeService(
                    secureFileService,
                    gameScoreService,
                    walletService,
                    levelingService,
                    pointsHistoryService,
                    achievementEngine,
                    analyticsService);

                // Registered before its OnActionDrained handler is attached to the action queue.
                EvmeRen.Services.Core.Services.RegisterService(challengeService);

                // Subscribe Challenge to ActionQueue drain events.
                actionQueue.ActionDrained += challengeService.OnActionDrained;

                // Permanent (one-time) challenges.
                var permanentChallengeService = new EvmeRen.Services.Career.PermanentChallengeService(secureFileService);
                // Kept in a local so InitializeAsync can be started.
                EvmeRen.Services.Core.Services.RegisterService(permanentChallengeService);
                // Not awaited.
                permanentChallengeService.InitializeAsync();

                // Completion services.
                var completedGameService = new EvmeRen.Services.Completion.CompletedGameService(secureFileService);
                // The completed-game store is shared by the backfill and heal services and by the
                // Steam, GOG, Xbox, EA and Valdemex achievement syncs.
                EvmeRen.Services.Core.Services.RegisterService(completedGameService);

                // Genre resolution for the Completion Stats genre breakdown.
                var completionMetadataLookupService = new EvmeRen.Services.Completion.CompletionMetadataLookupService();
                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(completionMetadataLookupService);
                var completedCoverBackfillService = new EvmeRen.Services.Completion.CompletedCoverBackfillService(completedGameService);
                // The cover backfill, history backfill, date heal and system heal services each
                // wrap the same completed-game store.
                EvmeRen.Services.Core.Services.RegisterService(completedCoverBackfillService);
                var completedStatsService = new EvmeRen.Services.Completion.CompletedStatsService();
                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(completedStatsService);
                var completionInsightsService = new EvmeRen.Services.Completion.CompletionInsightsService();
                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(completionInsightsService);
                var completedHistoryBackfillService = new EvmeRen.Services.Completion.CompletedHistoryBackfillService(completedGameService);
                // Wraps the shared completed-game store.
                EvmeRen.Services.Core.Services.RegisterService(completedHistoryBackfillService);
                var completedDateHealService = new EvmeRen.Services.Completion.CompletedDateHealService(completedGameService);
                // Wraps the shared completed-game store.
                EvmeRen.Services.Core.Services.RegisterService(completedDateHealService);
                var completedSystemHealService = new EvmeRen.Services.Completion.CompletedSystemHealService(completedGameService);
                // Wraps the shared completed-game store.
                EvmeRen.Services.Core.Services.RegisterService(completedSystemHealService);

                // Steam achievement progress, registered BEFORE the sync that consumes it.
                var steamAchievementProgressClient = new EvmeRen.Services.Platform.Steam.SteamAchievementProgressClient();
                EvmeRen.Services.Core.Services.RegisterService(steamAchievementProgressClient);

                // The sync combines the completed-game store, the Steam progress client, the
                // economy client and secure files.
                var steamAchievementSyncService = new EvmeRen.Services.Completion.SteamAchievementSyncService(
                    completedGameService,
                    steamAchievementProgressClient,
                    serverEconomyClient,
                    secureFileService);
                // Registered after its progress client.
                EvmeRen.Services.Core.Services.RegisterService(steamAchievementSyncService);

                // GOG achievement progress, registered BEFORE the sync that consumes it.
                var gogAchievementProgressClient = new EvmeRen.Services.Platform.GOG.GogAchievementProgressClient();
                EvmeRen.Services.Core.Services.RegisterService(gogAchievementProgressClient);

                // Same four-argument shape as the Steam sync, using the GOG progress client.
                var gogAchievementSyncService = new EvmeRen.Services.Completion.GogAchievementSyncService(
                    completedGameService,
                    gogAchievementProgressClient,
                    serverEconomyClient,
                    secureFileService);
                // Registered after its progress client.
                EvmeRen.Services.Core.Services.RegisterService(gogAchievementSyncService);

                // GOG playtime.
                var gogPlaytimeProgressClient = new EvmeRen.Services.Platform.GOG.GogPlaytimeProgressClient();
                // Kept in a local because the GOG playtime sync takes it.
                EvmeRen.Services.Core.Services.RegisterService(gogPlaytimeProgressClient);

                // Uses both the GOG playtime client and the GOG achievement client.
                var gogPlaytimeSyncService = new EvmeRen.Services.Completion.GogPlaytimeSyncService(
                    gogPlaytimeProgressClient, gogAchievementProgressClient);
                // Registered after both GOG clients.
                EvmeRen.Services.Core.Services.RegisterService(gogPlaytimeSyncService);

                var epicPlaytimeClient = new EvmeRen.Services.Platform.Epic.EpicPlaytimeClient();
                // The Epic playtime client feeds the sync built next.
                EvmeRen.Services.Core.Services.RegisterService(epicPlaytimeClient);

                var epicPlaytimeSyncService = new EvmeRen.Services.Completion.EpicPlaytimeSyncService(
                    epicPlaytimeClient);
                // Registered after its client.
                EvmeRen.Services.Core.Services.RegisterService(epicPlaytimeSyncService);

                // Steam lifetime playtime (display-only).
                var steamPlaytimeSyncService = new EvmeRen.Services.Completion.SteamPlaytimeSyncService(
                    steamOwnedGamesClient);
                // Built on the Steam owned-games client registered earlier.
                EvmeRen.Services.Core.Services.RegisterService(steamPlaytimeSyncService);

                var xboxAchievementSyncService = new EvmeRen.Services.Completion.XboxAchievementSyncService(
                    completedGameService,
                    null,
                    serverEconomyClient,
                    secureFileService);
                EvmeRen.Services.Core.Services.RegisterService(xboxAchievementSyncService);

                var xboxPlaytimeSyncService = new EvmeRen.Services.Completion.XboxPlaytimeSyncService(null);
                EvmeRen.Services.Core.Services.RegisterService(xboxPlaytimeSyncService);

                // The EA sync uses three arguments and no progress client.
                var eaAchievementSyncService = new EvmeRen.Services.Completion.EaAchievementSyncService(
                    completedGameService,
                    serverEconomyClient,
                    secureFileService);
                // Registered after construction.
                EvmeRen.Services.Core.Services.RegisterService(eaAchievementSyncService);

                // Same three-argument shape as the EA sync.
                var valdemexAchievementSyncService = new EvmeRen.Services.Completion.ValdemexAchievementSyncService(
                    completedGameService,
                    serverEconomyClient,
                    secureFileService);
                // Registered after construction.
                EvmeRen.Services.Core.Services.RegisterService(valdemexAchievementSyncService);

                var eaPlaytimeSyncService = new EvmeRen.Services.Completion.EaPlaytimeSyncService();
                // The EA and Valdemex playtime syncs take no arguments.
                EvmeRen.Services.Core.Services.RegisterService(eaPlaytimeSyncService);

                var valdemexPlaytimeSyncService = new EvmeRen.Services.Completion.ValdemexPlaytimeSyncService();
                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(valdemexPlaytimeSyncService);

                // LAYER 5: Completion flow.
                var completedValueHistoryService = new EvmeRen.Services.Data.CompletedValueHistoryService();
                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(completedValueHistoryService);

                // Price lookup for console/retro completed games.
                var priceChartingService = new EvmeRen.Services.Data.PriceChartingService();
                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(priceChartingService);

                // Consolidated platform membership counts.
                var officialLibraryService = new EvmeRen.Services.Data.OfficialLibraryService();
                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(officialLibraryService);

                // Game achievement service, registered with the Steam source only.
                var gameAchievementService = new EvmeRen.Services.Achievements.GameAchievementService();
                gameAchievementService.Register(new EvmeRen.Services.Achievements.SteamGameAchievementSource(null));
                // Registered only after its source has been added.
                EvmeRen.Services.Core.Services.RegisterService(gameAchievementService);
                // Live PC achievement toasts (App subscribes once services are up; the live monitor reports to it).
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Achievements.PcAchievementWatcher());
                // Post completions of platform-catalog games.
                var platformAchievementReporter = new EvmeRen.Services.Server.PlatformAchievementReporter(
                    serverAuthBridge, gameAchievementService);
                // Reports through the auth bridge using the game achievement service built just
                // above.
                EvmeRen.Services.Core.Services.RegisterService(platformAchievementReporter);

                // PSN token provider + silent repair.
                System.Func<string?> psnTokenProvider = () =>
                {
                    // The provider gives back the current PSN access token or null. Before an
                    // Application with a dispatcher exists, it notes the reason and returns null
                    // instead of throwing.
                    var psnDispatcher = System.Windows.Application.Current?.Dispatcher;
                    if (psnDispatcher is null) { NotePsnTokenReadFailure("no dispatcher yet"); return null; }
                    // The credential read touches MainWindow's view model, so it must run on the
                    // UI thread.
                    Func<string?> psnTokenRead = () =>
                    {
                        var creds = (System.Windows.Application.Current?.MainWindow as MainWindow)
                            ?.AuthViewModel?.PsnCredentials;
                        return creds?.AccessToken;
                    };
                    // Any failure, including a missing AuthViewModel surfacing as an exception or
                    // a dispatcher error, is noted with the exception type and message and becomes
                    // a null token.
                    try
                    {
                        // On the UI thread the read runs inline. From any other thread it is
                        // marshalled with a blocking Invoke, so background callers wait for the UI
                        // thread.
                        return psnDispatcher.CheckAccess() ? psnTokenRead() : psnDispatcher.Invoke(psnTokenRead);
                    }
                    catch (Exception ex) { NotePsnTokenReadFailure($"{ex.GetType().Name}: {ex.Message}"); return null; }
                };
                // Outcome table: no dispatcher, no PSN credentials or a server-owned token gives
                // Deferred. A refreshed credential gives Renewed. Otherwise the refresher's own
                // outcome is returned, and Revoked also clears the connected flag. Any exception
                // becomes TemporaryFailure.
                System.Func<System.Threading.CancellationToken, Task<global::EvmeRen.Services.Platform.TokenRenewalOutcome>> psnTokenRepair = async ct =>
                {
                    try
                    {
                        var psnDispatcher = System.Windows.Application.Current?.Dispatcher;
                        // Deferred is returned while the Application or its dispatcher is not yet
                        // available.
                        if (psnDispatcher is null) return global::EvmeRen.Services.Platform.TokenRenewalOutcome.Deferred;
                        Func<global::EvmeRen.Services.GameAdding.PlatformCredentials?> readCreds = () =>
                            (System.Windows.Application.Current?.MainWindow as MainWindow)?.AuthViewModel?.PsnCredentials;
                        // Credentials are read on the UI thread, inline or through Invoke, just as
                        // in the token provider.
                        var current = psnDispatcher.CheckAccess() ? readCreds() : psnDispatcher.Invoke(readCreds);
                        // With no stored credentials there is nothing to refresh yet, so renewal
                        // is deferred instead of reported as a failure.
                        if (current is null) return global::EvmeRen.Services.Platform.TokenRenewalOutcome.Deferred;     // not signed in

                        // The server-ownership flag also lives on MainWindow, so it goes through
                        // the same dispatcher check. A missing window counts as false.
                        Func<bool> readServerOwnsPsn = () => (System.Windows.Application.Current?.MainWindow as MainWindow)?.ServerOwnsPsnToken ?? false;
                        var serverOwnsPsn = psnDispatcher.CheckAccess() ? readServerOwnsPsn() : psnDispatcher.Invoke(readServerOwnsPsn);
                        // When the server owns the PSN token, no local refresh is attempted.
                        if (serverOwnsPsn) return global::EvmeRen.Services.Platform.TokenRenewalOutcome.Deferred;       // server mint owns renewal

                        // ConfigureAwait(false) lets the continuation resume on a pool thread.
                        // That is why every step after this re-checks CheckAccess before touching
                        // the view model.
                        var (fresh, outcome) = await global::EvmeRen.Services.Platform.PlatformTokenRefresher.TryRefreshPsnAsync(current, ct).ConfigureAwait(false);
                        // A non-null credential means the refresh succeeded, whatever outcome
                        // value came with it.
                        if (fresh is not null)
                        {
                            // Persist + flip connected on the UI thread.
                            Action apply = () =>
                            {
                                try
                                {
                                    // The window is looked up again at apply time, since it may
                                    // differ from the one read before the await.
                                    var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
                                    var avm = mw?.AuthViewModel;
                                    // Without a view model nothing is stored, but the method below
                                    // still returns Renewed.
                                    if (avm is null) return;
                                    // The credentials are replaced and the connected flag set
                                    // before Save, so the store persists both together.
                                    avm.PsnCredentials = fresh;
                                    avm.IsPsnAuthenticated = true;
                                    // Exceptions from Save are swallowed by the surrounding catch,
                                    // and Renewed is still returned.
                                    global::EvmeRen.Services.Platform.PlatformCredentialStore.Save(avm);
                                }
                                catch { }
                            };
                            // The apply step runs synchronously, inline or through Invoke, so it
                            // finishes before Renewed is returned.
                            if (psnDispatcher.CheckAccess()) apply();
                            else psnDispatcher.Invoke(apply);
                            // Returned once apply has run, even if apply exited early or swallowed
                            // an error.
                            return global::EvmeRen.Services.Platform.TokenRenewalOutcome.Renewed;
                        }
                        // Platform-confirmed irrecoverable -> mark disconnected.
                        // Temporary failures keep the prior state.
                        if (outcome == global::EvmeRen.Services.Platform.TokenRenewalOutcome.Revoked)
                        {
                            // Only the connected flag is cleared. The stored credentials are left
                            // in place, so the UI can show that the account needs reconnecting.
                            Action markNeedsReconnect = () =>
                            {
                                try
                                {
                                    var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
                                    var avm = mw?.AuthViewModel;
                                    // Does nothing when no view model exists yet.
                                    if (avm is null) return;
                                    avm.IsPsnAuthenticated = false;
                                }
                                catch { }
                            };
                            // Applied synchronously, with the same dispatcher check as the renew
                            // path.
                            if (psnDispatcher.CheckAccess()) markNeedsReconnect();
                            else psnDispatcher.Invoke(markNeedsReconnect);
                        }
                        // Every refresh result other than a fresh credential ends here, so a
                        // TemporaryFailure or Deferred from the refresher passes through unchanged
                        // and leaves the connected state as it was.
                        return outcome;
                    }
                    catch { return global::EvmeRen.Services.Platform.TokenRenewalOutcome.TemporaryFailure; }
                };
                // The same provider and repair delegates are registered statically here and passed
                // to PsnPresenceService next, so both callers share one renewal path.
                EvmeRen.Services.Platform.Psn.PsnTokenRenewal.Register(psnTokenProvider, psnTokenRepair);
                // PSN presence.
                var psnPresenceService = new EvmeRen.Services.Platform.Psn.PsnPresenceService(
                    psnTokenProvider, psnTokenRepair);
                EvmeRen.Services.Core.Services.RegisterService(psnPresenceService);
                // Started right after registration.
                psnPresenceService.Start();

                // Built on the PSN presence service.
                var psnLiveTrophyWatcher = new EvmeRen.Services.Career.PsnLiveTrophyWatcher(psnPresenceService);
                EvmeRen.Services.Core.Services.RegisterService(psnLiveTrophyWatcher);

                // Xbox auth provider + repair for the presence client.
                Func<System.Windows.Threading.Dispatcher?> xboxDispatcher =
                    () => System.Windows.Application.Current?.Dispatcher;
                // Returns the Xbox user hash and XSTS token pair, or two nulls. The achievements
                // client is looked up each time the delegate runs, so it still works even though
                // that client is registered a few lines further down.
                System.Func<(string?, string?)> xboxAuthProvider = () =>
                {
                    var dispatcher = xboxDispatcher();
                    // Before a dispatcher exists the pair is simply null, null.
                    if (dispatcher is null) return (null, null);
                    Func<(string?, string?)> xboxAuthRead = () =>
                    {
                        // A registry miss leaves the client null, and the read then yields null,
                        // null.
                        var xboxLiveAchievementsClient = EvmeRen.Services.Core.Services.GetService<EvmeRen.Services.Platform.Xbox.XboxLiveAchievementsClient>();
                        var auth = xboxLiveAchievementsClient?.PeekAuth();
                        // Only a blank or missing Uhs rejects the auth. The XSTS token is passed
                        // through unchecked, so a Uhs with an empty token is still returned. A Uhs
                        // of "" gives (null, null).
                        return auth is { } a && !string.IsNullOrWhiteSpace(a.Uhs)
                            ? (a.Uhs, a.XstsToken)
                            : (null, null);
                    };
                    // The read runs on the UI thread, inline or through a blocking Invoke.
                    return dispatcher.CheckAccess() ? xboxAuthRead() : dispatcher.Invoke(xboxAuthRead);
                };
                // Missing dispatcher or client gives Deferred. Otherwise provisioning decides:
                // success is Renewed, failure with LastProvisionQueueFullTimeoutStopped set is
                // TemporaryFailure, and any other failure is Revoked. This delegate has no catch,
                // so a throw from provisioning faults the returned task.
                System.Func<System.Threading.CancellationToken, Task<global::EvmeRen.Services.Platform.TokenRenewalOutcome>> xboxTokenRepair = async ct =>
                {
                    var dispatcher = xboxDispatcher();
                    // Deferred while the Application is not ready.
                    if (dispatcher is null) return global::EvmeRen.Services.Platform.TokenRenewalOutcome.Deferred;
                    var xboxLiveAchievementsClient = EvmeRen.Services.Core.Services.GetService<EvmeRen.Services.Platform.Xbox.XboxLiveAchievementsClient>();
                    // Deferred until the achievements client is in the registry.
                    if (xboxLiveAchievementsClient is null) return global::EvmeRen.Services.Platform.TokenRenewalOutcome.Deferred;
                    Func<Task<bool>> provisionAsync = () => xboxLiveAchievementsClient.ProvisionAuthAsync(forceOnCooldown: false);
                    // Invoke starts ProvisionAuthAsync on the UI thread and hands back its task,
                    // which is then awaited here rather than blocked on.
                    var ok = dispatcher.CheckAccess() ? await provisionAsync() : await dispatcher.Invoke(provisionAsync);
                    return ok
                        ? global::EvmeRen.Services.Platform.TokenRenewalOutcome.Renewed
                        : xboxLiveAchievementsClient.LastProvisionQueueFullTimeoutStopped
                            ? global::EvmeRen.Services.Platform.TokenRenewalOutcome.TemporaryFailure
                            : global::EvmeRen.Services.Platform.TokenRenewalOutcome.Revoked;
                };

                // The credential loader is a lambda, so the stored "Xbox" credentials are read
                // whenever the client calls it, not once at registration.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Platform.Xbox.XboxLiveAchievementsClient(
                    () => PlatformCredentialStore.TryLoad("Xbox")));
                // Receives the auth provider and repair delegates defined above.
                var xboxPresenceService = new EvmeRen.Services.Platform.Xbox.XboxPresenceService(
                    xboxAuthProvider, xboxTokenRepair);
                // Registered before Start.
                EvmeRen.Services.Core.Services.RegisterService(xboxPresenceService);
                // Started immediately, after the achievements client it depends on has been
                // registered.
                xboxPresenceService.Start();

                // Observer over the Xbox presence poll.
                var xboxLiveAchievementWatcher = new EvmeRen.Services.Career.XboxLiveAchievementWatcher(xboxPresenceService);
                // Attached to the Xbox presence service instance that was just started.
                EvmeRen.Services.Core.Services.RegisterService(xboxLiveAchievementWatcher);

                // The playtime and installed-counts reporters are built on the bridge and not kept
                // in locals.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Server.PlaytimeReportClient(serverAuthBridge));
                // Not kept in a local.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Server.InstalledCountsReporter(serverAuthBridge));

                // Journal entries.
                var journalService = new EvmeRen.Services.Career.JournalService(serverSealedFile);
                // Journal entries are stored through the server-sealed file, so they depend on the
                // vault key chain set up earlier.
                EvmeRen.Services.Core.Services.RegisterService(journalService);
                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Career.LoadoutService());

                // Sticky Notes.
                var stickyNoteService = new EvmeRen.Services.Social.StickyNoteService(secureFileService);
                // The note service is shared with the window manager on the next line.
                EvmeRen.Services.Core.Services.RegisterService(stickyNoteService);
                // The window manager works on the same note service instance the registry holds.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Social.StickyNoteWindowManager(stickyNoteService));

                // RETRO LIBRARY — platform catalog + ROM library.
                var retroCatalog = new EvmeRen.Services.Retro.RetroPlatformCatalog();
                // The retro catalog is a shared argument for the ROM library, detector, art
                // resolver, metadata sources, import, enrichment, emulator config, RetroArch setup
                // and live monitor.
                EvmeRen.Services.Core.Services.RegisterService(retroCatalog);
                var romLibraryService = new EvmeRen.Services.Retro.RomLibraryService(secureFileService, retroCatalog);
                // Registered under IRomLibraryService. Many retro and speedrun services take this
                // instance directly.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IRomLibraryService>(romLibraryService);

                // Retro platform detector.
                var platformDetector = new EvmeRen.Services.Retro.PlatformDetector(retroCatalog);
                // Registered under IPlatformDetector and later passed to the watch reconciler.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IPlatformDetector>(platformDetector);

                // Retro platform art.
                var consoleArtResolver = new EvmeRen.Services.Retro.ConsoleArtResolver(retroCatalog);
                // Registered under its interface.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IConsoleArtResolver>(consoleArtResolver);

                // Retro playtime.
                var playSessionLog = new EvmeRen.Services.Retro.PlaySessionLogService(secureFileService);
                // Registered under IPlaySessionLog.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IPlaySessionLog>(playSessionLog);

                // Retro launch.
                var retroLaunchService = new EvmeRen.Services.Retro.RetroLaunchService(romLibraryService);
                // Built on the ROM library. The speedrun launch service and retro reward and live
                // monitor services use it.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IRetroLaunchService>(retroLaunchService);

                // SPEEDRUN ROOM data store.
                var speedrunDataStore = new EvmeRen.Services.Speedrun.SpeedrunDataStore(secureFileService);
                // The speedrun data store is shared by integrity, target, recording, submission,
                // timer engine and related services.
                EvmeRen.Services.Core.Services.RegisterService(speedrunDataStore);

                // .lss import/export bridge.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Speedrun.SpeedrunLssService());

                // Community split presets.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Speedrun.SplitPresetService());

                // Save-sync state.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Speedrun.SpeedrunStateService());

                // Run provenance.
                var speedrunProvenanceStore = new EvmeRen.Services.Speedrun.SpeedrunProvenanceStore(secureFileService);
                EvmeRen.Services.Core.Services.RegisterService(speedrunProvenanceStore);
                // Checks runs by combining the data store with the provenance store.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Speedrun.SpeedrunIntegrityService(
                    speedrunDataStore, speedrunProvenanceStore));

                // Built on the auth bridge alone.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Speedrun.SpeedrunAttestationClient(serverAuthBridge));

                // SPEEDRUN RECORDING.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Speedrun.SpeedrunTargetService(
                    romLibraryService, speedrunDataStore, secureFileService));
                // Launches through the ROM library and the retro launch service.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Speedrun.SpeedrunLaunchService(
                    romLibraryService, retroLaunchService));
                var speedrunRecordingStore = new EvmeRen.Services.Speedrun.SpeedrunRecordingStore(secureFileService);
                // The recording store is shared by the recording service and the WGC stream
                // service.
                EvmeRen.Services.Core.Services.RegisterService(speedrunRecordingStore);
                var ffmpegProvisioner = new EvmeRen.Services.Speedrun.FfmpegProvisioner();
                // The FFmpeg provisioner is shared by the FFmpeg recorder, the recording service
                // and the WGC stream service.
                EvmeRen.Services.Core.Services.RegisterService(ffmpegProvisioner);
                var ffmpegRecorder = new EvmeRen.Services.Speedrun.FfmpegRecorder(ffmpegProvisioner);
                // Built on the provisioner.
                EvmeRen.Services.Core.Services.RegisterService(ffmpegRecorder);
                var obsWebSocketClient = new EvmeRen.Services.Speedrun.ObsWebSocketClient();
                // The OBS socket client is used by the OBS recorder and by SpeedrunStreamService.
                EvmeRen.Services.Core.Services.RegisterService(obsWebSocketClient);
                var obsRecorder = new EvmeRen.Services.Speedrun.ObsRecorder(obsWebSocketClient);
                // Built on the socket client.
                EvmeRen.Services.Core.Services.RegisterService(obsRecorder);
                var wgcRecorder = new EvmeRen.Services.Speedrun.WgcRecorder();
                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(wgcRecorder);
                // Not kept in a local.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Speedrun.StreamRecordingService());
                var speedrunStreamStore = new EvmeRen.Services.Speedrun.SpeedrunStreamStore(secureFileService);
                // The stream store is shared by recording, both stream auth services, the WGC
                // stream, the stream service, the token maintainer and the YouTube upload target.
                EvmeRen.Services.Core.Services.RegisterService(speedrunStreamStore);
                // The recording service brings all seven recording pieces built above together.
                EvmeRen.Services.Core.Services.RegisterService(
                    new EvmeRen.Services.Speedrun.SpeedrunRecordingService(
                        speedrunRecordingStore, speedrunDataStore,
                        ffmpegRecorder, obsRecorder, ffmpegProvisioner, wgcRecorder, speedrunStreamStore));
                // Stream platform auth.
                var twitchStreamAuth = new EvmeRen.Services.Speedrun.TwitchStreamAuth(speedrunStreamStore);
                // The Twitch and YouTube auth services both persist through the shared stream
                // store.
                EvmeRen.Services.Core.Services.RegisterService(twitchStreamAuth);
                var youTubeStreamAuth = new EvmeRen.Services.Speedrun.YouTubeStreamAuth(speedrunStreamStore);
                // Built on the shared stream store.
                EvmeRen.Services.Core.Services.RegisterService(youTubeStreamAuth);
                // WGC + FFmpeg live-stream recorder.
                var wgcStreamService = new EvmeRen.Services.Speedrun.WgcStreamService(ffmpegProvisioner, speedrunStreamStore, speedrunRecordingStore);
                // Needs the provisioner, stream store and recording store.
                EvmeRen.Services.Core.Services.RegisterService(wgcStreamService);
                // Chooses between the OBS client and the WGC stream service. Not kept in a local.
                EvmeRen.Services.Core.Services.RegisterService(
                    new EvmeRen.Services.Speedrun.SpeedrunStreamService(speedrunStreamStore, obsWebSocketClient, wgcStreamService));
                // Background token keeper.
                var streamTokenMaintainer = new EvmeRen.Services.Speedrun.StreamTokenMaintainer(
                    twitchStreamAuth, youTubeStreamAuth, speedrunStreamStore);
                // Holds both auth services and the stream store.
                EvmeRen.Services.Core.Services.RegisterService(streamTokenMaintainer);
                // Started right after registration.
                streamTokenMaintainer.Start();

                // LEADERBOARD SUBMISSION.
                var speedrunSubmissionStore = new EvmeRen.Services.Speedrun.SpeedrunSubmissionStore(secureFileService);
                // The submission store is shared by the assembler, the speedrun.com target, the
                // service, the poller and the notifier.
                EvmeRen.Services.Core.Services.RegisterService(speedrunSubmissionStore);
                // This client and the assembler, targets and board client on the next lines are
                // never registered. They are reachable only through SpeedrunSubmissionService.
                var speedrunComClient = new EvmeRen.Services.Speedrun.SpeedrunComClient();
                var speedrunSubmissionAssembler = new EvmeRen.Services.Speedrun.SpeedrunSubmissionAssembler(speedrunSubmissionStore);
                var speedrunComTarget = new EvmeRen.Services.Speedrun.SpeedrunComSubmissionTarget(speedrunComClient, speedrunSubmissionStore);
                // The board client is created inline and exists only inside this target.
                var speedrunBoardTarget = new EvmeRen.Services.Speedrun.EvmeRenBoardSubmissionTarget(new EvmeRen.Services.Speedrun.SpeedrunBoardClient(serverAuthBridge));
                var youTubeUploadTarget = new EvmeRen.Services.Speedrun.YouTubeUploadTarget(speedrunStreamStore);
                // Takes the client, store, assembler, three targets and the data store.
                var speedrunSubmissionService = new EvmeRen.Services.Speedrun.SpeedrunSubmissionService(
                    speedrunComClient, speedrunSubmissionStore, speedrunSubmissionAssembler,
                    speedrunComTarget, speedrunBoardTarget, youTubeUploadTarget, speedrunDataStore);
                // Only the service itself goes into the registry.
                EvmeRen.Services.Core.Services.RegisterService(speedrunSubmissionService);
                // Submission status poller.
                var speedrunSubmissionPoller = new EvmeRen.Services.Speedrun.SpeedrunSubmissionStatusPoller(
                    speedrunSubmissionService, speedrunSubmissionStore);
                // The poller is registered before the notifier is attached and before Start.
                EvmeRen.Services.Core.Services.RegisterService(speedrunSubmissionPoller);
                // Attached before the poller starts, so status changes found by the first poll can
                // reach the notifier.
                SpeedrunSubmissionNotifier.Attach(speedrunSubmissionService, speedrunSubmissionStore);
                // Started last in the submission block.
                speedrunSubmissionPoller.Start();

                // LIVE RUN STATE.
                var speedrunTimerEngine = new EvmeRen.Services.Speedrun.SpeedrunTimerEngine(speedrunDataStore);
                // The timer engine reads the speedrun data store.
                EvmeRen.Services.Core.Services.RegisterService(speedrunTimerEngine);
                var speedrunHotkeyService = new EvmeRen.Services.Speedrun.SpeedrunHotkeyService();
                // The hotkey service is shared with the run controller.
                EvmeRen.Services.Core.Services.RegisterService(speedrunHotkeyService);
                // The run controller combines the timer engine and hotkeys.
                EvmeRen.Services.Core.Services.RegisterService(
                    new EvmeRen.Services.Speedrun.SpeedrunRunController(speedrunTimerEngine, speedrunHotkeyService));
                // Timer position store + overlays.
                EvmeRen.Services.Core.Services.RegisterService(
                    new EvmeRen.Services.Speedrun.SpeedrunOverlayStore(secureFileService));
                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(
                    new EvmeRen.Services.Speedrun.SpeedrunOverlayController());
                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(
                    new EvmeRen.Services.Speedrun.SpeedrunInjectedOverlayService());

                // Stages.
                var speedrunStageService = new EvmeRen.Services.Speedrun.SpeedrunStageService();
                // The stage service is passed to the stage controller.
                EvmeRen.Services.Core.Services.RegisterService(speedrunStageService);
                // Built on the stage service.
                EvmeRen.Services.Core.Services.RegisterService(
                    new EvmeRen.Services.Speedrun.SpeedrunStageController(speedrunStageService));
                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(
                    new EvmeRen.Services.Speedrun.SpeedrunContainerController());

                // Stream layout authoring.
                var speedrunStreamLayoutStore = new EvmeRen.Services.Speedrun.SpeedrunStreamLayoutStore(secureFileService);
                // Registered before its load starts.
                EvmeRen.Services.Core.Services.RegisterService(speedrunStreamLayoutStore);
                // Not awaited.
                speedrunStreamLayoutStore.EnsureLoadedAsync();

                // In-game layout authoring.
                var speedrunGameLayoutStore = new EvmeRen.Services.Speedrun.SpeedrunGameLayoutStore(secureFileService);
                // Registered before its load starts.
                EvmeRen.Services.Core.Services.RegisterService(speedrunGameLayoutStore);
                // Not awaited.
                speedrunGameLayoutStore.EnsureLoadedAsync();

                // Per-stage positions.
                var stageLayoutStore = new EvmeRen.Services.Speedrun.StageLayoutStore(secureFileService);
                // The stage layout store is passed to StageThemeService.
                EvmeRen.Services.Core.Services.RegisterService(stageLayoutStore);

                // Stage themes.
                EvmeRen.Services.Core.Services.RegisterService(
                    new EvmeRen.Services.Speedrun.StageThemeService(stageLayoutStore));

                // Heart rate.
                var heartRateStore = new EvmeRen.Services.Speedrun.HeartRateStore(secureFileService);
                // The heart-rate store, BLE service and Pulsoid service are combined by
                // HeartRateService below.
                EvmeRen.Services.Core.Services.RegisterService(heartRateStore);
                var heartRateBleService = new EvmeRen.Services.Speedrun.HeartRateBleService();
                // Registered on its own and also handed to HeartRateService.
                EvmeRen.Services.Core.Services.RegisterService(heartRateBleService);
                var pulsoidHeartRateService = new EvmeRen.Services.Speedrun.PulsoidHeartRateService();
                // Registered on its own and also handed to HeartRateService.
                EvmeRen.Services.Core.Services.RegisterService(pulsoidHeartRateService);
                // Holds both heart-rate sources and the store.
                EvmeRen.Services.Core.Services.RegisterService(
                    new EvmeRen.Services.Speedrun.HeartRateService(heartRateBleService, pulsoidHeartRateService, heartRateStore));

                // Removed-ROM registry; loaded once at startup.
                var removedRomService = new EvmeRen.Services.Retro.RemovedRomService(secureFileService);
                // Registered under IRemovedRomService before loading, and later passed to
                // RomImportService.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IRemovedRomService>(removedRomService);
                // The continuation runs after the load finishes whether or not it failed, on the
                // default scheduler, and logs only when the task has an exception.
                // GetBaseException unwraps the aggregate to the first underlying cause.
                removedRomService.EnsureLoadedAsync().ContinueWith(t =>
                {
                    // A successful or cancelled load writes nothing.
                    if (t.Exception != null)
                        CrashLogger.Breadcrumb("RemovedRomService warm-load failed (suppressed): "
                            + t.Exception.GetBaseException().Message);
                }, TaskScheduler.Default);

                // ScreenScraper auth service.
                var screenScraperAuth = new EvmeRen.Services.Retro.ScreenScraperAuthService(secureFileService);
                // Registered under its interface. The client below reads from this instance.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IScreenScraperAuthService>(screenScraperAuth);

                // ScreenScraper client.
                var screenScraperClient = new EvmeRen.Services.Retro.ScreenScraperClient(
                    EvmeRen.Services.Core.Services.GetService<EvmeRen.Services.Server.IRemoteConfigProvider>(),
                    () => screenScraperAuth.Current);
                // Gives the auth service a reference back to the client. It must come after the
                // client exists, which makes the two objects refer to each other.
                screenScraperAuth.AttachClient(screenScraperClient);
                // Registered after the link to the auth service is in place.
                EvmeRen.Services.Core.Services.RegisterService(screenScraperClient);

                // Combines the client and the auth service. Import, enrichment, refresh and the
                // scrape queue all use this instance.
                var screenScraperSource = new EvmeRen.Services.Retro.ScreenScraperSource(
                    screenScraperClient, screenScraperAuth);
                // Registered by concrete type.
                EvmeRen.Services.Core.Services.RegisterService(screenScraperSource);
                // Art fallback.
                var freeArtFallback = new EvmeRen.Services.Retro.FreeArtFallbackSource(retroCatalog);
                // Registered under IRetroMediaSource, and also passed directly to the scrape
                // queue, import and refresh services.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IRetroMediaSource>(freeArtFallback);

                // Catalog-only metadata source.
                var retroMetadata = new EvmeRen.Services.Retro.LibretroDatabaseMetadataSource(retroCatalog);
                // Registered under IRetroMetadataService and shared by the scrape queue, import
                // and enricher.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IRetroMetadataService>(retroMetadata);

                var theGamesDbSource = new EvmeRen.Services.Retro.TheGamesDbSource(romLibraryService, null);
                // Registered by concrete type and passed to several retro services below.
                EvmeRen.Services.Core.Services.RegisterService(theGamesDbSource);

                // Media scrape queue.
                var scrapeQueue = new EvmeRen.Services.Retro.MediaScrapeQueue(
                    romLibraryService, screenScraperSource, freeArtFallback, retroMetadata, theGamesDbSource,
                    retroCatalog, secureFileService, screenScraperSource);
                // Registered under IMediaScrapeQueue. RomImportService takes this instance.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IMediaScrapeQueue>(scrapeQueue);

                // Retro import.
                var romScanner = new EvmeRen.Services.Retro.RomScannerService();
                // Registered under its interface.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IRomScannerService>(romScanner);

                // ROM DAT resolver, configured lazily.
                var romDatService = new EvmeRen.Services.Retro.RomDatService();
                // The DAT folder sits under the application base directory, so an install at
                // <base> resolves to <base>\Retro\Metadata.
                string datDir = Path.Combine(AppContext.BaseDirectory, "Retro", "Metadata");
                // Configured with the folder path before registration.
                romDatService.ConfigureLazy(datDir);
                // Registered after configuration.
                EvmeRen.Services.Core.Services.RegisterService(romDatService);

                // DAT acquisition.
                var datAcquisition = new EvmeRen.Services.Retro.DatAcquisitionService(romDatService);
                // Built on the DAT service and passed into RomImportService.
                EvmeRen.Services.Core.Services.RegisterService(datAcquisition);

                // Live import activity stream.
                var retroImportActivity = new EvmeRen.Services.Retro.RetroImportActivity();
                // This activity stream is shared by import and metadata refresh.
                EvmeRen.Services.Core.Services.RegisterService(retroImportActivity);

                // Takes eleven dependencies, among them the removed-ROM registry and DAT
                // acquisition, so it must come after both.
                var romImport = new EvmeRen.Services.Retro.RomImportService(
                    romLibraryService, scrapeQueue, retroCatalog, romDatService, freeArtFallback, retroMetadata,
                    theGamesDbSource, removedRomService, retroImportActivity, datAcquisition, screenScraperSource);
                // Registered under IRomImportService and given to the watch reconciler.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IRomImportService>(romImport);

                var retroMetadataEnricher = new EvmeRen.Services.Retro.RetroMetadataEnricher(
                    romLibraryService, retroCatalog, retroMetadata, theGamesDbSource, screenScraperSource);
                // The enricher is passed to the refresh service next.
                EvmeRen.Services.Core.Services.RegisterService(retroMetadataEnricher);

                var retroMetadataRefresh = new EvmeRen.Services.Retro.RetroMetadataRefreshService(
                    romLibraryService, retroCatalog, retroMetadataEnricher, freeArtFallback, theGamesDbSource, retroImportActivity, screenScraperSource);
                // Uses the enricher and the shared activity stream.
                EvmeRen.Services.Core.Services.RegisterService(retroMetadataRefresh);

                var autoWatcher = new EvmeRen.Services.Retro.AutoImportWatcherService();
                // The watcher is used by the reconciler below.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IAutoImportWatcher>(autoWatcher);

                // Watched-folder reconcile.
                var watchedFolderStore = new EvmeRen.Services.Retro.WatchedFolderStore();
                // The watched-folder store is passed to the reconciler.
                EvmeRen.Services.Core.Services.RegisterService(watchedFolderStore);
                // Connects the watcher, folder store, library, import, catalog and detector.
                var romWatchReconciler = new EvmeRen.Services.Retro.RomWatchReconciliationService(
                    autoWatcher, watchedFolderStore, romLibraryService,
                    romImport, retroCatalog, platformDetector);
                // Registered under its interface before the notifier attaches.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IRomWatchReconciliationService>(romWatchReconciler);
                // The notifier is attached to the reconciler instance that the registry holds.
                EvmeRen.Helpers.Retro.RomReconcileNotifier.Attach(romWatchReconciler);

                // Retro emulation config.
                var emulatorConfigService = new EvmeRen.Services.Retro.EmulatorConfigService(romLibraryService, retroCatalog);
                // Registered by concrete type here and under IEmulatorConfigService next, so both
                // lookups yield the same object.
                EvmeRen.Services.Core.Services.RegisterService(emulatorConfigService);
                // Second registration of the same instance.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IEmulatorConfigService>(emulatorConfigService);

                // RetroArch auto-setup.
                var httpClientForRetro = new HttpClient();
                // This HttpClient is created only for the RetroArch installer and carries its own
                // User-Agent.
                httpClientForRetro.DefaultRequestHeaders.UserAgent.ParseAdd("EvmeRen/1.0");
                // The installer receives the dedicated client.
                var retroArchInstaller = new EvmeRen.Services.Retro.RetroArchInstallerService(httpClientForRetro);
                // Registered under IRetroArchInstaller and also passed to the auto-setup service.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IRetroArchInstaller>(retroArchInstaller);
                // Combines library, catalog and installer.
                EvmeRen.Services.Core.Services.RegisterService(new EvmeRen.Services.Retro.RetroArchAutoSetupService(
                    romLibraryService, retroCatalog, retroArchInstaller));

                var retroArchConfigSvc = new EvmeRen.Services.Retro.RetroArchConfigService();
                // Registered under its interface.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IRetroArchConfigService>(retroArchConfigSvc);
                var controllerStatusSvc = new EvmeRen.Services.Retro.ControllerStatusService();
                // Registered under its interface.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IControllerStatusService>(controllerStatusSvc);

                var saveStateSvc = new EvmeRen.Services.Retro.SaveStateService();
                // Registered under its interface.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.ISaveStateService>(saveStateSvc);

                // Retro save-file backup.
                var retroBackupSvc = new EvmeRen.Services.Retro.RetroBackupService(romLibraryService);
                // Registered under IRetroBackupService, built on the ROM library.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IRetroBackupService>(retroBackupSvc);

                // RetroAchievements.
                var raService = new EvmeRen.Services.Retro.RetroAchievementsService(secureFileService, romLibraryService);
                // The RetroAchievements service is shared by the reward, live monitor and sync
                // services.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IRetroAchievementsService>(raService);

                // Smart playlists.
                var smartPlaylistEngine = new EvmeRen.Services.Retro.SmartPlaylistEngine(romLibraryService);
                // Registered under its interface.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.ISmartPlaylistEngine>(smartPlaylistEngine);

                // Bezel packs.
                var bezelService = new EvmeRen.Services.Retro.BezelService(romLibraryService);
                // Registered under its interface.
                EvmeRen.Services.Core.Services.RegisterService<EvmeRen.Services.Retro.IBezelService>(bezelService);

                // Retro rewards.
                var retroRewardService = new EvmeRen.Services.Retro.RetroRewardService(
                    gameScoreService,
                    retroLaunchService, raService, romLibraryService, secureFileService);
                // Links the score service with retro launches and RetroAchievements.
                EvmeRen.Services.Core.Services.RegisterService(retroRewardService);

                // Live RetroAchievements monitor.
                var retroAchievementLiveMonitor = new EvmeRen.Services.Retro.RetroAchievementLiveMonitor(
                    retroLaunchService, raService, romLibraryService, retroCatalog);
                // Watches retro launches against RetroAchievements data.
                EvmeRen.Services.Core.Services.RegisterService(retroAchievementLiveMonitor);

                // RetroAchievements completions → Completion History.
                var retroCompletionLedger = new EvmeRen.Services.Retro.RetroCompletionLedger(secureFileService);
                // The ledger is passed to the sync service next.
                EvmeRen.Services.Core.Services.RegisterService(retroCompletionLedger);
                var retroAchievementSyncService = new EvmeRen.Services.Completion.RetroAchievementSyncService(
                    romLibraryService, raService, retroCompletionLedger);
                // Registered last among the RetroAchievements services.
                EvmeRen.Services.Core.Services.RegisterService(retroAchievementSyncService);

                // Shared HTTP client for game search. Must never be disposed by a caller or a service.
                var searchHttpClient = new HttpClient();
                // The User-Agent is set once on the shared client, so every search request carries
                // it.
                searchHttpClient.DefaultRequestHeaders.UserAgent.ParseAdd("EvmeRen/1.0");
                // Registered by its HttpClient type, so services resolving HttpClient from the
                // registry get this same client.
                EvmeRen.Services.Core.Services.RegisterService(searchHttpClient);

                // Steam + Epic + GOG store search.
                var steamSearchService = new EvmeRen.Services.GameAdding.Search.SteamStoreSearchService(searchHttpClient);
                // All three store search services share the one client.
                EvmeRen.Services.Core.Services.RegisterService(steamSearchService);
                var epicSearchService = new EvmeRen.Services.GameAdding.Search.EpicStoreSearchService(searchHttpClient);
                // Shares the search client.
                EvmeRen.Services.Core.Services.RegisterService(epicSearchService);
                var gogSearchService = new EvmeRen.Services.GameAdding.Search.GogStoreSearchService(searchHttpClient);
                // Shares the search client.
                EvmeRen.Services.Core.Services.RegisterService(gogSearchService);

                // Aggregator — merges all three pools.
                var gameSearchAggregator = new EvmeRen.Services.GameAdding.Search.GameSearchAggregatorService(
                    steamSearchService, epicSearchService, gogSearchService);
                // Combines the three store searches.
                EvmeRen.Services.Core.Services.RegisterService(gameSearchAggregator);

                // Capture discovery.
                var captureDiscoveryService = new EvmeRen.Services.Platform.CaptureDiscoveryService();
                // The discovery service is handed to SpotlightService through a setter.
                EvmeRen.Services.Core.Services.RegisterService(captureDiscoveryService);

                // Spotlight.
                var spotlightService = new EvmeRen.Services.Social.SpotlightService();
                // Set before StartBackgroundScan, so the scan can use discovery.
                spotlightService.SetDiscoveryService(captureDiscoveryService);
                // Registered before the scan starts.
                EvmeRen.Services.Core.Services.RegisterService(spotlightService);
                // The background scan starts right after registration.
                spotlightService.StartBackgroundScan();

                // Spotlight favorites.
                var spotlightFavorites = new EvmeRen.Services.Social.SpotlightFavoritesService();
                // Registered with no arguments.
                EvmeRen.Services.Core.Services.RegisterService(spotlightFavorites);

                // Reached only if every registration above succeeded, since any throw jumps to the
                // catch.
                WireServiceEvents();

                // Load all service data (after dependencies are created)
                await InitializeServiceData();
                // These start calls come after the awaited InitializeServiceData, and each has its
                // own empty catch, so one failing start does not block the others.
                try { serverActivityClient.BeginSession(); } catch { }
                // Friend service started after data load.
                try { friendService.Start(); } catch { }
                // Presence started after the friend service.
                try { presenceService.Start(); } catch { }
                // System messages started last.
                try { systemMessageService.Start(); } catch { }
            }
            catch (Exception ex)
            {
                // The failure is recorded in the crash trace, so a start left partly wired shows
                // why.
                Debug.WriteLine($"Service initialization failed: {ex.Message}");
                // String concatenation calls the exception's ToString, so the breadcrumb includes
                // type, message, stack trace and inner exceptions, while the debug line above
                // shows only the message.
                CrashLogger.Breadcrumb("Service initialization failed: " + ex);
            }
        }
    }
}
