/*
 * Models an audio track as a list of time spans, each segment holding a start and an end time as
 * doubles, with no added behavior.
 */
using System.Collections.Generic;

namespace PelbeTro.Comic
{

  public class AudioSegment
  {
    public double StartTime { get; set; }
    public double EndTime { get; set; }

    public AudioSegment(double startTime, double endTime)
    {
      this.StartTime = startTime;
      this.EndTime = endTime;
    }
  }

    public class AudioTrack : List<AudioSegment>
    {
        public AudioTrack()
        {
        }
    }
}
