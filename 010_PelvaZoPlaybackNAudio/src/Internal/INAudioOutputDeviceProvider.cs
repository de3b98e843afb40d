/*
 * Lists the active audio output endpoints through the Windows Core Audio MMDeviceEnumerator and
 * turns each one into an AudioOutputDevice holding its ID and friendly name. The public
 * INAudioOutputDeviceProvider interface gives the same kind of list through GetDevices.
 */
using PelvaZo.Domain.Models;
using NAudio.CoreAudioApi;

namespace PelvaZo.Playback.NAudio.Internal
{
    internal interface INAudioDeviceEnumerator
    {
        IReadOnlyList<AudioOutputDevice> GetActiveRenderDevices();
    }

    internal sealed class NAudioDeviceEnumerator : INAudioDeviceEnumerator
    {
        public IReadOnlyList<AudioOutputDevice> GetActiveRenderDevices()
        {
            // The enumerator is disposed when the method returns, so ToArray collects the results
            // before that happens and no lazy query outlives it.
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .Select(static device => new AudioOutputDevice(device.ID, device.FriendlyName))
                .ToArray();
        }
    }
}

namespace PelvaZo.Playback.NAudio
{
    public interface INAudioOutputDeviceProvider
    {
        IReadOnlyList<AudioOutputDevice> GetDevices();
    }
}
