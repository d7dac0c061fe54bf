/*
 * Runs AudioPlayer on the two recorded winmm devices and checks what was recorded. Each test calls
 * Signal.Record for a fresh folder, starts players through PlayAudio, sleeps in real time, stops
 * them, and reads device0.raw and device1.raw back one channel at a time. The tests cover the
 * turns of a reference and a test player, device choice and level capping, retuning a running
 * player, mute, pause and Stop, the forwarded OnUpdate and OnClip events, wave device lookup, and
 * an empty device string.
 */
using System.IO;
using System.Threading;
using System.Windows.Forms;
using NAudio.CoreAudioApi;
using Xunit;

namespace Earful.Tests
{
    // AudioPlayer on the winmm stand-in's devices. A reference player sounds from its first
    // sample to 0.9 s, so a short recording holds its tone.
    public class PlayerTests
    {
        [Fact]
        public void TheReferenceAndTheTestDeviceTakeTurnsAsTheStartJoinsThem()
        {
            // Record sets WINMM_OUT before any player opens, and the recordings are later read
            // from the folder it returns.
            string dir = Signal.Record();
            var s = new Settings { refdriver = 0, driver = 1 };
            var form = new frmAlternateAudio { settings = s };
            form.Show();
            ((Button)form.Controls["pbOK"]).PerformClick();
            form.Dispose();
            var reference = new AudioPlayer { referenceDevice = true };
            var test = new AudioPlayer();
            // The reference plays at the -60 dBFS default, so its peak is 10^(-60/20) = 0.001. The
            // test plays at initVolume 0 dB, so its peak is 1.
            reference.PlayAudio(ref s, 1000, Signal.Rate, s.refVolumeDB, form.driverStrings[s.refdriver], WaveProvider32.SineFunc);
            test.PlayAudio(ref s, 1000, Signal.Rate, s.initVolume, form.driverStrings[s.driver], WaveProvider32.SineFunc);
            // 2.3 s covers the reference turn (0.05–0.85 s), the test turn (1.0–1.9 s) and the
            // start of the next reference turn (2.05 s). The windows stay clear of the fades at
            // the turn edges.
            Thread.Sleep(2300);
            reference.Stop();
            test.Stop();
            Assert.True(reference.stopped && test.stopped);

            float[] r = Signal.Recorded(dir, 0), t = Signal.Recorded(dir, 1);
            Assert.Equal(0.001, Signal.Peak(r, 0.05, 0.85), 4);
            Assert.Equal(0, Signal.Peak(t, 0.05, 0.85));
            Assert.Equal(0, Signal.Peak(r, 1.0, 1.9));
            Assert.Equal(1, Signal.Peak(t, 1.0, 1.9), 3);
            Assert.Equal(0.001, Signal.Peak(r, 2.05, 2.1), 4);
            Assert.Equal(0, Signal.Peak(t, 2.05, 2.1));
        }

        [Fact]
        public void PlaysOnTheChosenDeviceAtTheLevelAskedForCappedAtTheMaximum()
        {
            string dir = Signal.Record();
            // A maxVolumeDB of -6 caps the second player's 0 dB request at 10^(-6/20) ≈ 0.501. The
            // -20 dB request is under the cap and gives 0.1.
            var s = new Settings { maxVolumeDB = -6 };
            var quiet = new AudioPlayer { referenceDevice = true };
            var capped = new AudioPlayer { referenceDevice = true };
            // No device matches: device 0 plays.
            quiet.PlayAudio(ref s, 1000, Signal.Rate, -20, "[DS]no such device", WaveProvider32.SineFunc);
            // Signal.Driver(1) names device 1 by the "[DS]" prefix and its product GUID.
            capped.PlayAudio(ref s, 500, Signal.Rate, 0, Signal.Driver(1), WaveProvider32.SineFunc, 2);
            // 0.7 s covers the 0.1–0.4 s windows, which lie inside the reference players' sounding
            // span.
            Thread.Sleep(700);
            quiet.Stop();
            capped.Stop();

            float[] q = Signal.Recorded(dir, 0);
            Assert.Equal(0.1, Signal.Peak(q, 0.1, 0.4), 3);
            Assert.Equal(1000, Signal.Hz(q, 0.1, 0.4), 0);
            // Both channels of device 0 must be equal: with no channel given, the tone goes to
            // left and right alike.
            Assert.Equal(q, Signal.Recorded(dir, 0, 1));

            // Channel 2: the right one only.
            float[] right = Signal.Recorded(dir, 1, 1);
            Assert.Equal(0.501, Signal.Peak(right, 0.1, 0.4), 3);
            Assert.Equal(500, Signal.Hz(right, 0.1, 0.4), 0);
            // The left channel of device 1 stays silent.
            Assert.Equal(0, Signal.Peak(Signal.Recorded(dir, 1), 0.1, 0.4));
        }

