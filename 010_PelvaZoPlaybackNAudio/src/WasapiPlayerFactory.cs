using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace PelvaZo.Playback.NAudio;

/// <summary>
/// Creates the WASAPI output the settings describe: the chosen device (the default one when none
/// is chosen or it is gone), shared or exclusive, with the desired latency.
/// </summary>
public sealed class WasapiPlayerFactory(AudioOutputSettings settings) : IWavePlayerFactory
{
    public IWavePlayer Create()
    {
        var mode = settings.Exclusive ? AudioClientShareMode.Exclusive : AudioClientShareMode.Shared;
        if (!string.IsNullOrEmpty(settings.DeviceId))
        {
            using var enumerator = new MMDeviceEnumerator();
            try
            {
                return new WasapiOut(enumerator.GetDevice(settings.DeviceId), mode, true, settings.DesiredLatency);
            }
            catch (COMException)
            {
                // The saved device was unplugged or removed; the default device plays instead.
            }
        }

        return new WasapiOut(mode, settings.DesiredLatency);
    }
}
