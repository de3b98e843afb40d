/*
 * Fake HTTP handler that passes each request to the supplied respond function and logs its method,
 * path with query, and body text, so client tests can script server answers and inspect what was
 * sent.
 */
using System.Net;
using System.Net.Http.Json;

namespace PelvaZo.Tests.Client;

/// <summary>Answers a RemoteClient's requests in-process and records what was sent.</summary>
internal sealed class RecordingHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<(HttpMethod Method, string PathAndQuery, string? Body)> Requests { get; } = new();

    public static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = JsonContent.Create(value) };

    public Remote.Client.RemoteClient Client()
        => new(new HttpClient(this) { BaseAddress = new Uri("http://127.0.0.1:5734") });

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before responding, so it is captured whatever the respond function
        // does; a request without content is logged as null.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        // The lock keeps concurrent sends from corrupting the shared list.
        lock (Requests) Requests.Add((request.Method, request.RequestUri!.PathAndQuery, body));
        return respond(request);
    }
}
