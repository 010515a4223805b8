using System.Globalization;
using System.Xml;
using PelbeTro.Video.CallBack;

namespace PelbeTro.Comic
{
    /// <summary>
    /// An encoding profile as the export dialog lists it: the profile, the name shown, and the audio
    /// settings read from the profile file (the encoder's profile gives only the video ones).
    /// </summary>
    public class BoxedProfile
    {
        private EncodingProfile _profile;
        private string _name;
        private int _samplesPerSec;
        private int _vbrQuality;

        /// <summary>
        /// Boxes <paramref name="profile"/>, read from <paramref name="fileName"/>, under
        /// <paramref name="name"/>.
        /// </summary>
        public BoxedProfile(EncodingProfile profile, string name, string fileName)
        {
            Update(profile, name, fileName);
        }

        /// <summary>
        /// Gets the encoding profile.
        /// </summary>
        public EncodingProfile Profile
        {
            get { return _profile; }
        }

        /// <summary>
        /// Gets the audio sampling rate, in samples per second.
        /// </summary>
        public int SamplesPerSec
        {
            get { return _samplesPerSec; }
        }

        /// <summary>
        /// Gets the quality of the variable bit-rate audio, 0 to 100.
        /// </summary>
        public int VBRQuality
        {
            get { return _vbrQuality; }
        }

        /// <summary>
        /// Replaces the boxed profile with <paramref name="profile"/>, read from
        /// <paramref name="fileName"/>, under <paramref name="name"/>.
        /// </summary>
        public void Update(EncodingProfile profile, string name, string fileName)
        {
            _profile = profile;
            _name = name;
            XmlDocument document = new XmlDocument();
            document.Load(fileName);
            XmlElement audio = (XmlElement)document.DocumentElement.SelectSingleNode("audio");
            _samplesPerSec = int.Parse(audio.GetAttribute("samplesPerSec"), CultureInfo.InvariantCulture);
            _vbrQuality = int.Parse(audio.GetAttribute("vbrQuality"), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the name shown in the list.
        /// </summary>
        public override string ToString()
        {
            return _name;
        }
    }
}
