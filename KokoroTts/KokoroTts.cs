// TestGirl.KokoroTts: the helper that WindowsTtsReader starts for its natural voices (StartKokoroServer) and feeds one
// request a line (GenerateKokoroSpeech). It loads the Kokoro model with ONNX Runtime and the voices from
// voices-v1.0.bin beside it, creates the ready file, then speaks each request into a 24 kHz 16-bit mono WAV.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace TestGirlTTS
{
    internal static class KokoroTts
    {
        private const int SampleRate = 24000;
        private const int StyleWidth = 256;
        private const int MaximumPhonemes = 510;
        // Kokoro v1.0's phoneme vocabulary: each symbol's token id stands at the same place in TokenIds. Token 0 pads
        // both ends of the input.
        private const string Symbols = ";:,.!?—…\"()“” \u0303ʣʥʦʨᵝꭧAIOQSTWYᵊabcdefhijklmnopqrstuvwxyzɑɐɒæβɔɕçɖðʤəɚɛɜɟɡɥɨɪʝɯɰŋɳɲɴøɸθœɹɾɻʁɽʂʃʈʧʊʋʌɣɤχʎʒʔˈˌːʰʲ↓→↗↘ᵻ";
        private static readonly byte[] TokenIds = { 1, 2, 3, 4, 5, 6, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 31, 33, 35, 36, 39, 41, 42, 43, 44, 45, 46, 47, 48, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59, 60, 61, 62, 63, 64, 65, 66, 67, 68, 69, 70, 71, 72, 75, 76, 77, 78, 80, 81, 82, 83, 85, 86, 87, 90, 92, 99, 101, 102, 103, 110, 111, 112, 113, 114, 115, 116, 118, 119, 120, 123, 125, 126, 128, 129, 130, 131, 132, 133, 135, 136, 138, 139, 140, 142, 143, 147, 148, 156, 157, 158, 162, 164, 169, 171, 172, 173, 177 };

        /// <summary>
        /// --server --model PATH --ready PATH: if the model or the voices cannot be loaded, the reason goes to the ready
        /// path + ".error.txt" and the helper exits 1.
        /// </summary>
        private static int Main(string[] args)
        {
            int model = Array.IndexOf(args, "--model") + 1, ready = Array.IndexOf(args, "--ready") + 1;
            if (!args.Contains("--server") || model <= 0 || ready <= 0 || model >= args.Length || ready >= args.Length)
            {
                Console.Error.WriteLine("Usage: TestGirl.KokoroTts --server --model PATH --ready PATH");
                return 2;
            }
            InferenceSession session;
            Dictionary<string, float[]> voices;
            try
            {
                session = new InferenceSession(args[model]);
                voices = LoadVoices(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[model])), "voices-v1.0.bin"));
                File.WriteAllText(args[ready], string.Empty);
            }
            catch (Exception error)
            {
                File.WriteAllText(args[ready] + ".error.txt", error.Message);
                return 1;
            }
            using (session)
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) Serve(session, voices, line);
            }
            return 0;
        }

        /// <summary>
        /// One request: 8 tab-separated fields, each Base64 of UTF-8: text file, WAV path, metadata path, error path, done
        /// path, voice, speed and volume 0-100. A failed request writes its error file; either way the done file comes last.
        /// </summary>
        private static void Serve(InferenceSession session, Dictionary<string, float[]> voices, string line)
        {
            string[] fields;
            try { fields = line.Split('\t').Select(field => Encoding.UTF8.GetString(Convert.FromBase64String(field))).ToArray(); }
            catch (FormatException error)
            {
                Console.Error.WriteLine("TestGirl.KokoroTts: unreadable request: " + error.Message);
                return;
            }
            if (fields.Length != 8)
            {
                Console.Error.WriteLine("TestGirl.KokoroTts: a request has 8 fields, not " + fields.Length + ".");
                return;
            }
            try
            {
                long[] tokens = Tokenize(Phonemize(File.ReadAllText(fields[0])));
                if (!voices.TryGetValue(fields[5], out float[] voice)) throw new ArgumentException("There is no voice named " + fields[5] + ".");
                // The style is the voice's row for this many phonemes.
                int row = Math.Min(tokens.Length - 2, voice.Length / StyleWidth - 1);
                var inputs = new[]
                {
                    NamedOnnxValue.CreateFromTensor("tokens", new DenseTensor<long>(tokens, new[] { 1, tokens.Length })),
                    NamedOnnxValue.CreateFromTensor("style", new DenseTensor<float>(voice.AsMemory(row * StyleWidth, StyleWidth), new[] { 1, StyleWidth })),
                    NamedOnnxValue.CreateFromTensor("speed", new DenseTensor<float>(new[] { float.Parse(fields[6], CultureInfo.InvariantCulture) }, new[] { 1 })),
                };
                using (var results = session.Run(inputs))
                    WriteWave(fields[1], results.First().AsEnumerable<float>().ToArray(), int.Parse(fields[7], CultureInfo.InvariantCulture) / 100f);
                File.WriteAllText(fields[2], "VOICE\t" + fields[5]);
            }
            catch (Exception error)
            {
                File.WriteAllText(fields[3], error.Message);
            }
            File.WriteAllText(fields[4], string.Empty);
        }

        private static string Phonemize(string text)
        {
            var startInfo = new ProcessStartInfo("espeak-ng") { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (string argument in new[] { "-q", "--ipa", "-v", "en-us", "--stdin" }) startInfo.ArgumentList.Add(argument);
            using (var process = Process.Start(startInfo))
            {
                process.StandardInput.Write(text);
                process.StandardInput.Close();
                string phonemes = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("espeak-ng could not phonemize the text.");
                return Regex.Replace(phonemes, @"\s+", " ").Trim();
            }
        }

        /// <summary>
        /// Symbols outside the vocabulary are dropped, and at most 510 are kept, padded with 0 at both ends.
        /// </summary>
        private static long[] Tokenize(string phonemes)
        {
            var tokens = phonemes.Select(symbol => Symbols.IndexOf(symbol)).Where(index => index >= 0).Take(MaximumPhonemes).Select(index => (long)TokenIds[index]);
            return tokens.Prepend(0L).Append(0L).ToArray();
        }

        /// <summary>
        /// voices-v1.0.bin is a NumPy .npz: a zip of .npy arrays, one float32 array of 510×1×256 for each voice.
        /// </summary>
        private static Dictionary<string, float[]> LoadVoices(string path)
        {
            var voices = new Dictionary<string, float[]>();
            using (var archive = ZipFile.OpenRead(path))
            {
                foreach (var entry in archive.Entries)
                {
                    using (var reader = new BinaryReader(entry.Open()))
                    {
                        // .npy: "\x93NUMPY", a version, the header's length, a header that names the type and shape, the data.
                        if (Encoding.ASCII.GetString(reader.ReadBytes(6), 1, 5) != "NUMPY") throw new InvalidDataException(entry.Name + " is not a NumPy array.");
                        int major = reader.ReadByte();
                        reader.ReadByte();
                        string header = Encoding.UTF8.GetString(reader.ReadBytes(major == 1 ? reader.ReadUInt16() : (int)reader.ReadUInt32()));
                        if (!header.Contains("'descr': '<f4'") || header.Contains("'fortran_order': True"))
                            throw new InvalidDataException(entry.Name + " is not a float32 array in C order.");
                        int count = Regex.Match(header, @"'shape': \(([^)]*)\)").Groups[1].Value
                            .Split(',', StringSplitOptions.RemoveEmptyEntries).Aggregate(1, (product, size) => product * int.Parse(size, CultureInfo.InvariantCulture));
                        var values = new float[count];
                        Buffer.BlockCopy(reader.ReadBytes(count * sizeof(float)), 0, values, 0, count * sizeof(float));
                        voices[Path.GetFileNameWithoutExtension(entry.FullName)] = values;
                    }
                }
            }
            return voices;
        }

        private static void WriteWave(string path, float[] audio, float volume)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + audio.Length * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(SampleRate);
                writer.Write(SampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(audio.Length * 2);
                foreach (float sample in audio) writer.Write((short)Math.Round(Math.Clamp(sample * volume, -1f, 1f) * short.MaxValue));
            }
        }
    }
}
