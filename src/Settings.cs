namespace Earful
{
    /// <summary>
    /// Test settings shared by the device dialog and the players.
    /// </summary>
    public class Settings
    {
        // 1 adds the 1 kHz reference tone at initVolume.
        public int testType;
        // Levels in dB.
        public double initVolume;
        public double maxVolumeDB;
        public double noiseQ;
        public bool wasapiExclusive;
        public bool wasapiRefExclusive;
        // A fraction, e.g. 0.5 for the dialog's 50%.
        public double toneOverlap = 0.5;
        // Positions in the dialog's device list; -1 is no device.
        public int refdriver = -1;
        public int driver = -1;
        // dBFS.
        public double refVolumeDB = -60;
    }
}
