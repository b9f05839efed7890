using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TestGirlTTS.Tests
{
    public sealed class VoiceTests
    {
        [Fact]
        public void AWindowsVoiceSpeaksAppendedTextMovesTheMouthAndCleansUp()
        {
            using var player = new Player();
            string path = player.ReadAloud("Mia", "Windows Zira");
            File.AppendAllText(path, "Hello from Mia. This is the second sentence.");
            Assert.True(player.Until(() => player.Reader.IsSpeaking), player.Status);
            Assert.Equal("Speaking with Microsoft Zira Desktop…", player.Status);
            Assert.True(player.Until(() => player.Mouth("Mia tile") > 1f));
            // Speech must end and every block file in the temporary folder must be gone.
            Assert.True(player.Until(() => !player.Reader.IsSpeaking && player.BlockFiles.Length == 0));
        }

        [Fact]
        public void WithoutPowerShellOnPathTheReplyEndsInSpeechFailed()
        {
            using var player = new Player();
            string textPath = player.ReadAloud("Mia", "Windows Zira");
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", string.Join(":", path.Split(':').Where(folder => !File.Exists(Path.Combine(folder, "powershell.exe")))));
            try
            {
                File.AppendAllText(textPath, "Hello from Mia.");
                Assert.True(player.Until(() => player.Status.StartsWith("Speech failed: ")), player.Status);
                Assert.Contains("powershell.exe", player.Status);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void ANaturalVoiceSpeaksAtTheTilesPitchWithFallbackVisemesAndCleansUp()
        {
            using var player = new Player();
            string path = player.ReadAloud("Mia", "Natural Sarah");
            var slider = UnityEngine.GUI.drawnControls.Single(control => control.kind == "Slider").rect;
            // Clicks three quarters of the way along the slider, which the test expects to give a
            // pitch of 1.25.
            player.Do(Player.At("click", new UnityEngine.Vector2(slider.x + slider.width * 0.75f, slider.center.y)));
            File.AppendAllText(path, "Hello from Mia. This is a natural voice.");
            var statuses = new HashSet<string>();
            // Records each status seen while polling. The && false keeps Add from ever ending the
            // wait, so only IsSpeaking does, and the CPU message must be among the statuses seen.
            Assert.True(player.Until(() => statuses.Add(player.Status) && false || player.Reader.IsSpeaking), player.Status);
            Assert.Contains("Natural voice is generating speech on the CPU…", statuses);
            Assert.Equal("Speaking with af_sarah…", player.Status);
            Assert.Equal(1.25f, player.Scene.Host.GetComponent<UnityEngine.AudioSource>().pitch, 0.001f);
            Assert.True(player.Until(() => player.Mouth("Mia tile") > 1f));
            Assert.True(player.Until(() => !player.Reader.IsSpeaking && player.BlockFiles.Length == 0));
        }

        [Fact]
        public void StopDuringSynthesisEndsTheHelperAndTheNextReplyStartsItAgain()
        {
            using var player = new Player();
            string path = player.ReadAloud("Mia", "Natural Sarah");
            File.AppendAllText(path, "This reply is stopped.");
            Assert.True(player.Until(() => player.Status == "Natural voice is generating speech on the CPU…"), player.Status);
            player.Click("Stop");
            // Stop ends the helper at once, so its ready file is gone before any wait.
            Assert.False(File.Exists(player.KokoroReadyFile));
            player.Do("wait 0.5");
            Assert.Equal("Stopped.", player.Status);
            Assert.Empty(player.BlockFiles);
            File.AppendAllText(path, " This one is spoken.");
            Assert.True(player.Until(() => player.Reader.IsSpeaking), player.Status);
            // The next reply starts the helper again, which brings the ready file back.
            Assert.True(File.Exists(player.KokoroReadyFile));
        }

        [Fact]
        public void WithoutTheModelANaturalVoiceProducesNoAudio()
        {
            string model = Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "KokoroTts", "kokoro-v1.0.onnx");
            // Moving the model aside makes synthesis fail. The finally block puts it back because
            // tests share the build output and run one at a time.
            File.Move(model, model + ".aside");
            try
            {
                using var player = new Player();
                File.AppendAllText(player.ReadAloud("Mia", "Natural Sarah"), "Hello.");
                Assert.True(player.Until(() => player.Status == "The speech engine did not produce audio."), player.Status);
            }
            finally
            {
                File.Move(model + ".aside", model);
            }
        }

        [Fact]
        public void TheHelperAnswersAMissingTextFileWithItsErrorAndServesTheNextRequest()
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "KokoroTts");
            string work = Directory.CreateTempSubdirectory("kokoro-").FullName;
            File.WriteAllText(Path.Combine(work, "here.txt"), "Hello there.");
            var helper = Process.Start(new ProcessStartInfo(Path.Combine(folder, "TestGirl.KokoroTts.exe"))
            {
                ArgumentList = { "--server", "--model", Path.Combine(folder, "kokoro-v1.0.onnx"), "--ready", Path.Combine(work, "ready") },
                WorkingDirectory = folder,
                RedirectStandardInput = true,
            });
            // Each request is one line of seven tab-separated fields, each one Base64 of UTF-8.
            // The first five are paths inside the work folder, and the last three are the voice
            // name and two numbers that are not paths.
            string Request(string text, string stem) => string.Join("\t", new[] { text, stem + ".wav", stem + ".tsv", stem + ".error", stem + ".done" }
                .Select(field => Path.Combine(work, field)).Append("af_sky").Append("1").Append("100").Select(field => Convert.ToBase64String(Encoding.UTF8.GetBytes(field))));
            helper.StandardInput.WriteLine(Request("missing.txt", "first"));
            helper.StandardInput.WriteLine(Request("here.txt", "second"));
            // Closing standard input ends the request stream, so the helper is expected to exit
            // after both requests.
            helper.StandardInput.Close();
            Assert.True(helper.WaitForExit(30000));
            // The missing text yields an error file and still a done file, and the helper goes on
            // to serve the second request.
            Assert.StartsWith("Could not find file", File.ReadAllText(Path.Combine(work, "first.error")));
            Assert.True(File.Exists(Path.Combine(work, "first.done")));
            // A length above 44 bytes, the size of a plain WAV header, means some sample data was
            // written.
            Assert.True(new FileInfo(Path.Combine(work, "second.wav")).Length > 44);
            Assert.Equal("VOICE\taf_sky", File.ReadAllText(Path.Combine(work, "second.tsv")));
            Assert.True(File.Exists(Path.Combine(work, "second.done")));
        }
    }
}
