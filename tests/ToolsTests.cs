/*
 * Checks AudioTools filters and dither and the AudioWriter WAV output against generated data. Each
 * filter runs on a one-second 44.1 kHz unit sine and is judged by the tone's level in the second
 * half of the output. Dither is checked against an 8-bit grid on seeded random input, and the
 * written WAV is read back with NAudio's WaveFileReader.
 */
using System;
using System.IO;
using System.Linq;
using NAudio.Wave;
using Xunit;

namespace Earful.Tests
{
    public class ToolsTests
    {
        const int Rate = 44100;

        static double[] Tone(double freq)
        {
            // 44100 samples, one second of a unit-amplitude sine.
            return Enumerable.Range(0, Rate).Select(i => Math.Sin(2 * Math.PI * freq * i / Rate)).ToArray();
        }

        // The tone's level after the filter, once it has settled.
        static double After(Func<double[], double[]> filter, double freq)
        {
            // Cast to float for Signal.Level. The 0.5–1.0 s window leaves out the filter's
            // start-up transient.
            float[] x = filter(Tone(freq)).Select(v => (float)v).ToArray();
            return Signal.Level(x, freq, 0.5, 1.0, Rate);
        }

        [Fact]
        public void FiltersChangeTheLevelOnTheirSideOfTheFrequency()
        {
            // Each filter works on the array in place through ref, so the lambdas return that same
            // array.
            Func<double[], double[]> low = x => { AudioTools.LPFilter(ref x, Rate, 1000); return x; };
            Func<double[], double[]> high = x => { AudioTools.HPFilter(ref x, Rate, 1000); return x; };
            Func<double[], double[]> notch = x => { AudioTools.NotchFilter(ref x, Rate, 1000, 1); return x; };
            Func<double[], double[]> peak = x => { AudioTools.PeakFilter(ref x, Rate, 1000, 1, 12); return x; };
            Func<double[], double[]> narrow = x => { AudioTools.PeakFilter(ref x, Rate, 1000, 4, 12); return x; };

            // Each filter is centred at 1000 Hz. At 200 and 5000 Hz, five times away, a pass side
            // keeps about 1 and a stop side falls below 0.1.
            Assert.Equal(1, After(low, 200), 1);
            Assert.True(After(low, 5000) < 0.1);
            Assert.Equal(1, After(high, 5000), 1);
            Assert.True(After(high, 200) < 0.1);
            Assert.True(After(notch, 1000) < 0.01);
            Assert.Equal(1, After(notch, 5000), 1);
            // +12 dB at the centre gives 10^(12/20) ≈ 3.98. At 8000 Hz, three octaves off, the
            // level is back to 1.
            Assert.Equal(Math.Pow(10, 12 / 20.0), After(peak, 1000), 1);
            Assert.Equal(1, After(peak, 8000), 1);
            // Q 4: a third of an octave off, little of the gain is left.
            Assert.Equal(1.4, After(narrow, 1250), 1);
        }

        [Fact]
        public void DitherQuantisesToTheBitDepthsGrid()
        {
            // Seed 1 makes the input repeatable. The values lie in [-0.9, 0.9).
            var random = new Random(1);
            double[] input = Enumerable.Range(0, 1000).Select(i => random.NextDouble() * 1.8 - 0.9).ToArray();
            double[] d = (double[])input.Clone();
            float[] f = input.Select(v => (float)v).ToArray();
            AudioTools.AddTDPFDither(ref d, 8);
            // The float overload takes a count: only the first 500 samples are dithered, and the
            // rest must come back unchanged.
            AudioTools.AddTDPFDither(f, 8, 500);

            for (int i = 0; i < input.Length; i++)
            {
                // 8 bits: steps of 1/128, from the input scaled by 126/128.
                Assert.Equal(Math.Round(d[i] * 128), d[i] * 128, 9);
                // For example, input 0.5 gives 0.5 × 126 = 63, so d[i] × 128 must be a whole
                // number from 61.5 to 64.5, that is 62, 63 or 64.
                Assert.InRange(d[i] * 128 - input[i] * 126, -1.5, 1.5);
                if (i < 500)
                {
                    Assert.Equal(Math.Round(f[i] * 128.0), f[i] * 128.0, 9);
                    Assert.InRange(f[i] * 128.0 - input[i] * 126, -1.5, 1.5);
                }
                else
                    Assert.Equal((float)input[i], f[i]);
            }
        }

        [Fact]
        public void WritesAMonoFloatWavFileThatReadsBackSampleForSample()
        {
            // 10000 samples of a 440 Hz unit sine, about 0.23 s.
            double[] x = Tone(440).Take(10000).ToArray();
            string path = Path.Combine(Path.GetTempPath(), "earful-" + Guid.NewGuid().ToString("N") + ".wav");
            AudioWriter.Write(x, Rate, path);

            using (var reader = new WaveFileReader(path))
            {
                Assert.Equal(WaveFormatEncoding.IeeeFloat, reader.WaveFormat.Encoding);
                Assert.Equal(1, reader.WaveFormat.Channels);
                Assert.Equal(Rate, reader.WaveFormat.SampleRate);
                Assert.Equal(x.Length, reader.SampleCount);
                // One spare slot, so Read must stop at the end of the data and return exactly
                // x.Length samples.
                var back = new float[x.Length + 1];
                Assert.Equal(x.Length, reader.ToSampleProvider().Read(back, 0, back.Length));
                // Each sample must equal the double cast to float, so the file holds 32-bit floats
                // with no further rounding.
                for (int i = 0; i < x.Length; i++)
                    Assert.Equal((float)x[i], back[i]);
            }
            File.Delete(path);
        }
    }
}
