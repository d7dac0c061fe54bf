/*
 * Plays test tones through one of three audio backends, ASIO, WASAPI or the legacy wave-out API,
 * chosen by the prefix of the driver string. PlayAudio converts the requested level from decibels
 * and builds mono WaveProvider32 generators, one for each side of a two-channel stream, then
 * starts the output. While an output is open, later calls only retune the generators already in
 * place. The referenceDevice, playing, mute and sampleFunc members pass settings on to the
 * generators. Stop halts the generators and then closes the open output, so the next PlayAudio
 * builds a fresh one. Clip and update events from the left generator are raised again to callers.
 */
using System;
using NAudio.Wave;
using NAudio.Dsp;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using NAudio.Wave.SampleProviders;
using NAudio.Wave.Asio;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Earful
{
    public class AudioPlayer
    {
        

        /// <summary>
        /// Raised once for each sample the left generator produces above 1.0 in magnitude; the
        /// sender is this AudioPlayer.
        /// </summary>
        public event EventHandler OnClip;
        /// <summary>
        /// Raised again from the left generator when its tone changes, with that generator as the
        /// sender.
        /// </summary>
        public event EventHandler OnUpdate; 

        /// <summary>
        /// At most one of the three outputs is non-null, because a build happens only when all
        /// three are null and the backend branches exclude each other.
        /// </summary>
        private WaveOut waveOut;
        private AsioOut asioOut;
        private WasapiOut wasapiOut;

        /// <summary>
        /// Left-channel generator. It is also the generator whose events are forwarded and whose
        /// state the read-back properties report.
        /// </summary>
        private WaveProvider32 player;
        private WaveProvider32 player2;

        private Settings settings;

        private string driver;
        /// <summary>
        /// 0 sounds both channels, 1 only the left and 2 only the right. The silenced side's
        /// generator gets a null sampleFunc and writes zeros.
        /// </summary>
        private int channels;
        private bool _refDevice;

        /// <summary>
        /// The value is stored here and pushed to any existing generators, so a later build or
        /// retune uses it as well.
        /// </summary>
        public bool referenceDevice
        {
            get { return _refDevice; }
            set {
                if(player != null)
                    player.referenceDevice = value;
                if(player2 != null)
                    player2.referenceDevice = value;
                _refDevice = value; 
            }
        }
        /// <summary>
        /// freq is the test tone in hertz and vol the level in dB. rate is the requested sample
        /// rate, which a backend branch may replace with the device's own rate. func is the
        /// per-sample waveform. s is only read and stored.
        /// </summary>
        public void PlayAudio(ref Settings s,  int freq, int rate, double vol, string driver, Func<WaveProvider32, double, int, int, int, bool, double> func, int chn = 0)
        {
            lock(lock_it)
            {
                settings = s;
                channels = chn;
                int f0 = 0;
                double v0 = 0;

                if(s.testType == 1) // reference tone
                {
                    // Equal-loudness test: a 1000 Hz reference at initVolume dB alternates with
                    // the test tone. Leaving f0 at 0 keeps that mode off in the generators.
                    f0 = 1000;
                    v0 = Math.Pow(10, s.initVolume / 20.0);
                }

                // The level is capped at the configured maximum before it is converted.
                if(vol > s.maxVolumeDB)
                    vol = s.maxVolumeDB;

                // Converts dB to linear gain. Example: vol -6 gives 10^(-6/20) ≈ 0.501, and vol 0
                // gives 1.0.
                double v = Math.Pow(10, vol / 20.0);

                // A new output is built only when none of the three is open; otherwise the
                // players of the open one are retuned below.
                if(waveOut == null && asioOut == null && wasapiOut == null)
                {
                    // Created before the driver is known, so that a player exists for any driver
                    // string; each backend branch replaces it.
                    player = new WaveProvider32(rate, 1, ref v, freq, settings.noiseQ, f0, v0, referenceDevice);
                    player.sampleFunc = func;

                    // Only the wave-out branch uses this callback setting.
                    WaveCallbackInfo callbackInfo = WaveCallbackInfo.FunctionCallback();

                    if (driver.StartsWith("[ASIO]"))
                    {
                        try
                        {
                            // Drops the six-character "[ASIO]" prefix, leaving the driver name
                            // that AsioOut expects.
                            driver = driver.Substring(6);
                            asioOut = new AsioOut(driver);

                            // A second handle on the same driver is opened only to read its
                            // current sample rate, and both handles are released before Init.
                            var asioDriver = AsioDriver.GetAsioDriverByName(asioOut.DriverName);

                            var device = new AsioDriverExt(asioDriver);

                            rate = (int)device.Capabilities.SampleRate;

                            device.ReleaseDriver();
                            asioDriver.ReleaseComAsioDriver();

                            // The generators are rebuilt at the driver's rate, replacing the one
                            // made before the branch.
                            player = new WaveProvider32(rate, 1, ref v, freq, settings.noiseQ, f0, v0, referenceDevice);
                            player.sampleFunc = func;
                            player2 = new WaveProvider32(rate, 1, ref v, freq, settings.noiseQ, f0, v0, referenceDevice);
                            player2.sampleFunc = func;

                            // Channel 1 silences the right generator and channel 2 the left; any
                            // other value keeps both sounding the same tone.
                            if(channels == 1)
                                    player2.sampleFunc = null;
                            else if (channels == 2)
                                player.sampleFunc = null;

                            // The multiplexer maps each mono input to the output channel of the
                            // same index: player to the first (left) and player2 to the second
                            // (right).
                            var multiWave = new MultiplexingWaveProvider(new IWaveProvider[] { player,player2  }, 2);

                            asioOut.Init(multiWave);

                            player.referenceDevice = referenceDevice;
                            player2.referenceDevice = referenceDevice;

                            // toneOverlap is copied from the settings on every build and on every
                            // retune.
                            player.toneOverlap = settings.toneOverlap;
                            player2.toneOverlap = settings.toneOverlap;

                            asioOut.Play();
                        }
                        catch(Exception e)
                        {
                            // A half-built output is let go, so the next call builds a new one.
                            asioOut?.Dispose();
                            asioOut = null;
                            MessageBox.Show(e.Message, "Audio Device Error", MessageBoxButtons.OK, MessageBoxIcon.None);
                        }
                    }
                    else if (driver.StartsWith("[WASAPI]"))
                    {
                        player2 = null;
                        try
                        {

                            // Uses shared mode unless the settings ask for exclusive mode. rate
                            // comes back as the endpoint's mix-format rate, and the generators are
                            // built at that rate.
                            wasapiOut = GetWASAPI(driver, ref rate, !(s.wasapiExclusive));

                            player = new WaveProvider32(rate, 1, ref v, freq, settings.noiseQ, f0, v0, referenceDevice);
                            player.sampleFunc = func;

                            player2 = new WaveProvider32(rate, 1, ref v, freq, settings.noiseQ, f0, v0, referenceDevice);
                            player2.sampleFunc = func;
                        }
                        catch(Exception e)
                        {
                            // The HRESULT is turned back into an exception only to get the
                            // system's message text for that code.
                            var emsg = e.Message;
                            if(e.HResult != 0)
                            {
                                // get error code
                                try
                                {
                                    Marshal.ThrowExceptionForHR(e.HResult);
                                }
                                catch(Exception e2)
                                {
                                    emsg = e2.Message;
                                }
                            }
                            // For now just try again...
                            wasapiOut = GetWASAPI(driver, ref rate, !(s.wasapiExclusive));

                            player = new WaveProvider32(rate, 1, ref v, freq, settings.noiseQ, f0, v0, referenceDevice);
                            player.sampleFunc = func;

                            player2 = new WaveProvider32(rate, 1, ref v, freq, settings.noiseQ, f0, v0, referenceDevice);
                            player2.sampleFunc = func;
                        }

                        if (channels == 1)
                            player2.sampleFunc = null;
                        else if (channels == 2)
                            player.sampleFunc = null;
                        // WASAPI tends to only play two channels, so will make two mono sample providers
                        // playing the same thing (just in case we want to compare target and DUT 
                        // on different channels (left/right) later on) 
                        SampleChannel left = new SampleChannel(player, false);
                        SampleChannel right = new SampleChannel(player2, false);
                        // SampleChannel wraps each generator as a sample provider and converts it
                        // back, giving the multiplexer two mono float streams.
                        var multiplex = new MultiplexingWaveProvider(new IWaveProvider[] { left.ToWaveProvider(), right.ToWaveProvider() }, 2);

                        wasapiOut.Init(multiplex);

                        player.referenceDevice = referenceDevice;
                        player2.referenceDevice = referenceDevice;

                        player.toneOverlap = settings.toneOverlap;
                        player2.toneOverlap = settings.toneOverlap;

                        wasapiOut.Play();

                    }                 
                    else if(driver.StartsWith("[DS]"))
                    {
                        // Drops the four-character "[DS]" prefix; what remains is matched against
                        // each device's product GUID text.
                        driver = driver.Substring(4);

                        player2 = null;
                        int sample_rate = rate;
                        int bits = 32;
                        int waveDevice = 0;
                        // The loop also probes index -1. When several devices match, the last one
                        // wins; when none match, device 0 is used.
                        for (int i = -1; i < WaveOut.DeviceCount; i++)
                        {
                            if(WaveOut.GetCapabilities(i).ProductGuid.ToString().Contains(driver))
                            {
                                waveDevice = i;
                            }
                        }

                        // Fills sample_rate from the matching endpoint's mix format; if no
                        // endpoint matches, the requested rate is kept.
                        GetAudioDevice(driver, waveDevice, ref sample_rate, ref bits, DataFlow.Render);

                        player = new WaveProvider32(sample_rate, 1, ref v, freq, settings.noiseQ, f0, v0, referenceDevice);
                        player.sampleFunc = func;

                        player2 = new WaveProvider32(sample_rate, 1, ref v, freq, settings.noiseQ, f0, v0, referenceDevice);
                        player2.sampleFunc = func;

                        if (channels == 1)
                            player2.sampleFunc = null;
                        else if (channels == 2)
                            player.sampleFunc = null;

                        SampleChannel left = new SampleChannel(player, false);
                        SampleChannel right = new SampleChannel(player2, false);
                        var multiplex = new MultiplexingWaveProvider(new IWaveProvider[] { left.ToWaveProvider(),right.ToWaveProvider() }, 2);

                        // A function callback makes the driver call back directly instead of
                        // through a window's message queue.
                        waveOut = new WaveOut(callbackInfo);
                        waveOut.DeviceNumber = waveDevice;
                        waveOut.Init(multiplex);

                        player.referenceDevice = referenceDevice;
                        player2.referenceDevice = referenceDevice;

                        player.toneOverlap = settings.toneOverlap;
                        player2.toneOverlap = settings.toneOverlap;

                        waveOut.Play();
                    }
                    else
                    {

                        // no audio device 
                    }
                }                
                else
                {
                    // Both generators are retuned in place at the left generator's sample rate.
                    // SetNewParams restarts the pulse cycle and crossfades out of the previous
                    // tone.
                    player.referenceDevice = referenceDevice;
                    player2.referenceDevice = referenceDevice;

                    player.toneOverlap = settings.toneOverlap;
                    player2.toneOverlap = settings.toneOverlap;

                    // ASIO driver is always active, so reset when changing frequency
                    player.SetNewParams(player.sampleRate, 1, ref v, freq, settings.noiseQ, f0, v0);
                    player2.SetNewParams(player.sampleRate, 1, ref v, freq, settings.noiseQ, f0, v0);

                    // Player was created already
                }
            }
            // Handlers are attached on every call, outside the lock; any earlier subscription on
            // the same player is removed first. Only the left player's events are forwarded.
            player.OnClip -= Player_OnClip;
            player.OnUpdate -= Player_OnUpdate;
            player.OnClip += Player_OnClip;
            player.OnUpdate += Player_OnUpdate;
        }

        /// <summary>
        /// Forwards the event with the generator as sender, unlike clip reports.
        /// </summary>
        private void Player_OnUpdate(object sender, EventArgs e)
        {
            OnUpdate?.Invoke(sender, e);
        }

        /// <summary>
        /// Clip reports give this AudioPlayer as the sender.
        /// </summary>
        private void Player_OnClip(object sender, EventArgs e)
        {
            OnClip?.Invoke(this, e);
        }

        /// <summary>
        /// The driver string holds "[WASAPI]" followed by the endpoint ID. If no active endpoint
        /// matches, or enumeration throws, it throws an InvalidOperationException.
        /// </summary>
        private WasapiOut GetWASAPI(string driver, ref int rate, bool bShared)
        {
            driver = driver.Substring(8);
            MMDeviceEnumerator devEnum = new MMDeviceEnumerator();
            MMDevice device = null;
            string dev_name = driver;
            try
            {
                // If several endpoints carry the ID, the last one sets device and rate. If none
                // matches, dev_name is still the raw ID, so the error message names it.
                foreach (var dev in devEnum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                {
                    if (dev.ID == driver)
                    {
                        device = dev;
                        dev_name = dev.FriendlyName;
                        rate = device.AudioClient.MixFormat.SampleRate;
                    }
                }
            
            }
            catch
            {
            }
            if (device == null)
                throw new InvalidOperationException("No active audio output " + dev_name);

            AudioClientShareMode asm = bShared ? AudioClientShareMode.Shared : AudioClientShareMode.Exclusive;

            for (int i = 0; i < WaveOut.DeviceCount; i++)
            {
                var cap = WaveOut.GetCapabilities(i);
                dev_name.StartsWith(cap.ProductName);
            }

            // Event-driven output (the true flag) with a latency of 500 ms.
            return new WasapiOut(device,asm, true, 500);
        }

        /// <summary>
        /// Maps a legacy wave device index to its Core Audio endpoint by name and returns the
        /// endpoint's friendly name. The first active endpoint whose friendly name starts with the
        /// wave device's product name supplies sampleRate and bits from its mix format. A prefix
        /// test is used because the wave API's product name can be a truncated form of the friendly
        /// name. With no match it returns an empty string and leaves sampleRate and bits as they
        /// were. If anything throws, it returns the wave-out product name instead, even when the
        /// direction is capture.
        /// </summary>
        public static string GetAudioDevice(string driver, int waveDevice, ref int sampleRate, ref int bits,  DataFlow in_out)
        {
            try
            {
                MMDeviceEnumerator devEnum = new MMDeviceEnumerator();

                string product_name = "";

                if (in_out == DataFlow.Capture)
                {
                    WaveInCapabilities cap = WaveIn.GetCapabilities(waveDevice);
                    product_name = cap.ProductName;
                }
                else
                {
                    WaveOutCapabilities cap = WaveOut.GetCapabilities(waveDevice);
                    product_name = cap.ProductName;
                }
                foreach (MMDevice d in devEnum.EnumerateAudioEndPoints(in_out, DeviceState.Active))
                {
                    if (d.FriendlyName.StartsWith(product_name))
                    {
                        sampleRate = d.AudioClient.MixFormat.SampleRate;
                        bits = d.AudioClient.MixFormat.BitsPerSample;
                        return d.FriendlyName;
                    }
                }
                return "";
            }
            catch { }

            return WaveOut.GetCapabilities(waveDevice).ProductName;
        }

        /// <summary>
        /// Guards the build-or-retune step in PlayAudio.
        /// </summary>
        private object lock_it = new object();

        /// <summary>
        /// The getter reads only the left generator, while the setter updates both. With no
        /// generator the getter returns false and the setter does nothing. A generator that is not
        /// playing writes zeros but keeps its pulse timing running.
        /// </summary>
        public bool playing
        {
            get { return player?.playing == true; }
            set
            {
                if(player != null)
                    player.playing = value;
                if(player2 != null)
                    player2.playing = value;
            }
        }
        /// <summary>
        /// Follows the same pattern as playing. A muted generator still runs its pulse cycle, its
        /// crossfades and its semaphore turns.
        /// </summary>
        public bool mute
        {
            get { return player?.mute == true; }
            set
            {
                if (player != null)
                    player.mute = value;
                if (player2 != null)
                    player2.mute = value;
            }
        }
        /// <summary>
        /// True before the first build, after Stop, after an ASIO build that failed, and after a
        /// build with an unrecognised driver prefix.
        /// </summary>
        public bool stopped { get { return (waveOut == null && asioOut == null && wasapiOut == null); } }
        /// <summary>
        /// The generators are stopped first, so their next Read returns 0 and any turn they hold on
        /// the shared semaphore is given back. Then each open output is stopped, disposed and
        /// cleared. The generators themselves are kept, so playing, mute and sampleFunc still reach
        /// them.
        /// </summary>
        internal void Stop()
        {
            player?.Stop();
            player2?.Stop();

            if (waveOut != null)
            {
                waveOut.Stop();
                waveOut.Dispose();
                waveOut = null;
            }
            if (asioOut != null)
            {
                asioOut.Stop();
                asioOut.Dispose();
                asioOut = null;
            }
            if(wasapiOut !=null)
            {
                wasapiOut.Stop();
                wasapiOut.Dispose();
                wasapiOut = null;
            }
        }

        /// <summary>
        /// Reaches only the left generator, and returns null when there is no generator yet.
        /// </summary>
        public Func<WaveProvider32, double, int, int, int, bool, double> sampleFunc
        {
            get { return player != null ? player.sampleFunc : null; }
            set { if (player != null) player.sampleFunc = value; }
        }
    }
}
