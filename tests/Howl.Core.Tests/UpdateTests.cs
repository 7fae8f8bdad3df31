/*
 * Exercises UpdateChecker against a Served handler that returns a manifest for .json paths and the
 * installer bytes otherwise. It covers version parsing, offers, hashed downloads with progress,
 * the service client's version guard and progress ordering.
 */
using System.Security.Cryptography;
using Howl.Core;

namespace Howl.Core.Tests;

public class UpdateTests
{
    static readonly byte[] Installer = "installer bytes"u8.ToArray();
    /// <summary>
    /// Next is one build above the running version (for example 1.4.2 becomes 1.4.3), so every
    /// check sees a newer release.
    /// </summary>
    static readonly string Next = NextVersion();

    static string NextVersion()
    {
        var v = UpdateChecker.ParseVersion(UpdateChecker.CurrentVersion)!;
        return $"{v.Major}.{v.Minor}.{v.Build + 1}";
    }

    /// <summary>
    /// Without a sha, the manifest carries the real SHA-256 of Installer as uppercase hex, so only
    /// an explicitly given hash can mismatch.
    /// </summary>
    static string Manifest(string version, string? sha = null) =>
        $$"""{"version":"{{version}}","size":{{Installer.Length}},"sha256":"{{sha ?? Convert.ToHexString(SHA256.HashData(Installer))}}","notes":"n","downloadUrl":"https://downloads.example/win/setup.exe"}""";

    static UpdateChecker Checker(string manifest) => new(new Served(r =>
        r.RequestUri!.AbsolutePath.EndsWith(".json") ? Served.Text(manifest) : Served.Bytes(Installer)));

    [Fact]
    public void Versions_AreThreeNumbersAndCompareByValue()
    {
        // Only exactly three plain numbers parse, and a prefix or a fourth part yields null.
        Assert.Null(UpdateChecker.ParseVersion("1.2"));
        Assert.Null(UpdateChecker.ParseVersion("v1.2.3"));
        Assert.Null(UpdateChecker.ParseVersion("1.2.3.4"));
        // Parts compare by value, so 10 beats 9, and an unparsable version is not newer.
        Assert.True(UpdateChecker.IsNewer("1.2.10", "1.2.9"));
        Assert.False(UpdateChecker.IsNewer("1.2.9", "1.2.9"));
        Assert.False(UpdateChecker.IsNewer("bad", "1.0.0"));
    }

    [Fact]
    public async Task Check_OffersOnlyANewerVersionAndRefusesABrokenManifest()
    {
        var offer = await Checker(Manifest(Next)).CheckAsync(default);
        Assert.Equal(Next, offer?.Version);
        Assert.Equal(Installer.Length, offer?.Size);
        // A manifest for the running version offers nothing.
        Assert.Null(await Checker(Manifest(UpdateChecker.CurrentVersion)).CheckAsync(default));
        // A cut-off manifest throws with the Manifest code.
        var broken = await Assert.ThrowsAsync<UpdatePreparationException>(() => Checker("{\"version\":").CheckAsync(default));
        Assert.Equal(UpdateFailureCode.Manifest, broken.Code);
    }

    [Fact]
    public async Task Download_StreamsWithProgressAndRefusesAWrongHash()
    {
        var seen = new List<UpdatePreparationProgress>();
        var good = await Checker(Manifest(Next)).CheckAsync(default);
        using var output = new MemoryStream();
        // Every report is in the Downloading stage, and the last one counts all bytes.
        await Checker(Manifest(Next)).DownloadIntoAsync(good!, output, default, new UpdateProgressReporter(seen.Add));
        Assert.Equal(Installer, output.ToArray());
        Assert.Equal(Installer.Length, seen[^1].Bytes);
        Assert.All(seen, p => Assert.Equal(UpdatePreparationStage.Downloading, p.Stage));

        // A hash of 64 'a' characters passes in the offer but fails at download with the Integrity
        // code.
        var forged = await Checker(Manifest(Next, new string('a', 64))).CheckAsync(default);
        var error = await Assert.ThrowsAsync<UpdatePreparationException>(() =>
            Checker(Manifest(Next)).DownloadIntoAsync(forged!, new MemoryStream(), default, null));
        Assert.Equal(UpdateFailureCode.Integrity, error.Code);
    }

    [Fact]
    public async Task ServiceClient_RefusesAVersionThatIsNotNewerBeforeThePipe()
    {
        var client = new ServiceClient();
        // PrepareUpdateAsync throws before returning a task when the version is not newer, so no
        // pipe is opened.
        Assert.Throws<InvalidOperationException>(() => { _ = client.PrepareUpdateAsync(UpdateChecker.CurrentVersion); });
        // The streaming variant reports the unparsable 1.0 as a Manifest failure from its task.
        var streamed = await Assert.ThrowsAsync<UpdatePreparationException>(() =>
            client.PrepareUpdateWithProgressAsync("1.0", new Progress<UpdatePreparationProgress>()));
        Assert.Equal(UpdateFailureCode.Manifest, streamed.Code);
    }

    [Fact]
    public void ProgressValidation_AcceptsAForwardSequenceAndRefusesABackwardStep()
    {
        // Each step of the forward sequence is checked against the step before it.
        UpdatePreparationProgress? previous = null;
        foreach (var step in new UpdatePreparationProgress[] {
            new(Next, UpdatePreparationStage.Checking), new(Next, UpdatePreparationStage.Downloading, 10, 100),
            new(Next, UpdatePreparationStage.Downloading, 100, 100), new(Next, UpdatePreparationStage.Verifying, 100, 100),
            new(Next, UpdatePreparationStage.Ready, 100, 100) })
        {
            Assert.True(UpdateProgressValidation.IsValid(step, Next, previous));
            previous = step;
        }
        // A byte count going back from 60 to 50 within Downloading is refused, and so is a step
        // whose version differs from the expected one.
        Assert.False(UpdateProgressValidation.IsValid(new(Next, UpdatePreparationStage.Downloading, 50, 100), Next,
            new(Next, UpdatePreparationStage.Downloading, 60, 100)));
        Assert.False(UpdateProgressValidation.IsValid(new(Next, UpdatePreparationStage.Checking, 0, 0), "1.0.0.1"));
    }
}
