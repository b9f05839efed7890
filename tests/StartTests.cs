/*
 * Checks what the scene does on start. The first run seeds the tile layout and saves it to the
 * PlayerPrefs file, and a rig without mouth shapes sets an error status. A second start in the
 * same HOME restores the saved layout, mute flag and voices, and drops a tile whose model the
 * scene lacks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace TestGirlTTS.Tests
{
    public sealed class StartTests
    {
        private static string PrefsPath(string home) => Path.Combine(home, ".config", "unity3d", "PlayerPrefs.json");

        [Fact]
        public void FirstStartSeedsMiaThenTestGirlSavesTheLayoutAndBindsTheMouth()
        {
            using var player = new Player();
            // The tile headers are the buttons after the first ×, leaving out the × and ◉ buttons
            // among them.
            var headers = player.Texts("Button").SkipWhile(text => text != "×").Where(text => text != "×" && text != "◉").ToArray();
            Assert.Equal(new[] { "Mia", "Test Girl" }, headers);
            var layout = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PrefsPath(player.Home)))["Entourage.CharacterLayout.v1"];
            Assert.Contains("\"name\":\"Mia\"", layout);
            Assert.Equal("Paste text below, then press Read.", player.Status);
            Assert.True(player.Scene.Host.GetComponent<TestGirlPresenceMotion>().enabled);
            Assert.Contains("CODEX_TTS_WATCHER: started; enabled=True", player.Log);
            // The helper's ready file appears at start even though no speech has been asked for.
            Assert.True(player.Until(() => File.Exists(player.KokoroReadyFile)));
        }

        [Fact]
        public void ACharacterWithoutMouthShapesSetsTheErrorStatus()
        {
            using var player = new Player(start: false);
            // An empty mesh has no blend shapes, so the mouth lookup fails once Start runs.
            player.Scene.Host.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh = new Mesh();
            player.Start();
            Assert.Equal("Test Girl's A/E/I/O/U mouth shapes were not found.", player.Status);
        }

        [Fact]
        public void ASecondStartRestoresTheSavedLayoutAndDropsATileWithoutItsPrefab()
        {
            string home;
            string[] before;
            using (var first = new Player())
            {
                home = first.Home;
                first.Click("♪");
                first.Click("Test Girl");
                first.Click("Natural Sarah  ▾");
                first.Click("Windows David");
                first.Do("drag 900 300 950 250");
                first.Do("wait 0.5");
                // Every drawn control is captured for comparison after the restart, except the
                // status label, whose text differs between runs.
                before = GUI.drawnControls.Where(control => control.text != first.Status).Select(control => control.ToString()).ToArray();
            }
            var prefs = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PrefsPath(home)));
            string layout = prefs["Entourage.CharacterLayout.v1"];
            // Adds an entry for a model the scene lacks, just before the closing bracket of the
            // array.
            prefs["Entourage.CharacterLayout.v1"] = layout.Insert(layout.LastIndexOf(']'), ",{\"name\":\"Ghost\",\"modelName\":\"Nobody\",\"voiceName\":\"Natural Sky\"}");
            File.WriteAllText(PrefsPath(home), JsonSerializer.Serialize(prefs));

            using var second = new Player(home);
            // The mute set with ♪ in the first run comes back on the second start.
            Assert.True(second.Scene.Host.GetComponent<AudioSource>().mute);
            Assert.Equal(before, GUI.drawnControls.Where(control => control.text != second.Status).Select(control => control.ToString()).ToArray());
            Assert.Equal("Nobody is not available in this scene yet.", second.Status);
        }
    }
}
