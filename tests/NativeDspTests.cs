/*
 * Checks the native pitch processor's guards on format, pitch and frame count, and that its output
 * doesn't depend on how the input is cut into blocks.
 */
using PitchChanger;
using Xunit;

public class NativeDspTests
{
    [Fact]
    public void RefusesAFormatItCannotTake()
    {
        var error = Assert.Throws<InvalidOperationException>(() => new NativeDsp(48000, 3));
        Assert.Equal("The pitch processor could not start with this audio format.", error.Message);
        // A sample rate of zero is refused too.
        Assert.Throws<InvalidOperationException>(() => new NativeDsp(0, 2));
    }

    [Fact]
    public void StopsOnAPitchThatIsNotANumber()
    {
        using var dsp = new NativeDsp(48000, 2);
        // 960 floats hold 480 stereo frames; ToArray gives the output its own array.
        var buffer = new float[960];
        var error = Assert.Throws<InvalidOperationException>(() => dsp.Process(buffer, buffer.ToArray(), 480, double.NaN, false, 1));
        Assert.Equal("The pitch processor stopped. Restart playback.", error.Message);
        // 481 frames need more than the 960 floats given, so the count is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => dsp.Process(buffer, buffer.ToArray(), 481, 0, false, 1));
    }

    [Fact]
    public void BlocksOfAnySizeGiveTheSameStream()
    {
        // One second of stereo at 48000 Hz, made of two sines.
        var input = new float[48000 * 2];
        for (var i = 0; i < input.Length; i++) input[i] = (float)(0.2 * Math.Sin(i * 0.037) + 0.1 * Math.Sin(i * 0.0051));
        float[] Run(int block)
        {
            using var dsp = new NativeDsp(48000, 2);
            var output = new float[input.Length];
            var part = new float[block * 2];
            var result = new float[block * 2];
            // Steps are counted in floats, two per frame.
            for (var start = 0; start < input.Length; start += block * 2)
            {
                // The last block is shorter: 48000 frames in blocks of 333 leave 48 frames after
                // 144 full ones.
                var frames = Math.Min(block, (input.Length - start) / 2);
                Array.Copy(input, start, part, 0, frames * 2);
                dsp.Process(part, result, frames, 5, false, 0.8f);
                Array.Copy(result, 0, output, start, frames * 2);
            }
            return output;
        }
        // Each run starts a fresh processor, and neither block size divides the other.
        Assert.Equal(Run(2048), Run(333));
    }
}
