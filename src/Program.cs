using System;
using System.Windows.Forms;

namespace Earful
{
    static class Program
    {
        /// <summary>
        /// Asks for the reference and test devices, then plays a 1 kHz tone that alternates
        /// between them until the message is closed.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Settings settings = new Settings();
            var form = new frmAlternateAudio { settings = settings };
            if (form.ShowDialog() != DialogResult.OK)
                return;

            var reference = new AudioPlayer { referenceDevice = true };
            var test = new AudioPlayer();
            reference.PlayAudio(ref settings, 1000, 44100, settings.refVolumeDB, DriverString(form, settings.refdriver), WaveProvider32.SineFunc);
            test.PlayAudio(ref settings, 1000, 44100, settings.initVolume, DriverString(form, settings.driver), WaveProvider32.SineFunc);

            MessageBox.Show("A 1 kHz tone is playing, alternating between the reference and the test device. Close this message to stop.", "Alternate Audio");
            reference.Stop();
            test.Stop();
        }

        // An empty box (-1) gives no device.
        static string DriverString(frmAlternateAudio form, int index)
        {
            return index >= 0 ? form.driverStrings[index] : "";
        }
    }
}
