/*
 * Runs SubscriptionSession against a Served handler whose answers change per call. It checks
 * fallback to the last verified profile along with its reason, and how Info tracks received,
 * applied and empty subscriptions.
 */
using System.Net;
using Howl.Core;

namespace Howl.Core.Tests;

public class SubscriptionTests
{
    /// <summary>
    /// The call counter starts at 1, so answer can see which fetch it serves, and each session gets
    /// its own temporary directory and the token tok.
    /// </summary>
    static (SubscriptionSession Session, Served Server) Session(Func<int, HttpResponseMessage> answer)
    {
        var calls = 0;
        var served = new Served(_ => answer(++calls));
        var dir = Directory.CreateTempSubdirectory("howl-sub-").FullName;
        return (new SubscriptionSession(dir, () => "tok", new SubscriptionClient(new HttpClient(served)),
            SubscriptionCoreValidator.CheckAsync), served);
    }

    [Fact]
    public async Task Fetch_FallsBackToTheVerifiedCopyWithTheReason()
    {
        var bad = Profiles.Of(("x", "warp-drive", "x.example"));
        var (session, served) = Session(n => n switch
        {
            1 => Served.Text(Profiles.Good),
            2 => Served.Text("", HttpStatusCode.ServiceUnavailable),
            3 => throw new HttpRequestException("unreachable"),
            _ => Served.Text(bad),
        });

        Assert.False((await session.FetchResultAsync(true)).UsedFallback);
        Assert.Contains("sing-box 1.11.0-lx.1", served.Requests[0].Headers.UserAgent.ToString());
        // Calls 2 to 4 fail with a 503, a thrown network error and a profile with an unknown
        // outbound type, and each returns the first, verified profile with the matching reason.
        foreach (var reason in new[] { SubscriptionFallbackReason.HttpError, SubscriptionFallbackReason.Network, SubscriptionFallbackReason.InvalidProfile })
        {
            var result = await session.FetchResultAsync(true);
            Assert.Equal((Profiles.Good, true, reason), (result.Raw, result.UsedFallback, result.Reason));
        }
        // With false, the fifth call's invalid profile throws instead of falling back.
        await Assert.ThrowsAsync<SubscriptionProfileException>(() => session.FetchResultAsync(false));
    }

    [Fact]
    public async Task Info_TracksReceivedAppliedAndConfirmedEmpty()
    {
        var (session, _) = Session(n => Served.Text(n == 1 ? Profiles.Good : Profiles.Empty));
        Assert.Null(session.Info.ReceivedAt);

        var raw = (await session.FetchResultAsync(false)).Raw;
        Assert.True(session.Info is { ReceivedAt: not null, AppliedAt: null, Pending: true, Empty: false });
        session.MarkApplied(raw, "tok");
        Assert.True(session.Info is { AppliedAt: not null, Pending: false });

        // From the second call on, the server sends Empty, which throws and marks the session as
        // empty and unavailable.
        await Assert.ThrowsAsync<NoActiveSubscriptionException>(() => session.FetchResultAsync(true));
        Assert.True(session.Info.Empty && session.Unavailable);

        // With no token, the session is not unavailable and has nothing to apply.
        var none = new SubscriptionSession(Directory.CreateTempSubdirectory("howl-sub-").FullName, () => null,
            new SubscriptionClient(new HttpClient()), SubscriptionCoreValidator.CheckAsync);
        Assert.False(none.Unavailable);
        Assert.Null(none.ForApply());
    }
}
