/*
 * Covers the profile rules: how an imported profile picks its config when a refresh fails, how the
 * editor saves local and linked profiles and refuses stale snapshots, and which profiles Inspect
 * refuses. Each test builds its own ProfileCatalog with a no-op save callback, and configs are
 * checked by the real core.
 */
using System.Net;
using Howl.Core;

namespace Howl.Core.Tests;

public class ProfileRulesTests
{
    static readonly string Fresh = Profiles.Of(("fi", "vless", "fi.example"));

    [Fact]
    public async Task ImportedProfile_ConnectsOnItsAppliedOrSavedConfigWhenTheRefreshFails()
    {
        var catalog = new ProfileCatalog(new AppSettings(), () => { });
        var id = catalog.Add(new ClientProfile { Config = Profiles.Good, SourceUrl = "https://example.test/p" }).Id;
        // Each connect takes the next answer: a network error, then a fresh config, then an HTTP
        // 503.
        var answers = new Queue<Func<ImportOutcome>>([
            () => throw new HttpRequestException("unreachable"),
            () => new ImportOutcome(ImportKind.ForeignConfig, null, Fresh, "") { SourceUrl = "https://example.test/p" },
            () => throw new HttpRequestException("gone", null, HttpStatusCode.ServiceUnavailable)]);
        var session = new ImportedProfileSession(catalog, (_, _) => Task.FromResult(answers.Dequeue()()), SubscriptionCoreValidator.CheckAsync);

        var saved = await session.ForConnectAsync();
        // With the first refresh failing, the profile's saved config is used and the fallback is
        // marked as caused by the network.
        Assert.Equal((Profiles.Good, true, SubscriptionFallbackReason.Network), (saved.Raw, saved.UsedFallback, saved.Reason));
        session.MarkApplied(id, saved.Raw);
        // A successful refresh is used directly and also replaces the profile's stored config.
        Assert.Equal((Fresh, Fresh), ((await session.ForConnectAsync()).Raw, catalog.Selected!.Config));
        var applied = await session.ForConnectAsync();
        // The stored config is now Fresh, yet the 503 falls back to Good, the config last marked
        // applied.
        Assert.Equal((Profiles.Good, true, SubscriptionFallbackReason.HttpError), (applied.Raw, applied.UsedFallback, applied.Reason));
    }

    [Fact]
    public async Task Editor_SavesALocalProfileInPlaceALinkedOneAsACopy_AndRefusesWhatChanged()
    {
        var catalog = new ProfileCatalog(new AppSettings(), () => { });
        var local = catalog.Add(new ClientProfile { Name = "Local", Config = Profiles.Good });
        var editor = new ProfileEditorSession(catalog, Directory.CreateTempSubdirectory("howl-edit-").FullName, SubscriptionCoreValidator.CheckAsync);
        var snapshot = editor.Open();

        // The duplicate key "a" makes the text invalid even though it parses as ordinary JSON.
        var invalid = await Assert.ThrowsAsync<ProfileEditorException>(() => editor.SaveAsync(snapshot, """{"outbounds":[{}],"a":1,"a":2}"""));
        Assert.Equal(Loc.T("editor_invalid_json"), invalid.Message);
        var rejected = await Assert.ThrowsAsync<ProfileEditorException>(() => editor.SaveAsync(snapshot, Profiles.Of(("x", "warp-drive", "x.example"))));
        Assert.Equal(Loc.T("editor_core_rejected"), rejected.Message);
        // A local profile is saved in place, keeping its id.
        Assert.Equal((local.Id, Fresh), ((await editor.SaveAsync(snapshot, Fresh)).Id, catalog.Selected!.Config));
        // The snapshot predates the save that just happened, so reusing it is refused.
        await Assert.ThrowsAsync<SubscriptionChangedException>(() => editor.SaveAsync(snapshot, Profiles.Good));

        var linked = catalog.Add(new ClientProfile { Name = "Remote", Config = Profiles.Good, SourceUrl = "https://example.test/p" });
        // Open now edits the linked profile just added, and saving it creates a named copy while
        // the original keeps its config.
        var copy = await editor.SaveAsync(editor.Open(), Fresh);
        Assert.Equal((Loc.T("editor_copy_name", "Remote"), Profiles.Good), (copy.Name, catalog.Items.Single(p => p.Id == linked.Id).Config));
        catalog.Add(new ClientProfile { Token = "fictional-token" });
        // A token-only profile has no config to edit, so Open refuses it.
        Assert.Equal(Loc.T("editor_no_cached_config"), Assert.Throws<ProfileEditorException>(() => editor.Open()).Message);
    }

    [Fact]
    public void Inspect_RefusesDuplicateKeysDanglingOrCyclicMembersAndAnAlmostEmptyProfile()
    {
        foreach (var bad in new[] {
            Profiles.Good.Replace("\"final\":\"Howl\"", "\"final\":\"Howl\",\"final\":\"direct\""),
            Profiles.Good.Replace("[\"de\",\"nl\"]", "[\"de\",\"gone\"]"),
            Profiles.Good.Replace("[\"de\",\"nl\"]", "[\"de\",\"nl\"],\"default\":\"fi\""),
            """{"outbounds":[{"type":"selector","tag":"Howl","outbounds":["loop"]},{"type":"selector","tag":"loop","outbounds":["Howl"]}]}""",
            Profiles.Empty.Replace("\"inbounds\":[{\"type\":\"mixed\",\"tag\":\"in\"}],", "") })
            Assert.Throws<SubscriptionProfileException>(() => SubscriptionProfile.Inspect(bad));
        // The empty profile is accepted but flagged, with a count of 0, while Profiles.Good gives
        // a count of 2.
        Assert.Equal(new SubscriptionProfile.Result(true, 0), SubscriptionProfile.Inspect(Profiles.Empty));
        Assert.Equal(new SubscriptionProfile.Result(false, 2), SubscriptionProfile.Inspect(Profiles.Good));
    }
}
