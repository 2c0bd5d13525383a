using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Platform;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using Microsoft.Win32;
using Services = EvmeRen.Services;

namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class CareerProfilePageViewModel
    {
        // ---- Email change: requested -> token sent to the NEW email ->
        // confirm. The old email never changes until clicked. ----
        private string _editEmail = "";
        /// <summary>
        /// Status text for the email change flow; it is empty when no message is showing.
        /// </summary>
        private string _emailEditStatus = "";

        /// <summary>
        /// Assigned in InitChangeEmailCommands, which the constructor calls; the null! marker holds
        /// only until that call.
        /// </summary>
        public ICommand BeginChangeEmailCommand { get; private set; } = null!;

        public ICommand ConfirmChangeEmailCommand { get; private set; } = null!;

        public ICommand CancelChangeEmailCommand { get; private set; } = null!;
    }
}
