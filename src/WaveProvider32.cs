/*
 * Generates a test signal as a mono stream of 32-bit float samples, produced on demand when an
 * NAudio output calls Read. Each two-second cycle holds a silent stretch and a sounding stretch,
 * with a 1/20-second Hann crossfade at every edge; a generator marked as reference sounds during
 * the other stretch. The per-sample waveform comes from sampleFunc, such as a sine, band-filtered
 * white or pink noise, or three close tones, scaled by a linear volume. In equal-loudness mode
 * each new sounding stretch alternates between the test tone and a reference tone with its own
 * filters. SetNewParams retunes a running generator, and a named system semaphore makes sounding
 * generators in different processes take turns.
 */
using System;
using NAudio.Wave;
using NAudio.Dsp;
using NAudio.Wave.SampleProviders;
using System.Threading;

namespace Earful
{
    // In - Class to generate the proper waveform for the performed test
    // Out - a float buffer representing the desired waveform 

    public class WaveProvider32 : WaveStream
    {
        private WaveFormat waveFormat;

        /// <summary>
        /// Counts the bytes handed out by Read(byte[]); SetNewParams resets it.
        /// </summary>
        private long position;

        private int volIndex;
        /// <summary>
        /// Number of samples generated since the last SetNewParams. It drives both the waveform
        /// phase and the pulse cycle, and it only advances while sampleFunc is set.
        /// </summary>
        private int sampleCount;
        internal int sampleRate;

        private bool _mute;
        public bool mute
        {
            get { return _mute; }
            set {
                _mute = value;
            }
        }
        private int freq;

        /// <summary>
        /// Only the first window_size entries, which rise from 0 toward 1, are read as the
        /// crossfade gain.
        /// </summary>
        private float[] window;
        private int window_size;
        private int window_pos;
        /// <summary>
        /// True while a crossfade is running. old_freq, old_vol and old_rate describe the tone
        /// being faded out.
        /// </summary>
        private bool blend;
        private int old_freq;
        private double old_vol;
        private int old_rate;

        /// <summary>
        /// Spacing of the side tones in ThreeToneFunc, as a percentage of the centre frequency.
        /// </summary>
        public const double multiTonePercent = 5.9;
        /// <summary>
        /// Reference tone for equal-loudness mode. freq0 is nonzero exactly when equalLoudness is
        /// set.
        /// </summary>
        private int freq0;
        private double vol0;
        private bool equalLoudness;
        public event EventHandler OnClip;
        public event EventHandler OnUpdate;

        private int initial_delay;

        /// <summary>
        /// The arguments are this generator, 2π divided by the sample rate, the sample index, the
        /// rate, the frequency and a mute flag. Read scales the result by the volume, and a null
        /// value makes Read write zeros.
        /// </summary>
        public Func<WaveProvider32, double, int, int, int, bool,double> sampleFunc;
        /// <summary>
        /// Working set of five cascaded band-pass stages used by the noise functions.
        /// Equal-loudness mode switches it between the a set, at the reference frequency, and the b
        /// set, at the test frequency.
        /// </summary>
        private BiQuadFilter filter, filter1, filter2, filter3, filter4;
        private BiQuadFilter filtera, filter1a, filter2a, filter3a, filter4a;
        private BiQuadFilter filterb, filter1b, filter2b, filter3b, filter4b;
        public bool playing { get; set; } = true;
        private bool stopEvent = false;
        private SignalGenerator pinkGenerator;

        private int prev_pulse = 0;

        // Each end needs to check this to know their own duty cycle
        public bool bRef;

        public double toneOverlap = 0.5;

        /// <summary>
        /// When false, the tone sounds continuously and no semaphore turn is taken.
        /// </summary>
        public bool pulsed = true;

        private double volMultiplier = 1;

        private ManualResetEvent evStart = new ManualResetEvent(false);

