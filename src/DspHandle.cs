/*
 * Wraps the native pitch library. NativeDsp creates one native processor for a sample rate and
 * channel count, reads its latency once, and checks frame counts before each process call.
 * DspHandle owns the native pointer and releases it through the destroy export when disposed or
 * finalized, so Dispose and garbage collection both free it exactly once.
 */
using System.Runtime.InteropServices;

namespace PitchChanger;

public sealed class DspHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
{
    /// <summary>
    /// True means this handle owns the pointer and must release it.
    /// </summary>
    public DspHandle() : base(true) { }

    protected override bool ReleaseHandle()
    {
        NativeDsp.Destroy(handle);
        return true;
    }
}

public sealed class NativeDsp : IDisposable
{
    readonly DspHandle handle;
    public int Latency { get; }
    public int Channels { get; }

    public NativeDsp(int rate, int channels)
    {
        Channels = channels;
        handle = Create(rate, channels);
        // The base class treats 0 or -1 from create as invalid.
        if (handle.IsInvalid) throw new InvalidOperationException("The pitch processor could not start with this audio format.");
        Latency = GetLatency(handle);
    }

    public void Process(float[] input, float[] output, int frames, double pitch, bool bypass, float gain)
    {
        // Frames, not samples: a 2048-sample stereo buffer allows at most 1024 frames.
        if (frames < 0 || frames > input.Length / Channels || frames > output.Length / Channels)
            throw new ArgumentOutOfRangeException(nameof(frames));
        // Any nonzero native result is treated as failure.
        if (ProcessNative(handle, input, output, frames, pitch, bypass ? 1 : 0, gain) != 0)
            throw new InvalidOperationException("The pitch processor stopped. Restart playback.");
    }

    public void Dispose() => handle.Dispose();

    [DllImport("PitchDsp.dll", EntryPoint = "pc_create", CallingConvention = CallingConvention.Cdecl)]
    static extern DspHandle Create(int rate, int channels);
    [DllImport("PitchDsp.dll", EntryPoint = "pc_destroy", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void Destroy(IntPtr handle);
    [DllImport("PitchDsp.dll", EntryPoint = "pc_latency", CallingConvention = CallingConvention.Cdecl)]
    static extern int GetLatency(DspHandle handle);
    [DllImport("PitchDsp.dll", EntryPoint = "pc_process", CallingConvention = CallingConvention.Cdecl)]
    static extern int ProcessNative(DspHandle handle, float[] input, float[] output, int frames, double pitch, int bypass, float gain);
}
