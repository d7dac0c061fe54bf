using System.Threading;
using Xunit;

namespace Earful.Tests
{
    // AudioPlayer on the winmm stand-in's devices. A reference player sounds from its first
    // sample to 0.9 s, so a short recording holds its tone.
    public class PlayerTests
    {
        [Fact]
        public void PlaysOnTheChosenDeviceAtTheLevelAskedForCappedAtTheMaximum()
        {
            string dir = Signal.Record();
            var s = new Settings { maxVolumeDB = -6 };
            var quiet = new AudioPlayer { referenceDevice = true };
            var capped = new AudioPlayer { referenceDevice = true };
            // No device matches: device 0 plays.
            quiet.PlayAudio(ref s, 1000, Signal.Rate, -20, "[DS]no such device", WaveProvider32.SineFunc);
            capped.PlayAudio(ref s, 500, Signal.Rate, 0, Signal.Driver(1), WaveProvider32.SineFunc, 2);
            Thread.Sleep(700);
            quiet.Stop();
            capped.Stop();

            float[] q = Signal.Recorded(dir, 0);
            Assert.Equal(0.1, Signal.Peak(q, 0.1, 0.4), 3);
            Assert.Equal(1000, Signal.Hz(q, 0.1, 0.4), 0);
            Assert.Equal(q, Signal.Recorded(dir, 0, 1));

            // Channel 2: the right one only.
            float[] right = Signal.Recorded(dir, 1, 1);
            Assert.Equal(0.501, Signal.Peak(right, 0.1, 0.4), 3);
            Assert.Equal(500, Signal.Hz(right, 0.1, 0.4), 0);
            Assert.Equal(0, Signal.Peak(Signal.Recorded(dir, 1), 0.1, 0.4));
        }

        [Fact]
        public void NoDeviceOpensNothing()
        {
            var s = new Settings();
            var player = new AudioPlayer();
            player.PlayAudio(ref s, 1000, Signal.Rate, 0, "", WaveProvider32.SineFunc);
            Assert.True(player.stopped);
            player.Stop();
        }
    }
}
