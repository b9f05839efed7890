// Stand-in for the Windows speech engine (System.Speech): a SpeechSynthesizer with only the members that
// WindowsTtsSynthesize.ps1 calls. It speaks through Debian's espeak-ng: the WAV is what espeak-ng speaks for the
// SSML, with the volume and rate passed on, and the word and viseme events are raised with positions spread over
// that WAV's length from the text's words and letters.
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Speech.Synthesis
{
    public sealed class VoiceInfo
    {
        internal VoiceInfo(string name, string espeakVoice)
        {
            Name = name;
            EspeakVoice = espeakVoice;
        }

        public string Name { get; }
        internal string EspeakVoice { get; }
    }

    public sealed class SpeakProgressEventArgs : EventArgs
    {
        internal SpeakProgressEventArgs(TimeSpan audioPosition, string text)
        {
            AudioPosition = audioPosition;
            Text = text;
        }

        public TimeSpan AudioPosition { get; }
        public string Text { get; }
    }

    public sealed class VisemeReachedEventArgs : EventArgs
    {
        internal VisemeReachedEventArgs(TimeSpan audioPosition, int viseme, TimeSpan duration)
        {
            AudioPosition = audioPosition;
            Viseme = viseme;
            Duration = duration;
        }

        public TimeSpan AudioPosition { get; }
        public int Viseme { get; }
        public TimeSpan Duration { get; }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        // The voices installed in this engine, each spoken by an espeak-ng voice.
        private static readonly VoiceInfo[] InstalledVoices =
        {
            new VoiceInfo("Microsoft Zira Desktop", "en-us+f3"),
            new VoiceInfo("Microsoft David Desktop", "en-us+m3"),
            new VoiceInfo("Microsoft Mark", "en-us+m1"),
        };
        // The viseme of each letter from a to z, numbered as the Windows engine numbers them (21 closes the lips).
        private static readonly int[] LetterVisemes = { 1, 21, 16, 19, 4, 18, 20, 12, 6, 16, 20, 14, 21, 19, 8, 21, 20, 13, 15, 19, 7, 18, 7, 15, 6, 15 };
        private string wavePath;

        public VoiceInfo Voice { get; private set; } = InstalledVoices[0];
        /// <summary>
        /// 0 to 100.
        /// </summary>
        public int Volume { get; set; } = 100;
        /// <summary>
        /// -10 to 10: each 10 steps speak three times faster.
        /// </summary>
        public int Rate { get; set; }
        public event EventHandler<SpeakProgressEventArgs> SpeakProgress;
        public event EventHandler<VisemeReachedEventArgs> VisemeReached;

        public void SelectVoice(string name)
        {
            Voice = InstalledVoices.FirstOrDefault(voice => voice.Name == name)
                ?? throw new ArgumentException("Cannot set voice. No voice named '" + name + "' is installed.");
        }

        public void SetOutputToWaveFile(string path) => wavePath = path;
        public void SetOutputToNull() => wavePath = null;

        public void SpeakSsml(string textToSpeak)
        {
            int wordsPerMinute = (int)Math.Round(175 * Math.Pow(3, Rate / 10.0));
            var startInfo = new ProcessStartInfo("espeak-ng") { RedirectStandardInput = true, RedirectStandardError = true };
            foreach (string argument in new[] { "-m", "-v", Voice.EspeakVoice, "-a", Volume.ToString(CultureInfo.InvariantCulture),
                "-s", wordsPerMinute.ToString(CultureInfo.InvariantCulture), "-w", wavePath, "--stdin" })
                startInfo.ArgumentList.Add(argument);
            using (var process = Process.Start(startInfo))
            {
                process.StandardInput.Write(textToSpeak);
                process.StandardInput.Close();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("espeak-ng could not speak: " + error.Trim());
            }
            // espeak-ng writes a plain 44-byte header, with the bytes per second at offset 28.
            byte[] wave = File.ReadAllBytes(wavePath);
            double seconds = (wave.Length - 44) / (double)BitConverter.ToInt32(wave, 28);
            string[] words = Regex.Matches(XElement.Parse(textToSpeak).Value, @"\S+").Select(match => match.Value).ToArray();
            double letter = seconds / Math.Max(1, words.Sum(word => word.Length)), position = 0;
            foreach (string word in words)
            {
                SpeakProgress?.Invoke(this, new SpeakProgressEventArgs(TimeSpan.FromSeconds(position), word));
                foreach (char character in word.ToLowerInvariant())
                {
                    int viseme = character >= 'a' && character <= 'z' ? LetterVisemes[character - 'a'] : 0;
                    VisemeReached?.Invoke(this, new VisemeReachedEventArgs(TimeSpan.FromSeconds(position), viseme, TimeSpan.FromSeconds(letter)));
                    position += letter;
                }
            }
        }

        public void Dispose() { }
    }
}
