/*
 * Dialog for choosing a reference output device and a test output device, plus a reference volume
 * and a tone overlap. On load, both drop-down lists are filled from the same device enumeration,
 * and the indices stored in settings are selected. OK writes the chosen list indices and parsed
 * numbers back to settings and closes with DialogResult.OK. Cancel closes without touching
 * settings. The settings property must be assigned before the form loads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NAudio;
using NAudio.Wave;


namespace Earful
{
    public class frmAlternateAudio : Form
    {
        private IContainer components;
        private ComboBox cbAudio1;
        private ComboBox cbAudio2;
        private Label label1;
        private Label label2;
        private Button pbOK;
        private Button pbCancel;
        private Label label8;
        private TextBox txtRefVolume;
        private Label label9;
        private Label label3;
        private TextBox txtOverlap;
        private Label label4;

        public frmAlternateAudio()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Read on load and written on OK, so a null value throws in either place.
        /// </summary>
        public Settings settings { get; set; }

        // Driver strings for PlayAudio, in list order; both boxes list the same devices.
        public List<String> driverStrings;

        /// <summary>
        /// Only sets the result, so no setting changes; Esc reaches this too through CancelButton.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Stores list positions, not driver strings, so a saved index only means the same
            // device while the device list keeps its order; SelectedIndex is -1 when nothing is
            // selected.
            settings.refdriver = cbAudio1.SelectedIndex;
            settings.driver = cbAudio2.SelectedIndex;
            // Exclusive WASAPI mode is always switched off for both devices here.
            settings.wasapiRefExclusive = false;
            settings.wasapiExclusive = false;
            double n;
            // Text that does not parse leaves the stored volume as it was.
            if (double.TryParse(txtRefVolume.Text, out n))
            {
                settings.refVolumeDB = n;
            }
            // The same for the overlap. The box shows a percentage and the setting holds a
            // fraction, e.g. 50 becomes 0.5.
            if (double.TryParse(txtOverlap.Text, out n))
            {
                settings.toneOverlap = n / 100;
            }
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Appends ASIO, then active WASAPI render endpoints, then wave-out devices, adding one
        /// driver string per item so item i matches driverStrings[i]. Each call replaces
        /// driverStrings, which works only because both boxes list the same devices. It returns sel
        /// unchanged.
        /// </summary>
        private int PopulateDrivers(ComboBox cbAudio, int sel)
        {
            driverStrings = new List<String>();
            NAudio.CoreAudioApi.MMDevice defaultDev = null;
            // A failure anywhere in this block (for example, no default render endpoint) skips the
            // rest of the ASIO/WASAPI listing, but items already added stay in the list.
            try
            {
                var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                defaultDev = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
                // ASIO
                foreach (var asioDriverName in AsioOut.GetDriverNames())
                {
                    cbAudio.Items.Add("[ASIO] " + asioDriverName);
                    driverStrings.Add("[ASIO]" + asioDriverName);
                }
                // Includes WASAPI
                foreach (var device in enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.All, NAudio.CoreAudioApi.DeviceState.Active))
                {
                    if (device.DataFlow == NAudio.CoreAudioApi.DataFlow.Render)
                    {
                        var pos = cbAudio.Items.Add(string.Format("[WASAPI] {0} {1}/{2}", device.DeviceFriendlyName, device.AudioClient.MixFormat.SampleRate, device.AudioClient.MixFormat.BitsPerSample));
                        driverStrings.Add("[WASAPI]" + device.ID);
                        if (device.ID == defaultDev.ID)
                        {
                            cbAudio.SelectedIndex = pos;
                        }
                    }
                }
            }
            catch
            {
                // Just skip VISTA+ device enumeration
            }

            // Direct Sound
            try
            {
                // These items come after the others, so with 2 ASIO and 3 WASAPI items, wave-out
                // device 0 is item 5.
                for (int n = 0; n < WaveOut.DeviceCount; n++)
                {
                    var cap = WaveOut.GetCapabilities(n);

                    int bits = 32;
                    int fs = 44100;
                    string s = AudioPlayer.GetAudioDevice(cap.ProductName, n, ref fs, ref bits, NAudio.CoreAudioApi.DataFlow.Render);

                    cbAudio.Items.Add(string.Format("[DS] {0} {1}/{2}", s, fs, bits));
                    driverStrings.Add("[DS]" + cap.ProductGuid.ToString());
                }
            }
            catch (Exception)
            {
            }

            // A saved index outside the list (such as 7 with 6 items) is ignored, leaving the
            // default WASAPI device selected, if one was found.
            if (cbAudio.Items.Count > sel && sel >= 0)
            {
                cbAudio.SelectedIndex = sel;
            }

            return sel;
        }

        private void frmAlternateAudio_Load(object sender, EventArgs e)
        {
            PopulateDrivers(cbAudio1, settings.refdriver);
            PopulateDrivers(cbAudio2, settings.driver);
            txtRefVolume.Text = settings.refVolumeDB.ToString();
            // Shows the stored fraction as a percentage, so 0.5 appears as 50.
            txtOverlap.Text = (settings.toneOverlap * 100).ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Enter triggers OK through AcceptButton; the overlap box and its labels start hidden.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmAlternateAudio));
            cbAudio1 = new ComboBox();
            cbAudio2 = new ComboBox();
            label1 = new Label();
            label2 = new Label();
            pbOK = new Button();
            pbCancel = new Button();
            label8 = new Label();
            txtRefVolume = new TextBox();
            label9 = new Label();
            label3 = new Label();
            txtOverlap = new TextBox();
            label4 = new Label();
            SuspendLayout();
            // 
            // cbAudio1
            // 
            cbAudio1.DropDownStyle = ComboBoxStyle.DropDownList;
            cbAudio1.FlatStyle = FlatStyle.Flat;
            cbAudio1.FormattingEnabled = true;
            cbAudio1.Location = new Point(24, 33);
            cbAudio1.Name = "cbAudio1";
            cbAudio1.Size = new Size(303, 21);
            cbAudio1.TabIndex = 90;
            // 
            // cbAudio2
            // 
            cbAudio2.DropDownStyle = ComboBoxStyle.DropDownList;
            cbAudio2.FlatStyle = FlatStyle.Flat;
            cbAudio2.FormattingEnabled = true;
            cbAudio2.Location = new Point(24, 138);
            cbAudio2.Name = "cbAudio2";
            cbAudio2.Size = new Size(303, 21);
            cbAudio2.TabIndex = 92;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(21, 14);
            label1.Name = "label1";
            label1.Size = new Size(132, 13);
            label1.TabIndex = 94;
            label1.Text = "Reference Output Device:";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(21, 122);
            label2.Name = "label2";
            label2.Size = new Size(103, 13);
            label2.TabIndex = 95;
            label2.Text = "Test Output Device:";
            // 
            // pbOK
            // 
            pbOK.Location = new Point(352, 15);
            pbOK.Name = "pbOK";
            pbOK.Size = new Size(75, 23);
            pbOK.TabIndex = 0;
            pbOK.Text = "OK";
            pbOK.UseVisualStyleBackColor = true;
            pbOK.Click += new EventHandler(button1_Click);
            // 
            // pbCancel
            // 
            pbCancel.DialogResult = DialogResult.Cancel;
            pbCancel.Location = new Point(352, 44);
            pbCancel.Name = "pbCancel";
            pbCancel.Size = new Size(75, 23);
            pbCancel.TabIndex = 96;
            pbCancel.Text = "Cancel";
            pbCancel.UseVisualStyleBackColor = true;
            pbCancel.Click += new EventHandler(button2_Click);
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new Point(201, 64);
            label8.Name = "label8";
            label8.Size = new Size(33, 13);
            label8.TabIndex = 99;
            label8.Text = "dBFS";
            // 
            // txtRefVolume
            // 
            txtRefVolume.Location = new Point(125, 61);
            txtRefVolume.Name = "txtRefVolume";
            txtRefVolume.Size = new Size(70, 20);
            txtRefVolume.TabIndex = 98;
            txtRefVolume.Text = "-60";
            txtRefVolume.TextAlign = HorizontalAlignment.Right;
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Location = new Point(21, 64);
            label9.Name = "label9";
            label9.Size = new Size(98, 13);
            label9.TabIndex = 97;
            label9.Text = "Reference Volume:";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(201, 94);
            label3.Name = "label3";
            label3.Size = new Size(15, 13);
            label3.TabIndex = 102;
            label3.Text = "%";
            label3.Visible = false;
            // 
            // txtOverlap
            // 
            txtOverlap.Location = new Point(125, 87);
            txtOverlap.Name = "txtOverlap";
            txtOverlap.Size = new Size(70, 20);
            txtOverlap.TabIndex = 101;
            txtOverlap.Text = "50";
            txtOverlap.TextAlign = HorizontalAlignment.Right;
            txtOverlap.Visible = false;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(21, 90);
            label4.Name = "label4";
            label4.Size = new Size(75, 13);
            label4.TabIndex = 100;
            label4.Text = "Tone Overlap:";
            label4.Visible = false;
            // 
            // frmAlternateAudio
            // 
            AcceptButton = pbOK;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = pbCancel;
            ClientSize = new Size(442, 179);
            Controls.Add(label3);
            Controls.Add(txtOverlap);
            Controls.Add(label4);
            Controls.Add(label8);
            Controls.Add(txtRefVolume);
            Controls.Add(label9);
            Controls.Add(pbCancel);
            Controls.Add(pbOK);
            Controls.Add(label2);
            Controls.Add(label1);
            Controls.Add(cbAudio2);
            Controls.Add(cbAudio1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "frmAlternateAudio";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Alternate Audio device";
            Load += new EventHandler(frmAlternateAudio_Load);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
