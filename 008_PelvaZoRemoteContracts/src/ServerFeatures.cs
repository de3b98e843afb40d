namespace PelvaZo.Remote.Contracts;

/// <summary>
/// Capability flags advertised by <c>GET /info</c>, so a client
/// can gate behavior against what this server actually does rather than
/// inferring it from the build's version.
/// </summary>
public static class ServerFeatures
{
	/// <summary>Whether the server accepts and emits the constraint-based
	/// playlist tag predicates.</summary>
	public const string PlaylistTagConstraints = "playlist-tag-constraints";
}
