using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Commands;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels
{
    /// <summary>
    /// The "Report a bug" dialog: a description, the files attached to it and the send. The window
    /// answers the three requests: show a message, close, and show the thank-you dialog.
    /// </summary>
    public sealed class BugReportDialogViewModel : INotifyPropertyChanged
    {
        private readonly BugReportClient? _client;

        public BugReportDialogViewModel(BugReportClient? client)
        {
            _client = client;
            SendCommand = new AsyncRelayCommand(SendAsync, () => CanSend);
            RemoveAttachmentCommand = new RelayCommand(p => RemoveAttachment(p as string));
        }

        public event Action<string, string>? RequestMessage;
        public event Action? RequestClose;
        public event Action? RequestThankYou;

        public AsyncRelayCommand SendCommand { get; }
        public RelayCommand RemoveAttachmentCommand { get; }

        /// <summary>Full paths of the attached files, in the order they were picked.</summary>
        public ObservableCollection<string> Attachments { get; } = new();

        private string _description = string.Empty;
        public string Description
        {
            get => _description;
            set
            {
                _description = value ?? string.Empty;
                Raise(nameof(Description));
                Raise(nameof(CanSend));
                SendCommand.RaiseCanExecuteChanged();
            }
        }

        private bool _isSending;
        public bool IsSending
        {
            get => _isSending;
            private set
            {
                _isSending = value;
                Raise(nameof(IsSending));
                Raise(nameof(CanSend));
                Raise(nameof(StatusText));
                SendCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>A report needs words; attachments alone are not enough.</summary>
        public bool CanSend => !_isSending && !string.IsNullOrWhiteSpace(_description);

        public string StatusText => _isSending
            ? LocalizationManager.Tr("Sending your report...")
            : Attachments.Count == 0
                ? string.Empty
                : string.Format(LocalizationManager.Tr("{0} file(s) attached"), Attachments.Count);

        /// <summary>Attaches the picked files; a file already attached or no longer on disk is skipped.</summary>
        public void AddSelectedFiles(IEnumerable<string>? paths)
        {
            if (paths == null) return;
            foreach (var path in paths)
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                if (Attachments.Any(a => string.Equals(a, path, StringComparison.OrdinalIgnoreCase))) continue;
                Attachments.Add(path);
            }
            Raise(nameof(StatusText));
        }

        private void RemoveAttachment(string? path)
        {
            if (path != null && Attachments.Remove(path)) Raise(nameof(StatusText));
        }

        private async Task SendAsync()
        {
            if (!CanSend) return;
            string title = LocalizationManager.Tr("Report a bug");
            if (_client == null)
            {
                RequestMessage?.Invoke(LocalizationManager.Tr("Bug reports can't be sent right now. Please try again later."), title);
                return;
            }
            IsSending = true;
            BugReportClient.ReportResult result;
            try
            {
                result = await _client.SubmitAsync(_description.Trim(), Attachments.ToList());
            }
            finally
            {
                IsSending = false;
            }
            if (result.Ok)
            {
                RequestClose?.Invoke();
                RequestThankYou?.Invoke();
                return;
            }
            RequestMessage?.Invoke(MessageFor(result.Error), title);
        }

        internal static string MessageFor(string? error) => error switch
        {
            "not_signed_in" => LocalizationManager.Tr("Sign in to your EvmeRen account to send a bug report."),
            "rate_limited" => LocalizationManager.Tr("You've sent several reports in a short time. Please try again later."),
            "too_large" => LocalizationManager.Tr("The attached files are too large. Remove some of them and try again."),
            _ when error != null && error.StartsWith("network:", StringComparison.Ordinal)
                => LocalizationManager.Tr("Your report couldn't be sent. Check your internet connection and try again."),
            _ => LocalizationManager.Tr("Your report couldn't be sent. Please try again later."),
        };

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
