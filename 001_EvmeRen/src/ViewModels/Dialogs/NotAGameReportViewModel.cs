using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Models;
using EvmeRen.Models.Platform;

namespace EvmeRen.ViewModels.Dialogs
{
    public sealed class NotAGameReportViewModel : INotifyPropertyChanged
    {
        private static string Tr(string s) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(s);
        /// <summary>
        /// Optional host callback that receives this view model on Send.
        /// </summary>
        private readonly Action<NotAGameReportViewModel> _onSend;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event EventHandler CloseRequested;

        public string Platform { get; }
        public string AppId { get; }
        public string GameTitle { get; }
        public ExeIdentity Identity { get; }

        /// <summary>
        /// Set before CloseRequested fires, so a close handler can tell Send from Cancel.
        /// </summary>
        public bool SendRequested { get; private set; }

        public string PlatformDisplay { get; }
        public string StoreIdDisplay { get; }
        public string ProductNameDisplay { get; }
        public string PublisherDisplay { get; }
        public string CopyrightDisplay { get; }
        public string MatchExplanation { get; }

        public string EvidenceCaption => Tr("What gets sent with your report");
        public string LibraryNotice => Tr("It will also be removed from your library right away, at no cost.");
        public string ReviewNotice => Tr("A moderator reviews every report. It is only removed for other players if staff confirm it.");

        public ICommand SendCommand { get; }
        public ICommand CancelCommand { get; }

        public NotAGameReportViewModel(GameData game, ExeIdentity identity, Action<NotAGameReportViewModel> onSend = null)
        {
            // A game is required. A missing identity is replaced with an empty one so later reads
            // of its fields need no null checks.
            if (game == null) throw new ArgumentNullException(nameof(game));
            _onSend = onSend;

            Identity = identity ?? new ExeIdentity();

            Platform = game.Platform ?? string.Empty;
            AppId = game.AppId ?? string.Empty;
            // A blank name shows "This entry" instead of an empty title.
            GameTitle = string.IsNullOrWhiteSpace(game.Name) ? Tr("This entry") : game.Name;

            PlatformDisplay = FriendlyPlatform(Platform);
            // An empty AppId is taken to mean the entry was found on disk rather than bought
            // through a store.
            StoreIdDisplay = string.IsNullOrWhiteSpace(AppId)
                ? Tr("Not from a store - found on this PC")
                : string.Format(Tr("Store ID {0}"), AppId);

            // The product name falls back from ProductName to FileDescription, then to "Not
            // available".
            ProductNameDisplay = FirstNonBlank(Identity.ProductName, Identity.FileDescription, Tr("Not available"));
            PublisherDisplay = FirstNonBlank(Identity.CompanyName, Tr("Not available"));
            CopyrightDisplay = FirstNonBlank(Identity.LegalCopyright, Tr("Not available"));

            // This must run after PlatformDisplay and PublisherDisplay are set, because the
            // explanation reads them.
            MatchExplanation = BuildMatchExplanation();

            // The flag is set before the callback so the callback can see it. A throwing callback
            // is swallowed, so CloseRequested is still raised.
            SendCommand = new RelayCommand(_ =>
            {
                SendRequested = true;
                try { _onSend?.Invoke(this); }
                catch { /* a failed submit must never crash the card; the host reports the outcome itself */ }
                CloseRequested?.Invoke(this, EventArgs.Empty);
            });

            CancelCommand = new RelayCommand(_ =>
            {
                SendRequested = false;
                CloseRequested?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// The wording depends on the evidence available. A store ID limits the effect to that
        /// store item; otherwise a signature limits it to the publisher; otherwise the report is
        /// reviewed by hand.
        /// </summary>
        private string BuildMatchExplanation()
        {
            if (!string.IsNullOrWhiteSpace(AppId))
            {
                return string.Format(Tr("If upheld, only this exact {0} item is affected. Games with a similar name are untouched."), PlatformDisplay);
            }

            if (Identity.HasSignature)
            {
                // If CompanyName is blank, this falls back to PublisherDisplay, which then holds
                // the "Not available" text.
                return string.Format(Tr("If upheld, only programs published by {0} under this name are affected. A different game with the same name is untouched."),
                    FirstNonBlank(Identity.CompanyName, PublisherDisplay));
            }

            return Tr("This program does not say who made it, so a moderator will check it by hand before anything happens.");
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, so " Origin " gives "EA". Empty, local and
        /// unknown values all read as installed on this PC.
        /// </summary>
        private static string FriendlyPlatform(string platform)
        {
            switch ((platform ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "steam":   return "Steam";
                case "xbox":    return "Xbox";
                case "gog":     return "GOG";
                case "epic":    return "Epic";
                case "ea":
                case "origin":  return "EA";
                case "valdemex":
                case "renvito":   return "Valdemex";
                case "itch":
                case "itch.io": return "itch.io";
                case "battlenet":
                case "blizzard":return "Battle.net";
                case "riot":    return "Riot Games";
                case "psn":
                case "playstation": return "PlayStation";
                case "retro": return Tr("Retro");
                case "":
                case "evmeren":
                case "local":   return Tr("Installed on this PC");
                default:        return Tr("Installed on this PC");
            }
        }

        /// <summary>
        /// A non-blank value is returned trimmed; the fallback is returned as given.
        /// </summary>
        private static string FirstNonBlank(string a, string fallback)
        {
            return string.IsNullOrWhiteSpace(a) ? (fallback ?? string.Empty) : a.Trim();
        }

        private static string FirstNonBlank(string a, string b, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(a)) return a.Trim();
            if (!string.IsNullOrWhiteSpace(b)) return b.Trim();
            return fallback ?? string.Empty;
        }
    }
}