        [Fact]
        public void ASecondCallRetunesTheOutputThatPlays()
        {
            string dir = Signal.Record();
            var s = new Settings();
            var player = new AudioPlayer { referenceDevice = true };
            int updates = 0;
            player.OnUpdate += (o, e) => updates++;
            player.PlayAudio(ref s, 1000, Signal.Rate, -20, Signal.Driver(0), WaveProvider32.SineFunc);
            Thread.Sleep(400);
            // Resetting the counter here means only updates that follow the retune are counted.
            updates = 0;
            // Another device named: the output that plays is retuned, none is opened.
            player.PlayAudio(ref s, 500, Signal.Rate, -6, Signal.Driver(1), WaveProvider32.SineFunc);
            // The retune restarts the cycle: the end of its first fade is reported once.
            Thread.Sleep(450);
            Assert.Equal(1, updates);
            Thread.Sleep(250);
            player.Stop();

            Assert.False(File.Exists(Path.Combine(dir, "device1.raw")));
            float[] x = Signal.Recorded(dir, 0);
            // Before the retune at about 0.4 s the output is 1000 Hz at -20 dB (0.1). From 0.8 s
            // on it is 500 Hz at -6 dB (0.501).
            Assert.Equal(1000, Signal.Hz(x, 0.05, 0.3), 0);
            Assert.Equal(0.1, Signal.Peak(x, 0.05, 0.3), 3);
            Assert.Equal(500, Signal.Hz(x, 0.8, 1.0), 0);
            Assert.Equal(0.501, Signal.Peak(x, 0.8, 1.0), 3);

            // Noise keeps the width that the settings give it.
            dir = Signal.Record();
            // noiseQ 1 sets the noise width. The second, identical call retunes the output and
            // must keep that width, so the band 300–400 Hz above the 1000 Hz centre keeps more
            // than a thousandth of the centre band's energy.
            s.noiseQ = 1;
            var noise = new AudioPlayer { referenceDevice = true };
            noise.PlayAudio(ref s, 1000, Signal.Rate, 0, Signal.Driver(0), WaveProvider32.WhiteFunc);
            noise.PlayAudio(ref s, 1000, Signal.Rate, 0, Signal.Driver(0), WaveProvider32.WhiteFunc);
            Thread.Sleep(1000);
            noise.Stop();
            x = Signal.Recorded(dir, 0);
            Assert.True(Signal.Band(x, 1300, 1400, 0.4, 0.8) > 1e-3 * Signal.Band(x, 950, 1050, 0.4, 0.8));
        }

        [Fact]
        public void MuteAndPauseSilenceTheRunningOutputAndStopEndsIt()
        {
            string dir = Signal.Record();
            var s = new Settings();
            var muted = new AudioPlayer { referenceDevice = true };
            var paused = new AudioPlayer { referenceDevice = true };
            muted.PlayAudio(ref s, 1000, Signal.Rate, -6, Signal.Driver(0), WaveProvider32.SineFunc);
            paused.PlayAudio(ref s, 1000, Signal.Rate, -6, Signal.Driver(1), WaveProvider32.SineFunc);
            Thread.Sleep(200);
            // Mute and pause are set on the running outputs at 0.2 s. Neither may count as stopped
            // until Stop is called.
            muted.mute = true;
            paused.playing = false;
            Thread.Sleep(800);
            Assert.False(muted.stopped || paused.stopped);
            muted.Stop();
            paused.Stop();
            Assert.True(muted.stopped && paused.stopped);

            // For each device: a -6 dB tone (0.501) before 0.3 s, then silence from 0.6 to 0.85 s.
            // After Stop, the file must not grow over a further 300 ms.
            for (int device = 0; device < 2; device++)
            {
                long length = new FileInfo(Path.Combine(dir, "device" + device + ".raw")).Length;
                float[] x = Signal.Recorded(dir, device);
                Assert.Equal(0.501, Signal.Peak(x, 0.05, 0.3), 3);
                Assert.Equal(0, Signal.Peak(x, 0.6, 0.85));
                Thread.Sleep(300);
                Assert.Equal(length, new FileInfo(Path.Combine(dir, "device" + device + ".raw")).Length);
            }
        }

        [Fact]
        public void ForwardsTheUpdateAndClipEventsOfItsPlayer()
        {
            Signal.Record();
            // Test type 1 alternates with the reference tone; 6 dB is over full scale.
            var s = new Settings { testType = 1, maxVolumeDB = 6 };
            var player = new AudioPlayer { referenceDevice = true };
            object clipped = null, updated = null;
            var update = new ManualResetEvent(false);
            player.OnClip += (o, e) => clipped = o;
            player.OnUpdate += (o, e) => { updated = o; update.Set(); };
            // A 6 dB request under a 6 dB maximum gives an amplitude of about 10^(6/20) ≈ 2, over
            // full scale. OnClip then arrives with the player as sender, and OnUpdate with the
            // WaveProvider32 as sender.
            player.PlayAudio(ref s, 500, Signal.Rate, 6, Signal.Driver(0), WaveProvider32.SineFunc);
            // Waits at most 3 s for the first update. Stop runs either way, and the outcome is
            // asserted afterwards.
            bool swapped = update.WaitOne(3000);
            player.Stop();

            Assert.True(swapped);
            Assert.IsType<WaveProvider32>(updated);
            Assert.Same(player, clipped);
        }

        [Fact]
        public void LooksUpAWaveDeviceFallingBackToItsProductName()
        {
            int rate = 48000, bits = 24;
            // An empty name with index 1 falls back to the product name of wave device 1. The rate
            // and bits passed by ref come back unchanged.
            Assert.Equal("Stand-in Headphones", AudioPlayer.GetAudioDevice("", 1, ref rate, ref bits, DataFlow.Render));
            Assert.Equal(48000, rate);
            Assert.Equal(24, bits);
        }

        [Fact]
        public void NoDeviceOpensNothing()
        {
            var s = new Settings();
            var player = new AudioPlayer();
            // With an empty driver string nothing opens and stopped is already true. Stop
            // afterwards must still be callable.
            player.PlayAudio(ref s, 1000, Signal.Rate, 0, "", WaveProvider32.SineFunc);
            Assert.True(player.stopped);
            player.Stop();
        }
    }
}
