using EvmeRenSetup;
using EvmeRenSetup.Services;
using EvmeRenSetup.ViewModels;
using Xunit;

namespace EvmeRen.Tests.Setup;

public class WizardViewModelTests
{
    private static WizardViewModel AtOptions(string installDir)
    {
        var vm = new WizardViewModel { InstallDir = installDir, CreateDesktopShortcut = false, LaunchWithWindows = false };
        vm.Next();
        vm.LicenseAccepted = true;
        vm.Next();
        return vm;
    }

    [Fact]
    public async Task Steps_MoveOnlyWhereTheWizardAllows()
    {
        var vm = new WizardViewModel();
        var shown = new List<WizardStep>();
        vm.StepChanged += (_, step) => shown.Add(step);

        vm.Back();
        await vm.RunInstallAsync();
        Assert.Equal(WizardStep.Welcome, vm.Step);

        vm.Next();
        vm.Next();
        Assert.Equal(WizardStep.License, vm.Step);
        Assert.False(vm.CanGoNext);

        vm.LicenseAccepted = true;
        vm.Next();
        vm.Next();
        Assert.Equal(WizardStep.Options, vm.Step);
        Assert.True(vm.ShowInstall);

        vm.Back();
        vm.Back();
        Assert.Equal(new[] { WizardStep.License, WizardStep.Options, WizardStep.License, WizardStep.Welcome }, shown);
    }

    [Fact]
    public void License_FollowsTheChosenRegion()
    {
        var vm = new WizardViewModel();
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        vm.IsRegionUk = true;

        Assert.Equal(TosRegion.Uk, vm.Region);
        Assert.False(vm.IsRegionUs);
        Assert.Contains(nameof(WizardViewModel.LicenseText), changed);
        // The header's key stands while no language pack is loaded; the body is the bundled text.
        Assert.StartsWith("Tos_Header_Uk", vm.LicenseText);
        Assert.Contains("Terms of Service", vm.LicenseText);
    }

    [OffWindowsFact]
    public async Task RunInstall_FinishesOrStaysOnProgressWhenItFails()
    {
        string root = Directory.CreateTempSubdirectory("evmeren-wizard-").FullName;
        try
        {
            var vm = AtOptions(Path.Combine(root, "EvmeRen"));
            await vm.RunInstallAsync();
            Assert.Equal(WizardStep.Finish, vm.Step);
            Assert.False(vm.InstallFailed);
            Assert.True(File.Exists(Path.Combine(root, "EvmeRen", InstallConstants.MainExe)));

            string blocked = Path.Combine(root, "blocked");
            File.WriteAllText(blocked, "");
            vm = AtOptions(blocked);
            await vm.RunInstallAsync();
            Assert.Equal(WizardStep.Progress, vm.Step);
            Assert.True(vm.InstallFailed);
            Assert.False(vm.CanGoBack);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
