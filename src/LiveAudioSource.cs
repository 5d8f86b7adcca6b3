/*
 * Passes audio from the capture thread to the output thread through a one-second byte queue, with
 * both sides under a single lock. To bound delay, if more than 250 ms is queued or a packet will
 * not fit, the queue is emptied and counted as a reset. Reads stay in priming, returning silence,
 * until at least 80 ms is queued, and a running stream that runs dry is counted as an underrun.
 * Read always fills the whole request, so the output never sees the stream end.
 */
using NAudio.Wave;

namespace PitchChanger;

public sealed class LiveAudioSource : ISampleProvider
{
    readonly BufferedWaveProvider queue;
    readonly ISampleProvider samples;
    readonly object gate = new();
    bool priming = true;
    bool hasRun;
    int resets;
    int underruns;
    long capturedFrames;
    float peak;

    public WaveFormat WaveFormat => samples.WaveFormat;
    public int Resets { get { lock (gate) return resets; } }
    public int Underruns { get { lock (gate) return underruns; } }
    public long CapturedFrames { get { lock (gate) return capturedFrames; } }
    public float Peak { get { lock (gate) return peak; } }
    public bool IsPriming { get { lock (gate) return priming; } }

    public LiveAudioSource(WaveFormat format)
    {
        queue = new(format)
        {
            BufferDuration = TimeSpan.FromSeconds(1),
            ReadFully = false
        };
        samples = queue.ToSampleProvider();
    }

    public void Add(byte[] bytes, int count)
    {
        lock (gate)
        {
            if (count < 0 || count > bytes.Length || count % queue.WaveFormat.BlockAlign != 0)
                throw new ArgumentException("Incomplete incoming audio frame.");
            // Dropping everything restarts priming, trading a gap for lower delay.
            if (queue.BufferedDuration.TotalMilliseconds > 250 || count > queue.BufferLength - queue.BufferedBytes)
            {
                queue.ClearBuffer();
                priming = true;
                resets++;
            }
            if (count > queue.BufferLength)
                throw new InvalidOperationException("Incoming audio packet is too large.");
            queue.AddSamples(bytes, 0, count);
            capturedFrames += count / queue.WaveFormat.BlockAlign;
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (gate)
        {
            // Bytes needed for the request: 960 float samples in stereo is 480 frames, times 8
            // bytes per frame, giving 3840 bytes.
            var needed = count / WaveFormat.Channels * queue.WaveFormat.BlockAlign;
            if ((priming && queue.BufferedDuration.TotalMilliseconds < 80) || queue.BufferedBytes < needed)
            {
                // Counted only after playback has run and was not already priming.
                if (!priming && hasRun) underruns++;
                priming = true;
                peak = 0;
                for (var i = 0; i < count; i++) buffer[offset + i] = 0;
                return count;
            }
            priming = false;
            hasRun = true;
            var read = samples.Read(buffer, offset, count);
            peak = 0;
            for (var i = 0; i < read; i++) peak = Math.Max(peak, MathF.Abs(buffer[offset + i]));
            // Any shortfall is zero-filled so count is always returned.
            for (var i = read; i < count; i++) buffer[offset + i] = 0;
            return count;
        }
    }
}
