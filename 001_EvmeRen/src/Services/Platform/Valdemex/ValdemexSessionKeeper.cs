using System;
using System.Globalization;
using System.Threading.Tasks;
using EvmeRen.Services.GameAdding;

namespace EvmeRen.Services.Platform.Valdemex
{
    /// <summary>
    /// Keeps the signed-in Valdemex session usable: when the ticket is missing or within ten
    /// minutes of its expiry, the remember-me ticket mints a fresh session, which is written back
    /// to the account and saved.
    /// </summary>
    public static class ValdemexSessionKeeper
    {
        private static readonly TimeSpan RenewMargin = TimeSpan.FromMinutes(10);

        public static async Task EnsureAndApplyAsync(MainWindow mainWindow)
        {
            if (mainWindow == null) return;
            PlatformCredentials? current = null;
            await mainWindow.Dispatcher.InvokeAsync(() => current = mainWindow.AuthViewModel?.ValdemexCredentials);
            if (current == null || string.IsNullOrWhiteSpace(current.RememberMeTicket) || !NeedsRenewal(current)) return;

            var fresh = await ValdemexTicketService.RefreshWithRememberMeAsync(current.RememberMeTicket).ConfigureAwait(false);
            if (fresh == null || string.IsNullOrWhiteSpace(fresh.Ticket)) return;

            await mainWindow.Dispatcher.InvokeAsync(() =>
            {
                var vm = mainWindow.AuthViewModel;
                if (vm == null) return;
                vm.ValdemexCredentials = Renewed(current, fresh);
                PlatformCredentialStore.Save(vm);
            });
        }

        /// <summary>True when there is no ticket or its recorded expiry is unknown, past or within the renewal margin.</summary>
        public static bool NeedsRenewal(PlatformCredentials credentials, DateTime? nowUtc = null)
        {
            if (string.IsNullOrWhiteSpace(credentials.Ticket)) return true;
            if (!DateTime.TryParse(credentials.TicketExpiryUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expiry)) return true;
            return expiry - (nowUtc ?? DateTime.UtcNow) <= RenewMargin;
        }

        public static PlatformCredentials Renewed(PlatformCredentials c, ValdemexTicketService.RefreshResult fresh) => new PlatformCredentials
        {
            Platform = c.Platform,
            AccessToken = c.AccessToken,
            AccountId = c.AccountId,
            UserId = c.UserId,
            RefreshToken = c.RefreshToken,
            PersonaId = c.PersonaId,
            Ticket = fresh.Ticket,
            SessionId = string.IsNullOrWhiteSpace(fresh.SessionId) ? c.SessionId : fresh.SessionId,
            RememberMeTicket = string.IsNullOrWhiteSpace(fresh.RememberMeTicket) ? c.RememberMeTicket : fresh.RememberMeTicket,
            TicketExpiryUtc = string.IsNullOrWhiteSpace(fresh.Expiration) ? c.TicketExpiryUtc : fresh.Expiration,
            ProfileName = c.ProfileName,
            CountryCode = c.CountryCode,
            CountryFlagUrl = c.CountryFlagUrl,
            MemberSince = c.MemberSince,
            AvatarUrl = c.AvatarUrl,
            XblUserHash = c.XblUserHash,
            XstsToken = c.XstsToken,
        };
    }
}
