/*
 * Writes double samples to a mono 32-bit IEEE float WAV file at the given sample rate. The samples
 * are converted and written in blocks of 4096. The using block closes the file, which finishes its
 * header.
 */
using System;
using NAudio.Wave;
using NAudio.Dsp;

namespace Earful
{
    public class AudioWriter
    {
        public static void Write(double[] L, int freq, string fname)
        {
            WaveFormat format = WaveFormat.CreateIeeeFloatWaveFormat(freq, 1);

            using (WaveFileWriter writer = new WaveFileWriter(fname, format))
            {
                byte[] bytes = new byte[4096 * 4];
                float[] floats = new float[4096];
                for (int i = 0; i < L.Length; i += 4096)
                {
                    int len = 4096;
                    // The last block may be short: 10000 samples go out as 4096, 4096 and 1808.
                    if ((i + 4096) > L.Length)
                    {
                        len = L.Length - i;
                    }
                    for(int j = 0; j < len; j++)
                    {
                        floats[j] = (float)L[i + j];
                    }

                    Buffer.BlockCopy(floats, 0, bytes, 0, len * 4);
                    writer.Write(bytes, 0, len * 4);
                }
            }
        }
    }
}
