/*
 * Reads WaveProvider32 straight into buffers at 8000 Hz, with no device involved, and measures the
 * samples with Signal's helpers. The tests check where each sample function puts its energy, when
 * the pulsed tone and the reference sound within the 2 s cycle, and how a second tone alternates
 * with the test tone and raises OnUpdate at each rising edge. A last test checks that OnClip fires
 * only above full scale.
 */
using System;
using System.Linq;
using Xunit;

namespace Earful.Tests
{
    // WaveProvider32 read directly, at 8000 Hz: the tone is on from 0.9 s to 1.975 s of each
    // 2 s cycle, with 50 ms fades.
    public class SignalTests
    {
        const int Rate = 8000;

        static float[] Read(WaveProvider32 w, double seconds)
        {
            // One Read fills the whole buffer: seconds × 8000 samples, so 1.1 s gives 8800.
            var buffer = new float[(int)(seconds * Rate)];
            w.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// vol goes by ref as the constructor requires. f0 and v0 are the frequency and level of
        /// the tone the test tone alternates with, and the defaults leave it out.
        /// </summary>
        static WaveProvider32 Player(double vol, int freq = 1000, bool reference = false, int f0 = 0, double v0 = 0)
        {
            return new WaveProvider32(Rate, 1, ref vol, freq, 0, f0, v0, reference);
        }

        [Fact]
        public void EachKindPutsItsEnergyWhereItShould()
        {
            var sine = Player(1);
            // With pulsed false the tone plays without turns, so every window holds it.
            sine.pulsed = false;
            float[] x = Read(sine, 1.1);
            // Level is one DFT bin over 0.1–1.1 s. The 1000 Hz bin must read 1, and the 1059 Hz
            // bin nothing.
            Assert.Equal(1, Signal.Level(x, 1000, 0.1, 1.1, Rate), 3);
            Assert.Equal(0, Signal.Level(x, 1059, 0.1, 1.1, Rate), 3);

            var three = Player(1);
            three.pulsed = false;
            three.sampleFunc = WaveProvider32.ThreeToneFunc;
            x = Read(three, 1.1);
            // Three equal tones at 941, 1000 and 1059 Hz, each at an amplitude of 1/√3 ≈ 0.577.
            foreach (int f in new[] { 941, 1000, 1059 })
                Assert.Equal(1 / Math.Sqrt(3), Signal.Level(x, f, 0.1, 1.1, Rate), 3);

            foreach (var noise in new Func<WaveProvider32, double, int, int, int, bool, double>[] { WaveProvider32.WhiteFunc, WaveProvider32.PinkFunc })
            {
                var w = Player(1);
                w.pulsed = false;
                w.sampleFunc = noise;
                x = Read(w, 1.1);
                // The noise is banded around 1000 Hz: the 900–1100 Hz band must hold over 100
                // times the energy of the 2500–2700 Hz band and of the 200–400 Hz band.
                Assert.True(Signal.Band(x, 900, 1100, 0.1, 1.1, Rate) > 100 * Signal.Band(x, 2500, 2700, 0.1, 1.1, Rate));
                Assert.True(Signal.Band(x, 900, 1100, 0.1, 1.1, Rate) > 100 * Signal.Band(x, 200, 400, 0.1, 1.1, Rate));
            }
        }

        [Fact]
        public void TheToneSoundsInTheSecondSecondOfEachCycleTheReferenceInTheFirst()
        {
            float[] x = Read(Player(1), 2.9);
            // The pulsed test tone is silent to 0.89 s, fades in from 0.9 s, is full from 0.96 s
            // to 1.9 s, fades out around 2.02 s, and is silent again to 2.85 s.
            Assert.Equal(0, Signal.Peak(x, 0, 0.89, Rate));
            Assert.InRange(Signal.Peak(x, 0.9, 0.905, Rate), 1e-6, 0.3);
            Assert.Equal(1, Signal.Peak(x, 0.96, 1.9, Rate), 2);
            Assert.InRange(Signal.Peak(x, 2.015, 2.025, Rate), 1e-6, 0.3);
            Assert.Equal(0, Signal.Peak(x, 2.03, 2.85, Rate));

            // The reference takes the other half of the cycle: full within 0.05–0.85 s and silent
            // in the test's window.
            float[] r = Read(Player(1, reference: true), 2.0);
            Assert.Equal(1, Signal.Peak(r, 0.05, 0.85, Rate), 2);
            Assert.Equal(0, Signal.Peak(r, 1.0, 1.9, Rate));

            var continuous = Player(1);
            continuous.pulsed = false;
            float[] c = Read(continuous, 2.9);
            // Every 10 ms window from 0.1 s to 2.8 s must reach 1, so the continuous tone never
            // dips, even across the 2 s cycle boundary.
            for (double t = 0.1; t < 2.8; t += 0.01)
                Assert.Equal(1, Signal.Peak(c, t, t + 0.01, Rate), 2);

            // A continuous reference has no turns to report.
            var always = Player(1, reference: true);
            always.pulsed = false;
            int updates = 0;
            always.OnUpdate += (o, e) => updates++;
            Read(always, 2.9);
            // At most one report is accepted over 2.9 s.
            Assert.InRange(updates, 0, 1);
        }

        [Fact]
        public void WithAReferenceToneTheToneAlternatesAtEachRisingEdge()
        {
            // Test tone 500 Hz at 0.5, second tone 1000 Hz at 0.25. The first sounding turn
            // (1.0–1.9 s) plays the 1000 Hz tone and the next (3.0–3.9 s) the 500 Hz one, with one
            // OnUpdate at each of the two rising edges.
            var w = Player(0.5, 500, f0: 1000, v0: 0.25);
            int updates = 0;
            w.OnUpdate += (o, e) => updates++;
            float[] x = Read(w, 3.95);
            Assert.Equal(1000, Signal.Hz(x, 1.0, 1.9, Rate), 0);
            Assert.Equal(0.25, Signal.Peak(x, 1.0, 1.9, Rate), 2);
            Assert.Equal(500, Signal.Hz(x, 3.0, 3.9, Rate), 0);
            Assert.Equal(0.5, Signal.Peak(x, 3.0, 3.9, Rate), 2);
            Assert.Equal(2, updates);

            // Muted across the rising edge: the edge counts once, and the tone after it is the
            // reference tone.
            var m = Player(0.5, 500, f0: 1000, v0: 0.25);
            updates = 0;
            m.OnUpdate += (o, e) => updates++;
            // Muted across the first edge near 0.9 s. The 0.4 s read after unmuting covers 1.5–1.9
            // s, inside the sounding turn.
            m.mute = true;
            Read(m, 1.5);
            m.mute = false;
            x = Read(m, 0.4);
            Assert.Equal(1, updates);
            Assert.Equal(1000, Signal.Hz(x, 0, 0.35, Rate), 0);
        }

        [Fact]
        public void ClipIsRaisedOnlyAboveFullScale()
        {
            // Both runs are continuous. Only the 1.5 run, whose samples exceed full scale, may
            // raise OnClip.
            foreach (double vol in new[] { 1.0, 1.5 })
            {
                var w = Player(vol);
                w.pulsed = false;
                int clips = 0;
                w.OnClip += (o, e) => clips++;
                Read(w, 0.2);
                Assert.Equal(vol > 1, clips > 0);
            }
        }
    }
}
