/*
 * Declares a contract for getting an NAudio IWavePlayer through a parameterless Create call.
 */
using NAudio.Wave;

namespace PelvaZo.Playback.NAudio;

public interface IWavePlayerFactory
{
    IWavePlayer Create();
}
