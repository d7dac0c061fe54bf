/*
 * Static helpers that process a whole buffer in place: low-pass, high-pass, notch and peaking
 * biquad filters, plus dithered requantization to a given bit depth. Each filter helper builds a
 * fresh NAudio BiQuadFilter on every call, so the filter state starts from rest and does not carry
 * over from one buffer to the next. Samples pass through float on the way, so results have single
 * precision. Every helper returns true.
 */
using System;
using NAudio.Wave;
using NAudio.Dsp;

namespace Earful
{
    class AudioTools
    {
        /// <summary>
        /// freq is the sample rate in hertz and cutoff the corner frequency; the filter's Q is
        /// fixed at 1.
        /// </summary>
        public static bool LPFilter(ref double[] L, int freq, int cutoff)
        {
            BiQuadFilter filter = BiQuadFilter.LowPassFilter(freq, cutoff, 1);

            for (int i = 0; i < L.Length; i++)
                L[i] = filter.Transform((float)L[i]);

            return true;
        }
        public static bool HPFilter(ref double[] L, int freq, int cutoff)
        {
            BiQuadFilter filter = BiQuadFilter.HighPassFilter(freq, cutoff, 1);

            for (int i = 0; i < L.Length; i++)
                L[i] = filter.Transform((float)L[i]);

            return true;
        }
        public static bool NotchFilter(ref double[] L, int freq, double center, double q)
        {
            BiQuadFilter filter = BiQuadFilter.NotchFilter(freq, (float)center, (float)q);

            for (int i = 0; i < L.Length; i++)
                L[i] = filter.Transform((float)L[i]);

            return true;
        }

        // Q is 1/bandwidth in octaves
        // octaves = 2 * Q ^ 2 + 1 / (2 * Q ^ 2 );
        // bandwidth = log2((2q2+1)/(2q2) + sqrt(((2q2 + 1) ^ 2) / ((2q2) ^ 2) - 1))
        public static bool PeakFilter(ref double[] L, int freq, double center, double q, double db)
        {
            BiQuadFilter filter = BiQuadFilter.PeakingEQ(freq, (float)center, (float)q, (float)db);

            for (int i = 0; i < L.Length; i++)
                L[i] = filter.Transform((float)L[i]);

            return true;
        }
        /// <summary>
        /// Shared by both dither overloads and seeded from the tick count, so each run draws a
        /// different sequence.
        /// </summary>
        static Random rand = new Random(Environment.TickCount);
        /// <summary>
        /// Scales each sample to just under the integer range, adds dither, rounds, and scales
        /// back. The difference of two uniform draws from [0,1) lies in (-1,1) with a triangular
        /// distribution. Example: bits 16 gives scale 32766, so 1.0 becomes round(32766 + d) /
        /// 32768, about 0.99994, which stays inside ±1.
        /// </summary>
        public static bool AddTDPFDither(ref double[] L, int bits)
        {
            double scale = Math.Pow(2.0, bits - 1.0) - 2.0;
            for (int i = 0; i < L.Length; i++)
            {
                double dither = rand.NextDouble() - rand.NextDouble();

                L[i] = (Math.Round(L[i] * scale + dither)) / (scale + 2.0);
            }
            return true;
        }
        /// <summary>
        /// Float overload that processes only the first len elements of L.
        /// </summary>
        public static bool AddTDPFDither(float[] L, int bits, int len)
        {
            double scale = Math.Pow(2.0, bits - 1) - 2.0;
            for (int i = 0; i < len; i++)
            {
                double dither = rand.NextDouble() - rand.NextDouble();

                L[i] = (float)((Math.Round(L[i] * scale + dither)) / (scale + 2.0));
            }
            return true;
        }
    }
}
