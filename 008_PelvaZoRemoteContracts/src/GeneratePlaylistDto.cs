using System.Text.Json.Serialization;

namespace PelvaZo.Remote.Contracts;

/// <summary>
/// Phone → desktop request to enqueue (or extend the queue with) a generated playlist.
/// </summary>
/// <remarks>
/// <c>TopUp == false</c> replaces the queue with the generated tracks. When <c>true</c>, the generated
/// tracks are meant to extend the current queue instead.
/// </remarks>
public sealed record GeneratePlaylistDto(bool TopUp = false);
