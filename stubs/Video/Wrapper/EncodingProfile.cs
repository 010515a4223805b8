// Stand-in for the video encoder's EncodingProfile (PelbeTro.Video.CallBack.Wrapper.dll): reads a
// profile file in the plain XML format below.
//
// Profile file format (Data/Profiles/*.prx, *.pry, CustomProfile._prx; any text encoding with a
// byte order mark, or UTF-8):
//   <profile name="Name shown">
//     <video width="640" height="480" fps="25" vbrQuality="90" avgTimePerFrame="400000"/>
//     <audio vbrQuality="98" samplesPerSec="44100" sampleSize="10923" avgBytesPerSec="2147483480"/>
//   </profile>
// Numbers are written with the invariant culture. EncodingProfile reads the name, the video
// attributes width, height and vbrQuality (0-100), and the rate: 10,000,000 / avgTimePerFrame (the
// frame duration in 100-nanosecond units) where the file has it, so that a fractional rate such as
// 29.97 is kept (the program writes fps rounded), else fps. The rest is kept for the program, which
// writes the custom profile from CustomProfile._prx by replacing #Name#, #Width#, #Height#, #Fps#,
// #VideoVbrQuality#, #AvgTimePerFrame#, #AudioVbrQuality#, #SamplesPerSec#, #SampleSize# and
// #AvgBytesPerSec#.
using System.Globalization;
using System.Xml;

namespace PelbeTro.Video.CallBack
{
    /// <summary>
    /// The settings of a video encoding, read from a profile file.
    /// </summary>
    public class EncodingProfile
    {
        private string _name;
        private int _width;
        private int _height;
        private double _fps;
        private int _vbrQuality;

        /// <summary>
        /// Reads the profile file <paramref name="fileName"/>.
        /// </summary>
        public EncodingProfile(string fileName)
        {
            XmlDocument document = new XmlDocument();
            document.Load(fileName);
            XmlElement profile = document.DocumentElement;
            XmlElement video = (XmlElement)profile.SelectSingleNode("video");
            _name = profile.GetAttribute("name");
            _width = int.Parse(video.GetAttribute("width"), CultureInfo.InvariantCulture);
            _height = int.Parse(video.GetAttribute("height"), CultureInfo.InvariantCulture);
            string avgTimePerFrame = video.GetAttribute("avgTimePerFrame");
            _fps = (avgTimePerFrame.Length > 0) ? 10000000 / double.Parse(avgTimePerFrame, CultureInfo.InvariantCulture) : double.Parse(video.GetAttribute("fps"), CultureInfo.InvariantCulture);
            _vbrQuality = int.Parse(video.GetAttribute("vbrQuality"), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Name of the profile.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Frame width, in pixels.
        /// </summary>
        public int Width
        {
            get { return _width; }
        }

        /// <summary>
        /// Frame height, in pixels.
        /// </summary>
        public int Height
        {
            get { return _height; }
        }

        /// <summary>
        /// Frames per second.
        /// </summary>
        public double Fps
        {
            get { return _fps; }
        }

        /// <summary>
        /// Quality of the variable bit-rate video, 0 to 100.
        /// </summary>
        public int VBRQuality
        {
            get { return _vbrQuality; }
        }
    }
}
