using PelvaZo.Playback.NAudio.Internal;

namespace PelvaZo.Playback.NAudio;

/// <summary>The active render devices, as the settings' output-device list shows them.</summary>
public sealed class NAudioOutputDeviceProvider : INAudioOutputDeviceProvider
{
    private readonly INAudioDeviceEnumerator _enumerator = new NAudioDeviceEnumerator();

    public IReadOnlyList<AudioOutputDevice> GetDevices() => _enumerator.GetActiveRenderDevices();
}