        /// <summary>
        /// Standard normal source used by WhiteFunc.
        /// </summary>
        private MathNet.Numerics.Distributions.Normal normalDist = new MathNet.Numerics.Distributions.Normal();
        // How many players of this process sound: the first takes the named semaphore and the
        // last gives it back. Not a Mutex: the first buffers are read on the thread that starts
        // the output and the rest on the output's own thread.
        private static int sounding;
        private static Semaphore syncSemaphore = new Semaphore(1, 1, "Earful::Sync");
        private bool holding;
        /// <summary>
        /// The volume is stored before SetNewParams runs, so the first call sees a previous volume
        /// but a zero previous frequency, and no crossfade is armed.
        /// </summary>
        public WaveProvider32(int sampleR, int channels, ref double vol, int f, double noiseQ, int f0, double v0, bool bRef)
        {
            SetWaveFormat(sampleR, channels);
            this.position = 0;
            old_vol = 0;
            old_freq = 0;
            old_rate = 0;
            volMultiplier = vol;
            sampleRate = sampleR;
            blend = false;

            sampleFunc = SineFunc;

            referenceDevice = bRef;
            SetNewParams(sampleR, channels, ref vol, f,noiseQ,f0,v0);
        }

        /// <summary>
        /// Because phi is 2π divided by the rate, this computes sin(2π·freq·n/rate); at 48000 Hz a
        /// 1000 Hz cycle spans 48 samples.
        /// </summary>
        public static double SineFunc(WaveProvider32 w,double phi, int sample, int sampleRate, int freq, bool mute)
        {
            if (mute)
                return 0;
            return Math.Sin(phi * freq * sample);          
        }

        /// <summary>
        /// Normal draws, shifted and scaled, pass through the five band-pass stages, with a gain of
        /// 4 after the first stage, leaving noise centred on freq. The filters keep their state
        /// between calls, so successive samples continue one noise stream.
        /// </summary>
        public static double WhiteFunc(WaveProvider32 w, double phi, int sample, int sampleRate, int freq, bool mute)
        {
            var v = (w.normalDist.Sample() * 2.0 - 1.0);
            return (w.filter.Transform(w.filter1.Transform(w.filter2.Transform(w.filter3.Transform(w.filter4.Transform((float)v) * 4.0f)))));
        }
        /// <summary>
        /// Takes one sample per call from NAudio's pink generator and band-limits it the same way,
        /// with a gain of 16 after the first stage.
        /// </summary>
        public static double PinkFunc(WaveProvider32 w, double phi, int sample, int sampleRate, int freq, bool mute)
        {
            float[] f = new float[1];
            w.pinkGenerator.Read(f, 0, 1);
            return (w.filter.Transform(w.filter1.Transform(w.filter2.Transform(w.filter3.Transform(w.filter4.Transform(f[0]) * 16.0f)))));
        }
        /// <summary>
        /// Example: 1000 Hz gives side tones 59 Hz away, at 941 and 1059 Hz. Dividing by √3 brings
        /// the sum back to the RMS level of a single sine.
        /// </summary>
        public static double ThreeToneFunc(WaveProvider32 w, double phi, int sample, int sampleRate, int freq, bool mute)
        {
            double ftone = freq * multiTonePercent / 100.0;
            return (Math.Sin(phi * freq * sample) + 
                Math.Sin(phi * (freq - ftone) * sample) +
                Math.Sin(phi * (freq + ftone) * sample))/Math.Sqrt(3.0);
        }

