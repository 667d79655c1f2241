using System.Net;
using System.Net.Http;
using System.Text;

namespace DeskPals.App.Util;

/// <summary>
/// Answers every request with whatever the test hands it and remembers what was
/// asked, so a test can talk to a service with no network and no key.
/// </summary>
internal sealed class StubServer : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, string, (int Status, string Body)> _answer;

    public StubServer(Func<HttpRequestMessage, string, (int Status, string Body)> answer)
    {
        _answer = answer;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before answering, and it is empty when there is no content, so the
        // answer never sees null.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        var (status, text) = _answer(request, body);
        // Whatever the status, the body is sent as UTF-8 JSON.
        return new HttpResponseMessage((HttpStatusCode)status)
        {
            Content = new StringContent(text, Encoding.UTF8, "application/json")
        };
    }
}
