/*
 * Runs a live end-to-end check of the Windows route. A quiet 440 Hz tone is rendered to the device
 * given by inputId while AudioEngine runs between inputId and outputId at zero volume. Pitch steps
 * through four values while counters and the input peak are polled. Any engine stop, tone failure,
 * low throughput, underrun or dropped buffer throws, and a stop and restart must capture audio
 * again before the PASS report is written.
 */
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace PitchChanger;

public static class RoutingProbe
{
    public static void Run(string reportPath, string inputId, string outputId)
    {
        using var enumerator = new MMDeviceEnumerator();
        using var input = enumerator.GetDevice(inputId);
        using var output = enumerator.GetDevice(outputId);
        // Refuses to run unless the input device's friendly name matches the expected virtual
        // cable endpoint, so the test tone is not sent to another device.
        if (!input.FriendlyName.StartsWith("CABLE Input",
                StringComparison.OrdinalIgnoreCase) ||
            !input.FriendlyName.Contains("VB-Audio",
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "The test must target the verified VB-CABLE input.");
        if (inputId == outputId)
            throw new InvalidOperationException(
                "The route must end at a different output.");

        using var engine = new AudioEngine();
        engine.Controls.Volume = 0;
        using var tone = new WasapiOut(input, AudioClientShareMode.Shared, true, 40);
        var signal = new SignalGenerator(48000, 2)
        {
            Type = SignalGeneratorType.Sin,
            Frequency = 440,
            Gain = 0.015
        };
        tone.Init(new SampleToWaveProvider(signal));
        string? toneFailure = null;
        // PlaybackStopped can be raised on another thread, so the message is published with
        // Volatile.Write and read with Volatile.Read in the polling loop.
        tone.PlaybackStopped += (_, args) =>
        {
            if (args.Exception != null)
                Volatile.Write(ref toneFailure, args.Exception.Message);
        };
        // The engine is started before the tone plays, so capture is already running when the
        // signal arrives.
        engine.StartWindows(inputId, outputId);
        tone.Play();

        // Exercise real pitch changes while the actual Windows input and
        // output devices are open. Playback volume remains zero.
        var observations = new List<string>();
        var peak = 0f;
        // Each pitch value runs for 50 ticks of 100 ms, 5 seconds each and about 20 seconds in
        // total, with both failure sources checked on every tick.
        foreach (var pitch in new[] { 0.0, -2, 2, 1 })
        {
            engine.Controls.Pitch = pitch;
            for (var tick = 0; tick < 50; tick++)
            {
                Thread.Sleep(100);
                if (engine.HasEnded)
                    throw new InvalidOperationException(
                        "The Windows audio route stopped: " + engine.EndReason);
                if (Volatile.Read(ref toneFailure) != null)
                    throw new InvalidOperationException(
                        "The test source stopped: " + toneFailure);
                peak = Math.Max(peak, engine.InputPeak);
            }
            observations.Add($"Pitch {pitch:+0;-0;0}: incoming frames={engine.CapturedFrames}, processed frames={engine.FramesProduced}, refills={engine.Underruns}, backlog resets={engine.DroppedBuffers}");
        }

        // Requires at least 720000 captured and processed frames and a peak of at least 0.001. The
        // tone gain is 0.015, so a peak below 0.001 means the signal did not arrive.
        if (engine.CapturedFrames < 720000 || engine.FramesProduced < 720000 || peak < .001)
            throw new InvalidOperationException("The virtual route did not receive and process the test signal.");
        if (engine.DroppedBuffers != 0 || engine.Underruns != 0)
            throw new InvalidOperationException(
                "The route was not steady: " + string.Join("; ", observations));
        tone.Stop();

        // Stopping and then calling StartWindows again on the same engine checks restart. The
        // 1.2-second wait must yield at least 24000 captured frames.
        engine.Stop();
        engine.StartWindows(inputId, outputId);
        tone.Play();
        Thread.Sleep(1200);
        if (engine.HasEnded || engine.CapturedFrames < 24000)
            throw new InvalidOperationException(
                "The Windows route failed to restart cleanly.");
        tone.Stop();
        engine.Stop();
        File.WriteAllText(reportPath,
            "PASS: actual Windows route for 20 seconds at 0, -2, +2, +1, followed by stop/restart.\n" +
            $"Input: {input.FriendlyName}\nOutput: {output.FriendlyName}\n" +
            $"Input format: {input.AudioClient.MixFormat}\nPeak input: {peak:0.0000}\n" +
            string.Join("\n", observations) +
            "\nThe test tone was sent to the virtual cable; the pitch changer's headphone output stayed at zero volume. No audio was saved and no Windows routing settings were changed. Listening quality and long-session drift still need real-use feedback.");
    }
}
