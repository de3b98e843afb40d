namespace PelvaZo.Services.Connectors;

/// <summary>
/// The local address Spotify's sign-in redirects back to.
/// </summary>
public static class SpotifyAuthListener
{
    /// <summary>The loopback callback on the given port, e.g. "http://127.0.0.1:8182/spotify-callback/".</summary>
    public static string BuildRedirectUri(int port) => $"http://127.0.0.1:{port}/spotify-callback/";
}
