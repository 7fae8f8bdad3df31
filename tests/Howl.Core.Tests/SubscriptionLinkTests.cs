/*
 * Checks that ParseToken reads the t parameter of a link or takes a trimmed bare token, and
 * returns null when there is no token or it is malformed.
 */
using Howl.Core;

namespace Howl.Core.Tests;

public class SubscriptionLinkTests
{
    [Fact]
    public void ParseToken_TakesTheTokenFromALinkOrAsGiven()
    {
        Assert.Equal("Abcdef0123456789_-xy", SubscriptionLink.ParseToken("https://subscriptions.example/sub.html?t=Abcdef0123456789_-xy&format=singbox"));
        Assert.Equal("Abcdef0123456789_-xy", SubscriptionLink.ParseToken("  Abcdef0123456789_-xy "));
    }

    [Theory]
    [InlineData("https://subscriptions.example/sub.html?x=1")]
    [InlineData("short")]
    [InlineData("not a token at all, with spaces")]
    public void ParseToken_RejectsWhatIsNotAToken(string input) => Assert.Null(SubscriptionLink.ParseToken(input));
}
