/*
 * Drives the device dialog through its controls: each test shows a frmAlternateAudio bound to a
 * Settings object, may type a level into txtRefVolume, then presses OK or Cancel and checks what
 * was written back to Settings. OK stores a reference level that parses and the two device box
 * positions. An entry that does not parse leaves the earlier level in place, and Cancel leaves
 * every field as it was.
 */
using System.Windows.Forms;
using Xunit;

namespace Earful.Tests
{
    public class DialogTests
    {
        static frmAlternateAudio Open(Settings settings, string refVolume)
        {
            var form = new frmAlternateAudio { settings = settings };
            // Show rather than ShowDialog, so the test is not blocked and can reach the dialog's
            // controls by name through Controls right away.
            form.Show();
            // Null keeps whatever text the dialog put in the box itself.
            if (refVolume != null)
                form.Controls["txtRefVolume"].Text = refVolume;
            return form;
        }

        /// <summary>
        /// The asserts then read form.DialogResult, which this click has to set.
        /// </summary>
        static void Press(Form form, string button)
        {
            ((Button)form.Controls[button]).PerformClick();
        }

        [Fact]
        public void OkStoresTheReferenceVolumeAndKeepsItWhenTheEntryDoesNotParse()
        {
            var settings = new Settings();
            using (var form = Open(settings, "-42.5"))
            {
                Press(form, "pbOK");
                Assert.Equal(DialogResult.OK, form.DialogResult);
                // -42.5 parses, so OK stores it. The overlap keeps its 0.5 default.
                Assert.Equal(-42.5, settings.refVolumeDB);
                Assert.Equal(0.5, settings.toneOverlap);
            }
            // Same Settings again: "loud" does not parse, so the -42.5 stored by the first pass
            // must survive.
            using (var form = Open(settings, "loud"))
            {
                Press(form, "pbOK");
                Assert.Equal(-42.5, settings.refVolumeDB);
            }
        }

        [Fact]
        public void LoadListsTheDevicesInBothBoxesAtTheSavedPositions()
        {
            // The reference box must open on the second of the two listed devices and the test box
            // on the first.
            var settings = new Settings { refdriver = 1, driver = 0 };
            using (var form = Open(settings, null))
            {
                var reference = (ComboBox)form.Controls["cbAudio1"];
                var test = (ComboBox)form.Controls["cbAudio2"];
                Assert.Equal(2, reference.Items.Count);
                Assert.Equal(2, test.Items.Count);
                // StartsWith, because the text begins with a "[DS] " prefix and the device name.
                // Anything after the name is not checked.
                Assert.StartsWith("[DS] Stand-in Headphones", reference.Text);
                Assert.StartsWith("[DS] Stand-in Speakers", test.Text);
                Press(form, "pbOK");
                Assert.Equal(1, settings.refdriver);
                Assert.Equal(0, settings.driver);
            }
        }

        [Fact]
        public void CancelChangesNothing()
        {
            // Device positions beyond the two listed, and a -10 typed in, are all values a Cancel
            // must leave untouched.
            var settings = new Settings { refdriver = 7, driver = 8, wasapiExclusive = true };
            using (var form = Open(settings, "-10"))
            {
                Press(form, "pbCancel");
                Assert.Equal(DialogResult.Cancel, form.DialogResult);
                // -60 is the Settings default, not the typed -10.
                Assert.Equal(-60, settings.refVolumeDB);
                Assert.Equal(7, settings.refdriver);
                Assert.Equal(8, settings.driver);
                Assert.True(settings.wasapiExclusive);
            }
        }
    }
}
