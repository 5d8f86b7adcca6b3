using NAudio.CoreAudioApi;

namespace PitchChanger;

/// <summary>
/// WASAPI capture with a 100 ms event-driven buffer that adds the loopback flag, recording what the
/// given render device plays.
/// </summary>
public sealed class LiveLoopbackCapture : WasapiCapture
{
    public LiveLoopbackCapture(MMDevice device) : base(device, true, 100) { }
    protected override AudioClientStreamFlags GetAudioClientStreamFlags()
        => base.GetAudioClientStreamFlags() | AudioClientStreamFlags.Loopback;
}
