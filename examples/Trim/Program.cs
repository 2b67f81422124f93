using System;
using System.IO;
using Dalretro.Audio;

namespace Trim
{
    /// <summary>
    /// Trims an audio file: an MP3 with Mp3Reader and Mp3Writer, a WAV with AudioCompressionManager.Copy.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int skipSeconds, readSeconds;
            if (args.Length != 4 || !int.TryParse(args[2], out skipSeconds) || !int.TryParse(args[3], out readSeconds))
            {
                Console.Error.WriteLine("usage: Trim IN OUT SKIP_SECONDS READ_SECONDS");
                return 2;
            }

            if (string.Equals(Path.GetExtension(args[0]), ".mp3", StringComparison.OrdinalIgnoreCase))
            {
                byte[] data;
                using (Mp3Reader reader = new Mp3Reader(File.OpenRead(args[0])))
                    data = reader.ReadData(skipSeconds, readSeconds);
                using (Mp3Writer writer = new Mp3Writer(File.Create(args[1])))
                    writer.WriteData(data);
            }
            else
            {
                AudioCompressionManager.Copy(args[0], args[1], skipSeconds, readSeconds);
            }
            Console.WriteLine("Written: " + args[1]);
            return 0;
        }
    }
}
