#nullable enable
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.ViewModels.Messaging
{
    /// <summary>
    /// The inbox popup of team messages, newest first. Opening a row marks it read and asks the
    /// window to show it.
    /// </summary>
    public sealed class MessagesInboxViewModel : SocialObservableObject, IDisposable
    {
        private readonly ISystemMessageService _service;

        public MessagesInboxViewModel(ISystemMessageService service)
        {
            _service = service;
            _service.Changed += Rebuild;
            MarkAllReadCommand = new RelayCommand(() => _ = _service.MarkAllReadAsync());
            Rebuild();
        }

        public event Action<MessageRowViewModel>? OpenMessageRequested;

        public ObservableCollection<MessageRowViewModel> Messages { get; } = new();

        public bool IsEmpty => Messages.Count == 0;

        public ICommand MarkAllReadCommand { get; }

        private void Rebuild()
        {
            var rows = _service.Messages
                .OrderByDescending(m => m.CreatedUtc)
                .Select(m => new MessageRowViewModel(m, Open))
                .ToList();
            OnUi(() =>
            {
                Messages.Clear();
                foreach (var r in rows) Messages.Add(r);
                OnPropertyChanged(nameof(IsEmpty));
            });
        }

        private void Open(MessageRowViewModel row)
        {
            if (row.IsUnread)
            {
                row.IsRead = true;
                _ = _service.MarkReadAsync(row.Id, row.Kind);
            }
            OpenMessageRequested?.Invoke(row);
        }

        internal static void OnUi(Action action)
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d is null || d.CheckAccess()) action();
            else d.BeginInvoke(action);
        }

        public void Dispose() => _service.Changed -= Rebuild;
    }
}
