/*
 * An HttpMessageHandler that records each request and synchronously returns whatever the test's
 * function answers.
 */
using System.Net;

namespace Howl.Core.Tests;

/// <summary>Answers HTTP requests from the test itself: no request leaves the machine.</summary>
sealed class Served(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Requests are kept in send order, so a test can inspect the headers of the first one.
    /// </summary>
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        return Task.FromResult(answer(request));
    }

    /// <summary>
    /// Text and Bytes build responses for the answer function, with OK as the default status.
    /// </summary>
    public static HttpResponseMessage Text(string body, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(body) };

    public static HttpResponseMessage Bytes(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
}
