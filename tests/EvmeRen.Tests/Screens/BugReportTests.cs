using EvmeRen.Services.Server;
using EvmeRen.ViewModels;
using Xunit;

namespace EvmeRen.Tests.Screens;

/// <summary>The "Report a bug" dialog's model over the program's bug report client.</summary>
public class BugReportTests
{
    [Fact]
    public async Task BugReport_SignedOut_IsRefusedWithASignInMessage_AndTheDialogStaysOpen()
    {
        var vm = new BugReportDialogViewModel(new BugReportClient(new ServerAuthBridge()));
        var messages = new List<string>();
        bool closed = false;
        vm.RequestMessage += (message, _) => messages.Add(message);
        vm.RequestClose += () => closed = true;
        Assert.False(vm.SendCommand.CanExecute(null));

        vm.Description = "The library froze after a scan";
        await vm.SendCommand.ExecuteAsync(null);

        Assert.Equal("Sign in to your EvmeRen account to send a bug report.", Assert.Single(messages));
        Assert.False(closed);
        Assert.False(vm.IsSending);
        Assert.True(vm.CanSend);
    }

    [Fact]
    public async Task BugReport_AttachesEachExistingFileOnce_NeedsWords_AndWithoutAClientSaysItCannotSend()
    {
        string file = Path.GetTempFileName();
        try
        {
            var vm = new BugReportDialogViewModel(null);
            string? message = null;
            vm.RequestMessage += (m, _) => message = m;

            vm.AddSelectedFiles(new[] { file, file, Path.Combine(Path.GetTempPath(), "no-such-shot.png"), " " });
            Assert.Equal(new[] { file }, vm.Attachments);
            Assert.Equal("1 file(s) attached", vm.StatusText);
            Assert.False(vm.CanSend);
            vm.Description = "   ";
            Assert.False(vm.CanSend);

            vm.RemoveAttachmentCommand.Execute(file);
            Assert.Empty(vm.Attachments);
            Assert.Equal(string.Empty, vm.StatusText);

            vm.Description = "Crash on start";
            await vm.SendCommand.ExecuteAsync(null);
            Assert.Equal("Bug reports can't be sent right now. Please try again later.", message);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
