/*
 * Holds audio output choices: an id-and-name device record plus mutable output settings with
 * preset defaults.
 */
namespace PelvaZo.Playback.NAudio;

public sealed record AudioOutputDevice(string Id, string Name);

public class AudioOutputSettings
{
    public string? DeviceId { get; set; }
    public bool Exclusive { get; set; }
    public int DesiredLatency { get; set; } = 300;
    public int NumberOfBuffers { get; set; } = 3;
    /// <summary>
    /// Channels has no initializer, so it starts at zero unless set.
    /// </summary>
    public int Channels { get; set; }
}
