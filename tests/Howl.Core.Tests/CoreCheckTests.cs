/*
 * Runs the real core's configuration check through SubscriptionCoreValidator and CoreCheck, so
 * these tests need a core that CoreLocator can find.
 */
using Howl.Core;

namespace Howl.Core.Tests;

public class CoreCheckTests
{
    [Fact]
    public async Task Validator_AcceptsWhatTheCoreAcceptsAndRejectsWhatItRefuses()
    {
        await SubscriptionCoreValidator.CheckAsync(Profiles.Good);
        await Assert.ThrowsAsync<SubscriptionProfileException>(() =>
            SubscriptionCoreValidator.CheckAsync(Profiles.Of(("x", "warp-drive", "x.example"))));
        // A profile from elsewhere needs no Howl selector.
        await SubscriptionCoreValidator.CheckAsync(Profiles.Good.Replace("\"Howl\"", "\"Main\""));
    }

    [Fact]
    public void Check_RejectionCarriesThePrefixMaintenanceReadsAndTheCoreOutput()
    {
        var file = Path.GetTempFileName();
        // Routing the final traffic to a missing outbound named "gone" makes the core refuse the
        // file.
        File.WriteAllText(file, Profiles.Good.Replace("\"final\":\"Howl\"", "\"final\":\"gone\""));
        var e = Assert.Throws<InvalidOperationException>(() => CoreCheck.Run(CoreLocator.Find()!, file));
        // The Russian prefix is the marker that MaintenanceTests also uses to signal a core
        // rejection, and the core's own output follows it.
        Assert.StartsWith("проверка конфигурации", e.Message);
        Assert.Contains("gone", e.Message);
    }
}
