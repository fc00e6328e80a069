using System;
using NORRARO.Shared.Config.Vridge.Network;

namespace NORRARO.Shared.Config.Vridge
{
    public class EncoderSettings
    {
        public EncoderType PrefEncoder { get; set; }

        public TrackingSource TrackingSource;
        public EncoderCodec Codec { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        
        [Newtonsoft.Json.JsonIgnore]
        public int Framerate { get { return IsHalfFPS ? 30 : 60; } }

        public int BitrateMbps { get; set; }
        public bool IsHalfFPS { get; set; }

        public bool AllowNVENC { get; set; }
        public bool ForceIntelQS { get; set; }
        public int VersionStamp { get; set; }
        public int Renderscale { get; set; }
        public string PresetName { get; set; }
        public bool IsAdvancedExpanded { get; set; }
        public bool IgnoreAutoAdjustments { get; set; }

        public bool UseLegacyProfile { get; set; }

        public bool SteamvrWatchdog { get; set; }
        public bool SteamvrFakeSensor { get; set; }
        public int SteamvrDisplayMode { get; set; }
        public bool HasAudio { get; set; }
        //Keep in mind, we can't break older settings file, so do not delete or changetypes of old ones. 

        public override string ToString()
        {
            return string.Format("{0} x {1} @ {2} Mbps, half fps: {3}, prefEncoder: {4} tracking: {5}, renderscale: {6}, legacyProfile: {7}", Width, Height, BitrateMbps, IsHalfFPS, PrefEncoder, TrackingSource, Renderscale, UseLegacyProfile);
        }

        public EncoderSettings(int width, int height, int bitrateMbps, bool isHalfFPS)
            :this()
        {
            this.Width = width;
            this.Height = height;
            this.BitrateMbps = bitrateMbps;
            this.IsHalfFPS = isHalfFPS;
            TrackingSource = TrackingSource.PhoneOrientation;
            this.Renderscale = 125;
            Codec = EncoderCodec.H264;
            SteamvrFakeSensor = true;
        }

        public EncoderSettings()
        {
            TrackingSource = TrackingSource.PhoneOrientation;
            this.Renderscale = 125;
            Codec = EncoderCodec.H264;
            HasAudio = true;
        }

        public static EncoderSettings GetSettings()
        {
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<EncoderSettings>(System.IO.File.ReadAllText("Config/vridgeQuality.cfg"));

            }
            catch(Exception)
            {
                return null;
            }
        }
    }
}
