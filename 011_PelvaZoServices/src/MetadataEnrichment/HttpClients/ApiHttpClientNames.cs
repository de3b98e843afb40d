namespace PelvaZo.Services.MetadataEnrichment.HttpClients;

/// <summary>
/// DI-registered <see cref="HttpClient"/> names for metadata provider adapters. API keys and other secrets
/// stay in each options type.
/// </summary>
public static class ApiHttpClientNames
{
    /// <summary>MusicBrainz Web Service 2.0 (JSON).</summary>
    public const string MusicBrainz = nameof(MusicBrainz);

    /// <summary>AcousticBrainz API base <c>https://acousticbrainz.org/api/v1</c>.</summary>
    public const string AcousticBrainz = nameof(AcousticBrainz);

    /// <summary>Last.fm JSON API (<c>track.getInfo</c> and related).</summary>
    public const string LastFm = nameof(LastFm);

    /// <summary>Last.fm write calls (authenticated POST) whose response body alone decides rate limits.</summary>
    public const string LastFmScrobbling = nameof(LastFmScrobbling);

    /// <summary>Genius official API v1.</summary>
    public const string Genius = nameof(Genius);

    /// <summary>Discogs API v2.</summary>
    public const string Discogs = nameof(Discogs);

    /// <summary>AcoustID API v2 lookup.</summary>
    public const string AcoustId = nameof(AcoustId);

    /// <summary>TheAudioDB v1.</summary>
    public const string TheAudioDb = nameof(TheAudioDb);

    /// <summary>Remote PelvaZo API update manifest / catalog.</summary>
    public const string PelvaZoUpdateApi = nameof(PelvaZoUpdateApi);

    /// <summary>Ollama chat completions.</summary>
    public const string Ollama = nameof(Ollama);

    /// <summary>Anthropic Messages API.</summary>
    public const string Anthropic = nameof(Anthropic);

    /// <summary>Google Gemini generateContent API.</summary>
    public const string Gemini = nameof(Gemini);

    /// <summary>Spotify Web API for access-token-backed audio features.</summary>
    public const string Spotify = nameof(Spotify);

    /// <summary>Spotify token endpoint, separated from the data API so retries and cancellation remain independent.</summary>
    public const string SpotifyAuth = nameof(SpotifyAuth);

    /// <summary>Opt-in OpenAI-compatible API for self-hosted servers and comparable external services.</summary>
    public const string OpenAiCompatible = nameof(OpenAiCompatible);
}
