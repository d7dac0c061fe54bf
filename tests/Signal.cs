using System;
using System.IO;
using System.Linq;
using NAudio.Wave;

namespace Earful.Tests
{
    // What the winmm stand-in recorded, and measures of a signal; times are in seconds.
    static class Signal
    {
        public const int Rate = 44100;

        // A new folder for the stand-in's recordings.
        public static string Record()
        {
            string dir = Path.Combine(Path.GetTempPath(), "earful-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("WINMM_OUT", dir);
            return dir;
        }

        // One channel (0 left, 1 right) of a device's 32-bit float stereo recording.
        public static float[] Recorded(string dir, int device, int channel = 0)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(dir, "device" + device + ".raw"));
            var samples = new float[bytes.Length / 8];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = BitConverter.ToSingle(bytes, i * 8 + channel * 4);
            return samples;
        }

        public static string Driver(int device)
        {
            return "[DS]" + WaveOut.GetCapabilities(device).ProductGuid;
        }

        static float[] Part(float[] x, double from, double to, int rate)
        {
            if (to * rate > x.Length)
                throw new ArgumentException("the signal ends at " + (double)x.Length / rate + " s");
            return x.Skip((int)(from * rate)).Take((int)((to - from) * rate)).ToArray();
        }

        public static double Peak(float[] x, double from, double to, int rate = Rate)
        {
            return Part(x, from, to, rate).Max(v => Math.Abs(v));
        }

        // Rising zero crossings a second.
        public static double Hz(float[] x, double from, double to, int rate = Rate)
        {
            float[] p = Part(x, from, to, rate);
            return Enumerable.Range(1, p.Length - 1).Count(i => p[i - 1] <= 0 && p[i] > 0) / (to - from);
        }

        // The amplitude of the sine at freq in the part (a single DFT bin).
        public static double Level(float[] x, double freq, double from, double to, int rate = Rate)
        {
            float[] p = Part(x, from, to, rate);
            double re = 0, im = 0, w = 2 * Math.PI * freq / rate;
            for (int i = 0; i < p.Length; i++)
            {
                re += p[i] * Math.Cos(w * i);
                im += p[i] * Math.Sin(w * i);
            }
            return 2 * Math.Sqrt(re * re + im * im) / p.Length;
        }

        // Energy in the band from lowHz to highHz, from bins 5 Hz apart.
        public static double Band(float[] x, int lowHz, int highHz, double from, double to, int rate = Rate)
        {
            double sum = 0;
            for (int f = lowHz; f <= highHz; f += 5)
                sum += Math.Pow(Level(x, f, from, to, rate), 2);
            return sum;
        }
    }
}
