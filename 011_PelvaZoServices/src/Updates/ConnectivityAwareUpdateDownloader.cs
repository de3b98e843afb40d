/*
 * Implements Velopack's file-downloader contract on top of HttpClients from the injected factory,
 * so update downloads stop when PelvaZo decides it is offline. Each call opens its own
 * UpdateRequestScope, which combines the operation token, a timeout and connectivity into one
 * token that governs the send and the body read. All three download methods follow the same order:
 * check the scope, arm the timeout, build client and request, check again, send, require a success
 * status, read, and check once more. DownloadFile also links the caller's token, streams to disk
 * with progress reports, and removes the partial file on failure.
 */
using System.Net.Http;
using PelvaZo.Domain.Interfaces;
using Velopack.Sources;
using VelopackDownloader = Velopack.Sources.IFileDownloader;

namespace PelvaZo.Services.Updates;

/// <summary>
/// Velopack's built-in downloaders use the default timeout and have no way to
/// observe PelvaZo's connectivity decision. Keep all cancellation inside the
/// shared prepared request lifecycle.
/// </summary>
public sealed class ConnectivityAwareUpdateDownloader(
    IHttpClientFactory httpClientFactory,
    IConnectivityService connectivity,
    CancellationToken operationToken = default) : VelopackDownloader
{
    private readonly IHttpClientFactory httpClientFactory = httpClientFactory;
    private readonly IConnectivityService connectivity = connectivity;
    private readonly CancellationToken operationToken = operationToken;

    public async Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers = null, double timeout = 30.0)
    {
        // Each call gets its own scope, so its timeout and offline cancellation never affect
        // another download.
        using var updateScope = new UpdateRequestScope(connectivity, operationToken);
        updateScope.ThrowIfCancellationRequested();
        // The timeout is read as minutes, so the default 30.0 arms a 30-minute cancellation, the
        // same span given to HttpClient.Timeout.
        updateScope.CancelAfter(TimeSpan.FromMinutes(timeout));

        using var client = CreateClient(timeout);
        using var request = CreateRequest(url, headers);
        // Checked again because connectivity may have dropped while the client and request were
        // being built.
        updateScope.ThrowIfCancellationRequested();

        // ResponseHeadersRead returns once headers arrive, so the body read below is also bound to
        // the scope token.
        using var response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            updateScope.Token);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(updateScope.Token);
        // A final check fails the call if the device went offline during the read, even when the
        // read itself completed.
        updateScope.ThrowIfCancellationRequested();
        return bytes;
    }

    public async Task<string> DownloadString(string url, IDictionary<string, string>? headers = null, double timeout = 30.0)
    {
        using var updateScope = new UpdateRequestScope(connectivity, operationToken);
        updateScope.ThrowIfCancellationRequested();
        updateScope.CancelAfter(TimeSpan.FromMinutes(timeout));

        using var client = CreateClient(timeout);
        using var request = CreateRequest(url, headers);
        updateScope.ThrowIfCancellationRequested();

        using var response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            updateScope.Token);
        response.EnsureSuccessStatusCode();
        var value = await response.Content.ReadAsStringAsync(updateScope.Token);
        updateScope.ThrowIfCancellationRequested();
        return value;
    }

    public async Task DownloadFile(
        string url,
        string targetFile,
        Action<int>? progress = null,
        IDictionary<string, string>? headers = null,
        double timeout = 30.0,
        CancellationToken cancelToken = default)
    {
        // The caller's token and the operation token are joined here, so either one can cancel
        // this file, while the byte and string methods honour only the operation token.
        using var callerLinked = CancellationTokenSource.CreateLinkedTokenSource(
            operationToken,
            cancelToken);
        using var updateScope = new UpdateRequestScope(connectivity, callerLinked.Token);
        updateScope.ThrowIfCancellationRequested();
        updateScope.CancelAfter(TimeSpan.FromMinutes(timeout));

        using var client = CreateClient(timeout);
        using var request = CreateRequest(url, headers);
        updateScope.ThrowIfCancellationRequested();

        using var response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            updateScope.Token);
        response.EnsureSuccessStatusCode();

        await using var input = await response.Content.ReadAsStreamAsync(updateScope.Token);
        updateScope.ThrowIfCancellationRequested();

        var created = false;
        try
        {
            // FileMode.Create truncates an existing file, and FileShare.None keeps other readers
            // out until the stream closes.
            await using var output = new FileStream(
                targetFile,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                useAsync: true);
            // Set only after the stream opens, so the catch never deletes a file this call failed
            // to create.
            created = true;

            var buffer = new byte[81920];
            long written = 0;
            while (true)
            {
                var count = await input.ReadAsync(buffer.AsMemory(), updateScope.Token);
                if (count == 0)
                {
                    break;
                }

                await output.WriteAsync(buffer.AsMemory(0, count), updateScope.Token);
                written += count;

                // Progress is reported only when the server sends a positive Content-Length; for
                // example, 40,960 of 81,920 bytes reports 50, and Math.Min caps at 100 if more
                // bytes arrive than announced.
                if (response.Content.Headers.ContentLength is > 0)
                {
                    progress?.Invoke((int)Math.Min(
                        100,
                        written * 100 / response.Content.Headers.ContentLength.Value));
                }
            }

            updateScope.ThrowIfCancellationRequested();
            // Reported even when no length was known, so callers always see completion.
            progress?.Invoke(100);
        }
        catch
        {
            // The output stream was declared inside try, so it is already closed here and the
            // partial file can be deleted before the exception is rethrown.
            if (created)
            {
                File.Delete(targetFile);
            }
            throw;
        }
    }

    private HttpClient CreateClient(double timeout)
    {
        var client = httpClientFactory.CreateClient();
        client.Timeout = TimeSpan.FromMinutes(timeout);
        return client;
    }

    private static HttpRequestMessage CreateRequest(string url, IDictionary<string, string>? headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (headers is not null)
        {
            foreach (var (key, value) in headers)
            {
                // Header values are added without validation, and pairs the request headers refuse
                // are dropped silently.
                request.Headers.TryAddWithoutValidation(key, value);
            }
        }

        return request;
    }
}
