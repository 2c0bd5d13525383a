using EvmeRen.Helpers;
using EvmeRen.Helpers.Diagnostics;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Messaging;
using EvmeRen.Models.Messaging;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
using Xunit;

namespace EvmeRen.Tests.Core;

public class LocalizationTests
{
    [Fact]
    public void Tr_FallsBackToTheEnglishPhrase()
    {
        Assert.Equal("Restore failed. File may be corrupted or tampered with.",
            LocalizationManager.Tr("Restore failed. File may be corrupted or tampered with."));
        Assert.Equal(string.Empty, LocalizationManager.Tr(null));
    }

    [Fact]
    public void LanguageChoice_PersistsOnlySupportedCodes()
    {
        Assert.True(LocalizationManager.IsSupported("PT-br"));
        Assert.False(LocalizationManager.IsSupported("xx"));

        Assert.Equal("pt-BR", LocalizationManager.PersistLanguage("pt-BR"));
        // An unsupported code reads back as nothing saved.
        Assert.Null(LocalizationManager.PersistLanguage("xx"));
    }

    [Fact]
    public void SystemLanguage_FollowsTheDisplayLanguage_NotTheFormatLanguage()
    {
        // Austrian German display language with US formats: German, not US English.
        Assert.Equal("de", OsLanguageResolver.Resolve(
            System.Globalization.CultureInfo.GetCultureInfo("de-AT"), System.Globalization.CultureInfo.GetCultureInfo("en-US")));
    }

    [Fact]
    public void KeyedText_ReadsAsEnglishWithItsValue()
    {
        // Start-up loads the embedded English table; off Windows its last step, pushing the text
        // direction to open windows, finds no WPF once the table is in place.
        LocalizationManager.PersistLanguage("en");
        try { LocalizationManager.Instance.Initialize(); }
        catch (FileNotFoundException) when (!OperatingSystem.IsWindows()) { }

        Assert.True(AdminMessageEnvelope.TryParse("{\"t\":\"admin_cr_subj\",\"value\":1500}", out var subject));
        Assert.Equal("You received 1,500 CR", AdminMessageLocalizer.BuildSubject(subject));
    }
}

public class CrashLogTests
{
    [Fact]
    public void LogFatal_WritesAnEncryptedReportWithTheBreadcrumbTrail()
    {
        Log.Warning("[TEST] about to crash");
        CrashLogger.Breadcrumb("opened the speedrun page");
        CrashLogger.LogFatal("UnitTest", new InvalidOperationException("boom in test"), isTerminating: false);

        string path = Path.Combine(SettingsService.GetGlobalDataFolderPath(), "DG7QW.sysdat");
        string raw = File.ReadAllText(path);
        Assert.DoesNotContain("boom in test", raw);
        string report = EncryptionService.DecryptString(raw)!;
        Assert.Contains("Crash source:   UnitTest", report);
        Assert.Contains("boom in test", report);
        Assert.Contains("opened the speedrun page", report);
        Assert.Contains("[WRN] [TEST] about to crash", SessionLifecycleLogger.GetRecentBreadcrumbs());
    }
}
