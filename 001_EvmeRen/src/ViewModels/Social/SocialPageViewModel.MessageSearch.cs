/*
 * Runs a debounced search across all direct-message conversations and shows the hits grouped by
 * conversation. Each change to the query cancels any earlier run, waits 300 ms, asks the messaging
 * service for up to 30 hits, groups them and swaps the groups into MessageSearchGroups on the UI
 * thread. The shared _messageSearchCts field marks which run is current, so only the newest run
 * may turn the busy flag off. Opening a hit opens the docked conversation, waits a bounded time
 * for its first load, then jumps to the message.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;

namespace EvmeRen.ViewModels.Social
{
    public sealed partial class SocialPageViewModel
    {
        // Message search: cross-chat search over direct messages, grouped by conversation.

        private const int MessageSearchDebounceMs = 300;
        /// <summary>
        /// The query is trimmed before this check, so "a " has length 1 and clears the results
        /// instead of calling the server.
        /// </summary>
        private const int MessageSearchMinLength = 2;
        private const int MessageSearchPageSize = 30;

        private bool _isMessageSearching;
        private bool _messageSearchTruncated;
        /// <summary>
        /// Replaced by every run and compared by reference in the finally block to tell whether
        /// that run is still the newest.
        /// </summary>
        private CancellationTokenSource? _messageSearchCts;
        private string _messageSearchQuery = "";

        public ObservableCollection<MessageSearchGroupViewModel> MessageSearchGroups { get; } = new();

        public ICommand OpenMessageHitCommand { get; private set; } = null!;
        public ICommand ClearMessageSearchCommand { get; private set; } = null!;

        private void InitMessageSearchCommands()
        {
            OpenMessageHitCommand = new AsyncRelayCommand(async p =>
            {
                // Any parameter that is not a hit, or a hit with no conversation id, is ignored.
                if (p is not MessageSearchHit hit || string.IsNullOrEmpty(hit.PublicId)) return;
                await OpenConversationAndJumpAsync(hit.PublicId, hit.MessageId);
            });
            // Going through the setter means clearing also cancels a pending search and empties
            // the groups.
            ClearMessageSearchCommand = new RelayCommand(() => MessageSearchQuery = "");
        }

        /// <summary>Chat-search query. Setter runs immediately; the server call is debounced.</summary>
        public string MessageSearchQuery
        {
            get => _messageSearchQuery;
            set
            {
                // Null becomes empty; setting the same value returns here, so repeated sets don't
                // restart the search.
                if (!SetField(ref _messageSearchQuery, value ?? "")) return;
                OnPropertyChanged(nameof(IsMessageSearchActive));
                OnPropertyChanged(nameof(ShowFriendResults));
                OnPropertyChanged(nameof(ShowMessageSearchEmpty));
                // Fire-and-forget; the method handles its own errors, and cancellation of earlier
                // runs happens inside it.
                _ = RunMessageSearchDebouncedAsync();
            }
        }

        /// <summary>True once the user has typed enough for chat search to fire.</summary>
        public bool IsMessageSearchActive => _messageSearchQuery.Trim().Length >= MessageSearchMinLength;

        /// <summary>
        /// Friend results and message results are shown in turn, never together.
        /// </summary>
        public bool ShowFriendResults => !IsMessageSearchActive;

        public bool IsMessageSearching
        {
            get => _isMessageSearching;
            private set
            {
                if (SetField(ref _isMessageSearching, value))
                    OnPropertyChanged(nameof(ShowMessageSearchEmpty));
            }
        }

        public bool HasMessageSearchResults => MessageSearchGroups.Count > 0;

        /// <summary>
        /// Reads the backing field, so the empty state stays hidden while a search is running and
        /// appears only after one finishes with no groups.
        /// </summary>
        public bool ShowMessageSearchEmpty =>
            IsMessageSearchActive && !_isMessageSearching && MessageSearchGroups.Count == 0;

        /// <summary>True when the cross-chat scan hit its message cap — server truncated.</summary>
        public bool MessageSearchTruncated
        {
            get => _messageSearchTruncated;
            private set => SetField(ref _messageSearchTruncated, value);
        }

        public string MessageSearchTruncatedText =>
            EvmeRen.Helpers.Localization.LocalizationManager.Tr("Older messages weren't searched");

        private async Task RunMessageSearchDebouncedAsync()
        {
            // Any exception from cancelling the previous run is swallowed so a new run can always
            // start.
            try { _messageSearchCts?.Cancel(); } catch { }
            var cts = new CancellationTokenSource();
            _messageSearchCts = cts;

            // Reads the field at run time, which is the value the setter just stored.
            var query = _messageSearchQuery.Trim();
            if (query.Length < MessageSearchMinLength)
            {
                IsMessageSearching = false;
                ClearMessageSearchResults();
                return;
            }

            try
            {
                // Debounce — drop superseded keystrokes.
                await Task.Delay(MessageSearchDebounceMs, cts.Token);
                // A run superseded during the delay returns without touching the results.
                if (cts.IsCancellationRequested) return;

                IsMessageSearching = true;
                // No conversation filter and no beforeId are passed, with a page size of 30.
                var result = await _messaging.SearchMessagesAsync(
                    query, withPublicId: null, MessageSearchPageSize, beforeId: null, cts.Token);
                if (cts.IsCancellationRequested) return;

                // Group hits by conversation, preserving their order.
                var groups = result.Hits
                    .GroupBy(h => h.PublicId ?? "")
                    .Select(g =>
                    {
                        var first = g.First();
                        var friend = _friends.TryGet(first.PublicId);
                        var vg = new MessageSearchGroupViewModel(
                            first.PublicId,
                            string.IsNullOrWhiteSpace(first.DisplayName)
                                ? friend?.DisplayName ?? first.PublicId
                                : first.DisplayName,
                            friend?.AvatarPath);
                        foreach (var hit in g) vg.Hits.Add(hit);
                        return vg;
                    })
                    .ToList();

                // Collection changes must happen on the UI thread because the view binds to them.
                RunOnUiThread(() =>
                {
                    MessageSearchGroups.Clear();
                    foreach (var g in groups) MessageSearchGroups.Add(g);
                    MessageSearchTruncated = result.ScanTruncated;
                    OnPropertyChanged(nameof(HasMessageSearchResults));
                    OnPropertyChanged(nameof(ShowMessageSearchEmpty));
                });
            }
            catch (OperationCanceledException) { }
            catch
            {
                // Any other failure empties the groups. MessageSearchTruncated is left as it was.
                RunOnUiThread(() =>
                {
                    MessageSearchGroups.Clear();
                    OnPropertyChanged(nameof(HasMessageSearchResults));
                    OnPropertyChanged(nameof(ShowMessageSearchEmpty));
                });
            }
            finally
            {
                // Example: run A is cancelled by run B. A's finally sees _messageSearchCts
                // pointing to B's source and leaves the spinner that B turned on.
                if (ReferenceEquals(_messageSearchCts, cts)) IsMessageSearching = false;
            }
        }

        private void ClearMessageSearchResults()
        {
            RunOnUiThread(() =>
            {
                MessageSearchGroups.Clear();
                MessageSearchTruncated = false;
                OnPropertyChanged(nameof(HasMessageSearchResults));
                OnPropertyChanged(nameof(ShowMessageSearchEmpty));
            });
        }

        /// <summary>
        /// Opens the docked conversation with <paramref name="publicId"/> and, once its
        /// initial load has finished (bounded wait), jumps to the message with
        /// <paramref name="messageId"/>.
        /// </summary>
        private async Task OpenConversationAndJumpAsync(string publicId, long messageId)
        {
            OpenConversationByPublicId(publicId);
            var convo = CurrentConversation;
            // A message id of zero or less opens the conversation without jumping.
            if (convo is null || messageId <= 0) return;

            // Wait briefly for the conversation to finish its initial load.
            for (var i = 0; i < 50 && convo.IsLoading; i++) await Task.Delay(60);
            // Abandoned-handoff guard: the user hopped to ANOTHER conversation while
            // this one loaded — don't jump a conversation they're no longer viewing.
            if (!ReferenceEquals(convo, CurrentConversation)) return;

            await convo.JumpToMessageAsync(messageId);
        }

        private static void RunOnUiThread(Action action)
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            // With no application dispatcher, or when already on the UI thread, the action runs
            // inline. Otherwise the synchronous Invoke blocks the caller until the action
            // finishes.
            if (d is null || d.CheckAccess()) action();
            else d.Invoke(action);
        }
    }
}
