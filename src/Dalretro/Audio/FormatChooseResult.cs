/*
 * Holds the outcome of a format choice: a result code, a pointer to the chosen format, and the
 * format tag and format names. All are set once in the constructor and exposed read-only.
 */
using System;

namespace Dalretro.Audio
{
    public class FormatChooseResult
    {
        private string formatName;
        private string selectedFormatTagName;
        /// <summary>
        /// Stored as given; this type neither allocates nor frees the memory it points to.
        /// </summary>
        private IntPtr selectedFormat;
        private int result;

        public FormatChooseResult(int result, IntPtr format, string formatTagName ,string formatName)
        {
            this.result = result;
            this.selectedFormat = format;
            this.selectedFormatTagName = formatTagName;
            this.formatName = formatName;
        }

        public String FormatName
        {
            get { return formatName; }
        }
 
        public string FormatTagName
        {
            get { return selectedFormatTagName; }
        }

        public IntPtr Format
        {
            get { return selectedFormat; }
        }

        public int Result
        {
            get { return result; }
        }
    }
}
