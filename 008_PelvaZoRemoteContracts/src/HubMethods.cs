#region snippet_HubMethods
namespace PelvaZo.Remote.Contracts;

/// <summary>
/// The stable SignalR event names for the hub at <see cref="RemoteRoutes.HubPath"/>.
/// </summary>
public static class HubMethods
{
    /// <summary>The playback snapshot changed (track, position, repeat, shuffle, auto-advance, or autoplay).</summary>
    public const string PlaybackChanged = "PlaybackChanged";

    /// <summary>The current track's metadata changed.</summary>
    public const string TrackChanged = "TrackChanged";

    /// <summary>The device's pairing secret was rotated.</summary>
    public const string PairingRotated = "PairingRotated";

    /// <summary>The device was remotely jailed/revoked.</summary>
    public const string Revoked = "Revoked";

    /// <summary>Library scan progress.</summary>
    public const string LibraryScanProgress = "LibraryScanProgress";

    /// <summary>A playlist in the library changed.</summary>
    public const string PlaylistChanged = "PlaylistChanged";

    /// <summary>Playback moved to or from this device.</summary>
    public const string PlaybackMoved = "PlaybackMoved";

    /// <summary>This device's session changed.</summary>
    public const string SessionChanged = "SessionChanged";
}
#endregion
