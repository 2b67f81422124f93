using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Dalretro.Audio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalretro.Audio.Tests
{
    /// <summary>
    /// Starts the library as its programs do: the trial reminder shows, and is closed with its OK button.
    /// </summary>
    public static class Library
    {
        /// <summary>
        /// Guards the started flag, so the reminder is only awaited once per process even if
        /// constructors run on several threads.
        /// </summary>
        private static readonly object sync = new object();
        private static bool started;
        public static string ReminderTitle;
        public static bool ReminderClosedByOk;

        public static void Start()
        {
            lock (sync)
            {
                if (started)
                    return;
                // The clicker starts before the class constructor runs, so it is already watching
                // when the reminder shows and can close it, letting the constructor return.
                StartClicker();
                // Runs the static constructor of AudioCompressionManager at most once; this is
                // where the reminder appears, as it does in the library's programs.
                RuntimeHelpers.RunClassConstructor(typeof(AudioCompressionManager).TypeHandle);
                started = true;
            }
        }

        /// <summary>Closes the reminder with OK once it shows, and keeps its title.</summary>
        public static void StartClicker()
        {
            Thread clicker = new Thread(ClickOk);
            // A background thread does not keep the test process alive if the reminder never
            // shows.
            clicker.IsBackground = true;
            clicker.Start();
        }

        private static void ClickOk()
        {
            // Gives up after 60 seconds. ReminderTitle then stays null and the reminder test fails
            // instead of hanging.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (DateTime.Now < end)
            {
                Thread.Sleep(100);
                Form form;
                try
                {
                    form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "AboutForm" && f.Visible);
                }
                catch (InvalidOperationException)
                {
                    // OpenForms can change while another thread opens or closes a form, which
                    // breaks the enumeration; the next poll tries again.
                    continue;
                }
                if (form == null)
                    continue;
                // The form's controls belong to its UI thread, so the title is read and the click
                // made there.
                form.Invoke((MethodInvoker)delegate
                {
                    ReminderTitle = form.Text;
                    Button ok = form.Controls.OfType<Button>().First(b => b.Text == "OK");
                    ok.PerformClick();
                    // Checked after the click, so it shows that OK, and not some other path, set
                    // the result.
                    ReminderClosedByOk = form.DialogResult == DialogResult.OK;
                });
                return;
            }
        }
    }

    public static class Audio
    {
        public static byte[] PcmFormat(short channels, short bits, int rate)
        {
            return AudioCompressionManager.FormatBytes(AudioCompressionManager.GetPcmFormat(channels, bits, rate));
        }

        /// <summary>A 16-bit sine of the given frequency, the channels in phase and scaled 1, 1/2, ...</summary>
        public static byte[] Sine16(int channels, int rate, int frames, double hz = 440)
        {
            // Samples are interleaved, frame by frame. With 2 channels the peaks are 12000 and
            // 6000, well inside the short range.
            short[] s = new short[frames * channels];
            for (int i = 0; i < frames; i++)
                for (int c = 0; c < channels; c++)
                    s[i * channels + c] = (short)(12000 * Math.Sin(2 * Math.PI * hz * i / rate) / (c + 1));
            byte[] b = new byte[s.Length * 2];
            Buffer.BlockCopy(s, 0, b, 0, b.Length);
            return b;
        }

        public static short[] Samples(byte[] data)
        {
            // An odd trailing byte is dropped.
            short[] s = new short[data.Length / 2];
            Buffer.BlockCopy(data, 0, s, 0, s.Length * 2);
            return s;
        }

        public static byte[] Wav(byte[] format, byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            WaveWriter ww = new WaveWriter(ms, format);
            ww.WriteData(data);
            return ms.ToArray();
        }

        /// <summary>A new file's path with a space in its name, as users' paths often have.</summary>
        public static string TempFile(string extension)
        {
            // The "N" form gives 32 hex digits with no dashes, so each call names a new file.
            return Path.Combine(Path.GetTempPath(), "dalretro " + Guid.NewGuid().ToString("N") + extension);
        }

        public static string WriteWav(byte[] format, byte[] data)
        {
            string path = TempFile(".wav");
            File.WriteAllBytes(path, Wav(format, data));
            return path;
        }

        public static void ReadWav(string path, out WaveFormat format, out byte[] data)
        {
            using (WaveReader wr = new WaveReader(File.OpenRead(path)))
            {
                // The format is read before the data, in file order.
                format = AudioCompressionManager.GetWaveFormat(wr.ReadFormat());
                data = wr.ReadData();
            }
        }

        /// <summary>Runs the message loop of this thread until the condition holds or the time is out.</summary>
        public static bool Pump(Func<bool> until, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!until())
            {
                // The condition is tested before the deadline, so one that holds at the last
                // moment still returns true.
                if (DateTime.Now > end)
                    return false;
                Application.DoEvents();
                // Sleeping stops the wait from spinning one core between message checks.
                Thread.Sleep(5);
            }
            return true;
        }
    }
}
