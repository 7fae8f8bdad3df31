/*
 * Tests the HowlController jobs that work without the service: migrating legacy settings into
 * profiles, renaming profiles, refusing imports whose captured catalogue is stale, merging logs,
 * and failing to connect without a subscription. Each controller is created after switching
 * HowlPaths to a fresh isolated folder, so what it loads is only what the test saved there first.
 */
using Howl.Core;

namespace Howl.Core.Tests;

/// <summary>HowlController's jobs that run without the service (its pipe is refused off Windows). HowlPaths is
/// process-wide, so every test here shares one collection and runs in its own isolated preview folder.</summary>
[Collection(nameof(HowlPaths))]
public class ControllerTests
{
    /// <summary>
    /// Order matters: isolate the folder first, then save the settings into it, then construct the
    /// controller so it loads them.
    /// </summary>
    static HowlController Controller(AppSettings? saved = null)
    {
        HowlPaths.UseIsolatedPreviewDirectory();
        saved?.Save();
        return new HowlController();
    }

    [Fact]
    public async Task LegacySettingsBecomeProfiles_AndARenameIsSavedOrRefused()
    {
        HowlPaths.UseIsolatedPreviewDirectory();
        // Stores a subscription under the legacy token before any profiles exist, so the
        // controller has to migrate it.
        SubscriptionState.Receive(HowlPaths.UserDataDir, "legacy-token", Profiles.Good);
        var foreign = Profiles.Of(("fi", "vless", "fi.example"));
        new AppSettings { Token = "legacy-token", ImportedConfig = foreign }.Save();
        var controller = new HowlController();
        // Migration yields the Howl profile first and the imported config second, and selects the
        // imported one.
        var (howl, imported) = (controller.Catalog.Items[0], controller.Catalog.Items[1]);
        Assert.Equal((imported.Id, foreign), (controller.Catalog.Selected?.Id, controller.Settings.ImportedConfig));
        // The legacy subscription now sits in the Howl profile's own folder under the same token.
        Assert.Equal(Profiles.Good, SubscriptionState.ForApply(ProfileCatalog.DirectoryIn(HowlPaths.UserDataDir, howl), "legacy-token"));

        // Surrounding spaces are trimmed before the name is saved.
        await controller.RenameProfileAsync(howl.Id, "  Home ");
        Assert.Equal("Home", AppSettings.Load().Profiles.Single(p => p.Id == howl.Id).Name);
        // A tab inside the name is refused with the localized bad-name text.
        var bad = await Assert.ThrowsAsync<InvalidOperationException>(() => controller.RenameProfileAsync(howl.Id, "a\tb"));
        Assert.Equal(Loc.T("profiles_bad_name"), bad.Message);
    }

    [Fact]
    public async Task AnImportStartedBeforeTheCatalogueChangedIsRefused()
    {
        var controller = Controller();
        var local = controller.Catalog.Add(new ClientProfile { Name = "Local", Config = Profiles.Good });
        // The captured context describes the catalogue before the rename, so both later calls must
        // detect the change.
        var context = controller.CaptureProfileImportContext();
        await controller.RenameProfileAsync(local.Id, "Renamed");

        var outcome = new ImportOutcome(ImportKind.EditableProfile, null, Profiles.Empty, "x");
        await Assert.ThrowsAsync<SubscriptionChangedException>(() => controller.AddImportedProfileAsync(outcome, expected: context));
        await Assert.ThrowsAsync<SubscriptionChangedException>(() => controller.AdoptTokenAsync("fictional-token", expected: context));
        // Neither refused call added a profile, and the isolated catalogue held only the renamed
        // local one.
        Assert.Equal(["Renamed"], controller.Catalog.Items.Select(p => p.Name));
    }

    [Fact]
    public void ReadLogText_MergesTheActionLogWithTheServiceCoreLogInOrder()
    {
        // ServiceWasUsed is set so the controller reads the core log from its LogDir.
        var controller = Controller(new AppSettings { ServiceWasUsed = true });
        // Removing index 3 drops the colon from the "+03:00" offset, giving the "+0300" form the
        // logs use.
        static string Stamp(int hours) => DateTimeOffset.Now.AddHours(hours).ToString("zzz yyyy-MM-dd HH:mm:ss").Remove(3, 1);
        Directory.CreateDirectory(controller.LogDir);
        File.WriteAllText(CoreLogReader.PathIn(controller.LogDir), $"{Stamp(-1)} INFO old core\n{Stamp(1)} INFO new core\n");
        AppEventLog.Log("test", "user action");

        var text = controller.ReadLogText();
        int At(string part) => text.IndexOf(part, StringComparison.Ordinal);
        Assert.True(At("old core") >= 0 && At("[test] user action") > At("old core") && At("new core") > At("[test] user action"), text);
        // With an argument of 1 the text ends with the newest record.
        Assert.EndsWith("new core", controller.ReadLogText(1));
    }

    [Fact]
    public async Task SwitchNode_RestartsNothingWhenNoLocalCoreRan()
    {
        var controller = Controller();
        // A fresh controller never started a local core, so neither a restart nor a node switch
        // happens.
        Assert.False(await controller.RestartStoppedLocalCoreAsync());
        Assert.False(await controller.SwitchNodeAsync());
    }

    [Fact]
    public async Task Connect_WithoutASubscriptionFailsWithTheNoTokenText()
    {
        var controller = Controller();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => controller.ConnectAsync());
        Assert.Equal(Loc.T("err_no_token"), error.Message);
        // The failed connection is still written to the action log with its final stage and
        // result.
        Assert.Contains("stage=complete; result=failed", AppEventLog.ReadAll(HowlPaths.UserDataDir));
    }
}