        /// <summary>
        /// Records the current tone as the one to fade out, installs the new tone, and rebuilds the
        /// filters and the pink source. It then restarts the pulse cycle from sample 0. A crossfade
        /// is armed only when a previous frequency, volume and rate all exist. It also clears
        /// stopEvent, so a stopped generator produces sound again.
        /// </summary>
        internal void SetNewParams(int sampleR, int channels, ref double vol, int f, double q, int f0 = 0, double v0 = 0)
        {
            SetWaveFormat(sampleRate, channels);
            position = 0;

            if (f0 > 0){
                freq0 = f0;
                vol0 = v0;
                equalLoudness = true;
            }
            else{
                freq0 = 0;
                vol0 = 0;
                equalLoudness = false;
            }

            old_vol = volMultiplier;
            old_freq = freq;
            old_rate = sampleRate;



            // 1/20 sec blend
            int sz = sampleRate / 20;
            // At 48000 Hz the crossfade spans 2400 samples.
            InitWindow(sz);

            if (old_freq != 0 && old_vol != 0 && old_rate != 0)
            {
                blend = true;
            }
            volMultiplier = vol;
            freq = f;
            sampleRate = sampleR;
            sampleCount = 0;
            prev_pulse = 0;
            // q is taken as a magnitude, zero becomes 2, and the result is doubled: noiseQ 0 gives
            // 4 and noiseQ -3 gives 6.
            q = Math.Abs(q);
            if (q == 0)
                q = 2.0;
            q *= 2.0;
            // Five identical stages in cascade steepen the band. The same objects serve as both
            // the working set and the b set, so they share filter state.
            filter = filterb = BiQuadFilter.BandPassFilterConstantPeakGain(sampleR, f, (float)q);
            filter1 = filter1b = BiQuadFilter.BandPassFilterConstantPeakGain(sampleR, f, (float)q);
            filter2 = filter2b = BiQuadFilter.BandPassFilterConstantPeakGain(sampleR, f, (float)q);
            filter3 = filter3b = BiQuadFilter.BandPassFilterConstantPeakGain(sampleR, f, (float)q);
            filter4 = filter4b = BiQuadFilter.BandPassFilterConstantPeakGain(sampleR, f, (float)q);
            pinkGenerator = new SignalGenerator(sampleR, 1);

            pinkGenerator.Type = SignalGeneratorType.Pink;
           
            // The a set is built only in equal-loudness mode, which is the only mode that switches
            // to it.
            if(f0 > 0)
            {
                filtera = BiQuadFilter.BandPassFilterConstantPeakGain(sampleR, f0, (float)q);
                filter1a = BiQuadFilter.BandPassFilterConstantPeakGain(sampleR, f0, (float)q);
                filter2a = BiQuadFilter.BandPassFilterConstantPeakGain(sampleR, f0, (float)q);
                filter3a = BiQuadFilter.BandPassFilterConstantPeakGain(sampleR, f0, (float)q);
                filter4a = BiQuadFilter.BandPassFilterConstantPeakGain(sampleR, f0, (float)q);
            }
            if (referenceDevice)
            {
                initial_delay = sampleRate;
            }
            stopEvent = false;
            evStart.Reset();
        }

        // Creates a Hann window for smooth transitioning between tones
        internal void InitWindow(int size)
        {
            // A Hann window of twice the size, so its first size values rise from 0 to nearly 1.
            double[] win = MathNet.Numerics.Window.Hann(size * 2);
            window = new float[win.Length];
            for (int i = 0; i < win.Length; i++)
                window[i] = (float)win[i];
            window_pos = 0;
            window_size = size;
        }
        public override WaveFormat WaveFormat
        {
            get { return waveFormat; }
        }
        /// <summary>
        /// The stream has no end, so Length is reported as 0.
        /// </summary>
        public override long Length
        {
            get { return 0; }
        }
        public void SetWaveFormat(int sampleRate, int channels)
        {
            this.waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        }
        public override long Position
        {
            get
            {
                return position;
            }
            set
            {
                position = value;
            }
        }

        public bool referenceDevice { get; internal set; }

        /// <summary>
        /// Byte-level entry point for NAudio. count and offset are in bytes and are converted to
        /// float samples of four bytes each, over the same buffer memory; count 4096 becomes 1024
        /// samples. It returns 0 once stopped, which ends playback.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (stopEvent)
                return 0;
            WaveBuffer waveBuffer = new WaveBuffer(buffer);
            int samplesRequired = count / 4;
            int samplesRead = Read(waveBuffer.FloatBuffer, offset / 4, samplesRequired);
            position += samplesRead * 4;
            return samplesRead * 4;
        }

        public int Read(float[] buffer, int offset, int samps)
        {
            return ReadEqualLoudness(buffer, offset, samps);
        }

