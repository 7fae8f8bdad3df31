/*
 * Covers UniversalImport's recognition of pasted or scanned text: Howl deep links carry a token,
 * share links become editable profiles, raw JSON is kept as it is, and HTTP addresses are fetched
 * as foreign configs. It also covers friendly error text, domain list cleanup and the exit IP
 * lookup. Served supplies canned HTTP answers and records the requests, so no network is used.
 */
using System.Net;
using System.Text.Json.Nodes;
using Howl.Core;

namespace Howl.Core.Tests;

public class ImportTests
{
    const string Token = "fictional-qr-import-token";
    /// <summary>
    /// The url parameter is percent-encoded and holds the subscription address with the token in
    /// its t query value.
    /// </summary>
    const string DeepLinkText = "howl://import-remote-profile?url=https%3A%2F%2Fprofiles.example%2Fsub.html%3Ft%3D"
        + Token + "%26format%3Dsingbox%23Howl";
    const string Vless = "vless://00000000-0000-4000-8000-000000000001@192.0.2.1:443?security=tls&sni=example.test#Test";
    const string Raw = """{"outbounds":[{"type":"direct","tag":"direct"}],"route":{"final":"direct"}}""";

    [Fact]
    public async Task HowlLinkGivesItsToken_AndDeepLinkReadsItTheSameWay()
    {
        // Import and DeepLink must extract the same token from one link.
        var howl = await UniversalImport.TryImportAsync(DeepLinkText);
        Assert.Equal((ImportKind.Howl, Token), (howl?.Kind, howl?.Token));
        Assert.Equal(Token, DeepLink.ParseToken(DeepLinkText));
    }

    [Fact]
    public async Task ShareLinkBecomesAProfileWithThatNodeBehindTheHowlSelector()
    {
        // The link's fragment "Test" becomes both the node tag and the import summary.
        var vless = await UniversalImport.TryImportAsync(Vless);
        Assert.Equal((ImportKind.EditableProfile, "Test"), (vless?.Kind, vless?.Summary));
        Assert.Equal(new SubscriptionProfile.Result(false, 1), SubscriptionProfile.Inspect(vless!.ConfigJson!));
        var node = JsonNode.Parse(vless.ConfigJson!)!["outbounds"]!.AsArray().Single(o => o!["tag"]!.GetValue<string>() == "Test")!;
        // The user part becomes the uuid, the port is kept, and sni becomes the TLS server name.
        Assert.Equal(("vless", "00000000-0000-4000-8000-000000000001", 443, "example.test"), (node["type"]!.GetValue<string>(),
            node["uuid"]!.GetValue<string>(), node["server_port"]!.GetValue<int>(), node["tls"]!["server_name"]!.GetValue<string>()));
        // The generated profile must also pass the real core's check.
        await SubscriptionCoreValidator.CheckAsync(vless.ConfigJson!);
    }

    [Fact]
    public async Task PastedJsonIsTheProfileAsIs_AndOtherTextIsNothing()
    {
        // Surrounding whitespace is dropped, but the JSON text is kept exactly as it was.
        var json = await UniversalImport.TryImportAsync(" " + Raw + "\n");
        Assert.Equal((ImportKind.EditableProfile, Raw), (json?.Kind, json?.ConfigJson));
        // A Wi-Fi QR payload and plain words are not importable and give null.
        Assert.Null(await UniversalImport.TryImportAsync("WIFI:T:WPA;S:Example;P:fictional;;"));
        Assert.Null(await UniversalImport.TryImportAsync("just some words"));
    }

    [Fact]
    public async Task AddressIsFetchedAsAForeignConfigWithItsSource()
    {
        const string url = "https://example.test/qr-subscription";
        var served = new Served(_ => Served.Text(Raw));
        var remote = await UniversalImport.TryImportAsync(url, http: new HttpClient(served));
        Assert.Equal((ImportKind.ForeignConfig, Raw, url), (remote?.Kind, remote?.ConfigJson, remote?.SourceUrl));
        // Exactly one request was made, and it went to the given address unchanged.
        Assert.Equal(url, served.Requests.Single().RequestUri!.AbsoluteUri);
        // A body that cannot be read as a profile raises SubscriptionProfileException instead of
        // returning null.
        await Assert.ThrowsAsync<SubscriptionProfileException>(() => UniversalImport.TryImportAsync(url,
            http: new HttpClient(new Served(_ => Served.Bytes([0x7b, 0xff, 0x7d])))));
    }

    [Fact]
    public void FriendlyError_NamesTimeoutsAndServiceAccess_AndKeepsHowlsOwnSentence()
    {
        // A cancellation whose inner exception is a timeout is described as a timeout, while the
        // technical text keeps the inner type's name.
        var timeout = new TaskCanceledException("t", new TimeoutException());
        Assert.Equal(Loc.T("err_friendly_timeout"), FriendlyError.Describe(timeout));
        Assert.Equal(Loc.T("health_detail_service_access"), FriendlyError.Describe(new ServiceAccessException()));
        Assert.Equal(Loc.T("sub_empty_confirmed"), FriendlyError.Describe(new NoActiveSubscriptionException()));
        Assert.Contains("System.TimeoutException", FriendlyError.Technical(timeout));
    }

    [Fact]
    public void DomainSanitizer_KeepsOnlyRecognizedDomainsOnce()
    {
        var input = "https://www.Example.com:443/path?x=1\n example.com, EXAMPLE.com;пример.рф\r\nnot a domain\n1.2.3.4\n-bad-.com\n*.wild.org";
        // URLs shrink to their lowercased host, and repeats of example.com collapse to one. The
        // Cyrillic domain becomes punycode and the wildcard prefix is dropped, while the IP
        // address, the malformed label and plain words are discarded.
        Assert.Equal(["www.example.com", "example.com", "xn--e1afmkfd.xn--p1ai", "wild.org"], DomainSanitizer.Parse(input));
    }

    [Fact]
    public async Task ExitIpLookup_ReadsTheServedAnswer_AndNothingFromABadOne()
    {
        var served = new Served(_ => Served.Text("""{"ip":"203.0.113.17","country":"Netherlands"}"""));
        Assert.Equal(new ExitIp("203.0.113.17", "Netherlands"), await ExitIpLookup.LookupAsync(served, default));
        // The lookup requests exactly Branding.ExitIpUrl.
        Assert.Equal(Branding.ExitIpUrl, served.Requests.Single().RequestUri!.AbsoluteUri);
        // An error status with a non-JSON body gives null instead of throwing.
        Assert.Null(await ExitIpLookup.LookupAsync(new Served(_ => Served.Text("<html>", HttpStatusCode.BadGateway)), default));
    }
}
