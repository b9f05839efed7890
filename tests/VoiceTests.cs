using System;
using System.IO;
using System.Linq;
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
    }
}