        public int ReadEqualLoudness(float[] buffer, int offset, int samps)
        {
            // The sample rate serves both as the phase base and as half the pulse period.
            int samples = WaveFormat.SampleRate;
 
            double wt = 2.0 * Math.PI / samples;

            int f = freq;
            double v = volMultiplier;

            for (int i = 0; i < samps; i++)
            {
                if (stopEvent)
                    return 0;
                if (sampleFunc == null)
                {
                    buffer[offset + i] = 0;
                    continue;
                }
                // Position within the two-second cycle. Example at 48000 Hz with a 2400-sample
                // window: idx 43200 through 94800 sounds, about 1.075 s, and the rest of the 96000
                // is silent.
                int idx = sampleCount % (2 * samples);
                int pulse;

                if (idx < (samples - window_size * 2) || idx > (2 * samples - window_size / 2))
                {
                    pulse = 0;
                }
                else
                {
                    pulse = 1;
                }

                if (referenceDevice)        // second device is always inverted pulse
                {
                    pulse ^= 1;
                    // A named system semaphore is held while this end sounds, so that two
                    // processes using it take turns. Edges that start sound acquire it and edges
                    // that stop sound release it. With pulsing off none is taken, and bRef stays
                    // false.
                    if (prev_pulse != pulse)
                    {
                        Turn(pulsed && pulse == 1);

                        // bRef flips at every edge while pulsing is on, and OnUpdate is raised
                        // each time it turns true.
                        bRef = pulsed && !bRef;
                        
                        if(bRef)
                        { 
                            OnUpdate?.Invoke(this, new EventArgs());
                        }
                     
                    }
                }
                else if (prev_pulse != pulse)
                {
                    Turn(pulse == 1);
                }
 
                // With pulsing off the tone is always on, and no turn is taken above.
                if(!pulsed)
                {
                    pulse = 1;
                }

                 if (equalLoudness)
                {
                    // Each rising edge swaps between the test tone and the reference tone,
                    // together with their filter sets.
                    if ((pulse & 1) == 1 && prev_pulse != pulse)
                    {
                        bRef = !bRef;
                        filter = bRef ? filtera : filterb;
                        filter1 = bRef ? filter1a : filter1b;
                        filter2 = bRef ? filter2a : filter2b;
                        filter3 = bRef ? filter3a : filter3b;
                        filter4 = bRef ? filter4a : filter4b;
                        OnUpdate?.Invoke(this, new EventArgs());
                    }

                    // f and v carry the chosen tone into both the sample and the crossfade record
                    // below.
                    if (bRef){
                        f = freq0;
                        v = vol0;      
                    }
                    else{
                        f = freq;
                        v = volMultiplier;
                    }
                }

                // Each edge restarts the crossfade from the last tone's settings, muted or not.
                if(prev_pulse != pulse)
                {
                    blend = true;
                    window_pos = 0;
                    prev_pulse = pulse;
                    old_rate = samples;
                    old_freq = f;
                    old_vol = v;
                }
                float amp = 0;
                // Silent stretches, mute and playing false all give 0, but sampleCount still
                // advances, so the cycle keeps its timing.
                if ((pulse & 1) == 1 && !mute)
                {
                    amp = (float)(sampleFunc(this, wt, sampleCount, samples, f, false) * v);
                }

                if (!playing)
                    amp = 0;

                // On a rising edge the new tone fades in with the window while amp2 stays 0. On a
                // falling edge amp is 0 and the old tone fades out with 1 - win. Either fade lasts
                // window_size samples.
                if(blend && window_pos < window_size)
                {
                    float amp2 = 0;
                    if ((pulse & 1) == 0 && !mute && playing)
                    {
                        amp2 = (float)(sampleFunc(this, wt, sampleCount, old_rate, old_freq, false) * old_vol);
                    }

                    float win = window[window_pos++];
                    amp = amp * win + amp2 * (1.0f - win);

                    if (window_pos == window_size){
                        blend = false;
                        if (referenceDevice && !bRef)
                            OnUpdate?.Invoke(this, new EventArgs());
                    }
                }
                sampleCount++;

                buffer[i + offset] = amp;
                // The check runs on each sample, so a clipping stretch raises OnClip many times
                // per buffer.
                if (Math.Abs(amp) > 1.0)
                    OnClip?.Invoke(this, new EventArgs());
                // rough clipping indicators...

            }

            // Reports the full request unless stopped partway through the buffer, in which case it
            // returns 0.
            return samps;
        }

        // Takes the turn when this end starts to sound and gives it back when it stops, once
        // each: Stop may give it back first, and with pulsing off the same edge is seen again at
        // every sample. None is taken once stopped.
        private void Turn(bool on)
        {
            // Locking the static semaphore object also serializes sounding and holding across
            // every generator in this process. Example: when two local generators start, the first
            // raises sounding from 0 to 1 and waits on the semaphore, while the second only counts
            // to 2. The semaphore is released when the count falls back to 0.
            lock (syncSemaphore)
            {
                if (on == holding || (on && stopEvent))
                    return;
                holding = on;
                if (on && sounding++ == 0)
                    syncSemaphore.WaitOne();
                else if (!on && --sounding == 0)
                    syncSemaphore.Release();
            }
        }

        internal void Stop()
        {
            // Checked in Read, which then reports 0 bytes so the output ends. A held turn is
            // given back, or another process would wait for it for ever.
            stopEvent = true;
            Turn(false);
        }
    }

}
