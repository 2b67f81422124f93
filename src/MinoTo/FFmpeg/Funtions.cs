/*
 * Static helpers that turn FFmpeg output text into seconds. The Extract methods cut a line down to
 * its time text, and the two ToSeconds methods, which have identical bodies, convert fixed-width
 * hh:mm:ss.xx text to a float.
 */
using System;
using System.Globalization;

namespace MinoTo.FFmpeg
{
    public static class Funtions
    {
        static public float TotalStringToSeconds(string duration)
        {
            float seconds = 0;
            string strTemp = duration.Trim();
            // Reads fixed positions after trimming: hours, minutes, seconds and hundredths. For
            // example, "01:02:03.45" gives 3600+120+3+0.45 = 3723.45. Text shorter than 11
            // characters makes Substring throw.
            seconds = Convert.ToSingle(Convert.ToDouble(strTemp.Substring(0, 2)) * 60 * 60) + Convert.ToSingle(Convert.ToDouble(strTemp.Substring(3, 2)) * 60) + Convert.ToSingle(Convert.ToDouble(strTemp.Substring(6, 2)) + Convert.ToSingle(Convert.ToDouble("00." + strTemp.Substring(9, 2), CultureInfo.InvariantCulture)));
            return seconds;
        }

        static public string ExtractDuration(string durationstring)
        {
            string duration = "";
            // The label is replaced with two spaces rather than removed, and any text around the
            // time is kept.
            duration = durationstring.Replace("Duration:", "  ");
            return duration;

        }

        static public string ExtractTime(string timestring)
        {
            string currenttime = "";
            if (timestring.Contains("time="))
            {
                if (timestring.Contains("bitrate"))
                {
                    int timeIndex = timestring.IndexOf("time=");
                    int bitrateIndex = timestring.IndexOf("bitrate=");
                    // Takes the text between "time=" and "bitrate=", so "time=00:00:05.12
                    // bitrate=" yields "00:00:05.12 " with its trailing space. The result stays
                    // empty if "time=" or "bitrate" is missing.
                    currenttime = timestring.Substring(timeIndex + 5, bitrateIndex - (timeIndex + 5));
                }

            }

            return currenttime;
        }


        static public float CurrentStringToSeconds(string timestring)
        {
            float seconds = 0;
            string strTemp = timestring.Trim();
            seconds = Convert.ToSingle(Convert.ToDouble(strTemp.Substring(0, 2)) * 60 * 60) + Convert.ToSingle(Convert.ToDouble(strTemp.Substring(3, 2)) * 60) + Convert.ToSingle(Convert.ToDouble(strTemp.Substring(6, 2)) + Convert.ToSingle(Convert.ToDouble("00." + strTemp.Substring(9, 2), CultureInfo.InvariantCulture)));
            return seconds;
        }
       }
}
