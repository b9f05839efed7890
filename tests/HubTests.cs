/*
 * Tests the hub panel by clicking its buttons by their text, then checking drawn texts, scene
 * objects, tile cameras and the PlayerPrefs file written under the player's home. Each test builds
 * and disposes its own Player. Waits let frames run before effects such as saving or removing a
 * tile are checked. One test answers a real file dialog on the X display from a background task
 * started before the click that opens it.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace TestGirlTTS.Tests
{
    public sealed class HubTests
    {
        [Fact]
        public void PlusAddsAnExpandedNewCharacterTileOnTheCanvas()
        {
            using var player = new Player();
            player.Click("+");
            // The new tile's header is taken as the last button whose text starts with "New".
            Assert.Equal("New Character", player.Texts("Button").Last(text => text.StartsWith("New")));
            Assert.Equal("New Character", player.Texts("TextField").First());
            Assert.Contains("New Character", player.Texts("Label"));
            Assert.NotNull(ExampleScene.Face("Test Girl tile"));
            // With the middle tile deleted, a new tile's camera still sees its own character alone.
            player.Click("×", 1);
            player.Click("+");
            object Field(object tile, string name) => tile.GetType().GetField(name).GetValue(tile);
            // The private tile list is read by reflection, taking each tile's public Camera and
            // Character fields.
            var tiles = ((IEnumerable)typeof(WindowsTtsReader).GetField("entourageTiles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(player.Reader))
                .Cast<object>().Select(tile => (Camera: (Camera)Field(tile, "Camera"), Character: (GameObject)Field(tile, "Character"))).ToArray();
            // `<<` binds tighter than `&`, so each mask is tested against its character's layer
            // bit. Every tile's camera must see exactly one character, and that character must be
            // its own.
            Assert.All(tiles, tile => Assert.Equal(new[] { tile.Character },
                tiles.Select(other => other.Character).Where(character => (tile.Camera.cullingMask & 1 << character.layer) != 0)));
        }

        [Fact]
        public void HideAllPopInAndEachTilesToggleSetWhatTheCanvasShows()
        {
            using var player = new Player();
            player.Click("◉");
            // The first ◉ or ○ button is skipped; the two after it, one per tile, must both read ○
            // after hiding all.
            Assert.Equal(new[] { "○", "○" }, player.Texts("Button").Where(text => text == "◉" || text == "○").Skip(1));
            Assert.DoesNotContain("Mia", player.Texts("Label"));
            player.Click("○");
            Assert.Contains("Mia", player.Texts("Label"));
            player.Click("↶");
            Assert.DoesNotContain("Mia", player.Texts("Label"));
            player.Click("○", 1);
            // Only one label follows the first two, and it is Test Girl's.
            Assert.Equal(new[] { "Test Girl" }, player.Texts("Label").Skip(2).Take(1));
            Assert.True(Camera.main.enabled);
        }

        [Fact]
        public void MuteTogglesTheSpeechSourceAndTheLayoutIsSavedSoonAfter()
        {
            using var player = new Player();
            player.Click("♪");
            Assert.True(player.Scene.Host.GetComponent<AudioSource>().mute);
            // The layout is a JSON string stored inside the PlayerPrefs JSON, so its quotes appear
            // escaped in the file.
            player.Do("wait 0.4");
            Assert.Contains("\\\"muted\\\":true", File.ReadAllText(Path.Combine(player.Home, ".config", "unity3d", "PlayerPrefs.json")));
            player.Click("♪");
            Assert.False(player.Scene.Host.GetComponent<AudioSource>().mute);
        }

        [Fact]
        public void DeleteHidesTheHostTileAndDestroysAnother()
        {
            using var player = new Player();
            // The second × deletes the host's tile. The host is kept with every renderer disabled,
            // while Mia's tile stays.
            player.Click("×", 1);
            Assert.DoesNotContain("Test Girl", player.Texts("Button"));
            Assert.Null(Camera.main);
            Assert.All(player.Scene.Host.GetComponentsInChildren<Renderer>(true), renderer => Assert.False(renderer.enabled));
            Assert.NotNull(ExampleScene.Face("Mia tile"));
            player.Click("×");
            // The wait runs frames so the removal has taken effect before the face is looked up.
            player.Do("wait 0.1");
            Assert.Null(ExampleScene.Face("Mia tile"));
            Assert.DoesNotContain("Mia", player.Texts("Button"));
        }

        [Fact]
        public void AHeaderExpandsRenamesAndSwitchesItsLabelOnRightClick()
        {
            using var player = new Player();
            player.Click("Test Girl");
            // The second "Test Girl" control is the name field of the expanded header. Four
            // backspaces remove "Girl" before "Star" is typed.
            player.Click("Test Girl", 1);
            player.Do("backspace 4");
            player.Do("type Star");
            Assert.Equal("Test Star", player.Texts("Button").Single(text => text.StartsWith("Test S")));
            player.Do(Player.At("rightclick", player.Control("Mia").rect.center));
            player.Do("quit");
            string saved = File.ReadAllText(Path.Combine(player.Home, ".config", "unity3d", "PlayerPrefs.json"));
            // The saved fields are matched as one exact run, so reordering them or changing any
            // listed value fails this check.
            Assert.Contains("\\\"labelRed\\\":1,\\\"labelGreen\\\":0.41,\\\"labelBlue\\\":1,\\\"labelAlpha\\\":1,\\\"cameraPanX\\\":0,\\\"cameraPanY\\\":0,\\\"cameraZoom\\\":1,\\\"labelFont\\\":0", saved);
            Assert.Contains("\\\"name\\\":\\\"Test Star\\\"", saved);
        }

        [Fact]
        public void TheModelDropdownSwapsTheTilesCharacter()
        {
            using var player = new Player();
            player.Click("Mia");
            player.Click("Mia  ▾");
            // The three entries right after the open dropdown's button are the model choices.
            Assert.Equal(new[] { "Test Girl", "Mia", "Kay" }, player.Texts("Button").SkipWhile(text => text != "Mia  ▾").Skip(1).Take(3));
            player.Click("Kay");
            player.Do("wait 0.1");
            Assert.Contains("Kay  ▾", player.Texts("Button"));
            Assert.NotNull(ExampleScene.Face("Kay tile"));
            Assert.Null(ExampleScene.Face("Mia tile"));
        }

        [Fact]
        public void TheVoiceDropdownAndPitchSliderSetTheTilesVoice()
        {
            using var player = new Player();
            player.Click("Mia");
            player.Click("Natural Heart  ▾");
            player.Click("Windows Zira");
            Assert.Contains("Windows Zira  ▾", player.Texts("Button"));
            var slider = GUI.drawnControls.Single(control => control.kind == "Slider").rect;
            // A click three quarters along the only drawn slider is expected to show 1.25x.
            player.Do(Player.At("click", new Vector2(slider.x + slider.width * 0.75f, slider.center.y)));
            Assert.Contains("1.25x", player.Texts("Label"));
        }

        [Fact]
        public void TheInputSourceTogglesBetweenATypedTextFileAndAPastedCodexId()
        {
            using var player = new Player();
            player.Click("Test Girl");
            player.Click("[ ] Text file");
            Assert.Contains("Browse", player.Texts("Button"));
            // The path field is the last text field drawn, and it is clicked to take focus before
            // typing.
            player.Do(Player.At("click", GUI.drawnControls.Last(control => control.kind == "TextField").rect.center));
            player.Do("type /tmp/story.txt");
            Assert.Contains("/tmp/story.txt", player.Texts("TextField"));
            player.Click("[ ] Codex ID");
            // The clipboard holds the id padded with spaces and a tab, and the pasted field must
            // hold it trimmed.
            player.Do("copy   019f-new-id \t");
            player.Click("Paste");
            Assert.Equal("019f-new-id", player.Texts("TextField").Last());
        }

        [Fact]
        public async Task BrowsePicksTheTextFileInTheDialogAndACancelledDialogChangesNothing()
        {
            using var player = new Player();
            string picked = Path.Combine(player.Home, "picked.txt");
            // An empty file is created in the test home so the dialog has a real path to pick.
            File.WriteAllText(picked, string.Empty);
            player.Click("Mia");
            string before = player.Texts("TextField").Last();
            // Escape cancels the dialog, and the field must keep its previous text.
            var answer = Dialog("key Escape");
            player.Click("Browse");
            await answer;
            Assert.Equal(before, player.Texts("TextField").Last());
            // Typing "/" opens the file chooser's location entry. The rest of the path follows
            // after a pause, which is why the path's leading slash is dropped with Substring(1).
            answer = Dialog("key ctrl+a", "type /", "sleep 0.5", "type --delay 30 " + picked.Substring(1), "key Return");
            player.Click("Browse");
            await answer;
            Assert.Equal(picked, player.Texts("TextField").Last());
        }

        /// <summary>
        /// Answers the file dialog as the user would once it shows on the X display. Keys sent before it takes input
        /// are lost, so they go again until it closes; one that never does is closed, failing the test.
        /// </summary>
        private static Task Dialog(params string[] keys) => Task.Run(() =>
        {
            // --sync blocks until a visible window of that class exists.
            Xdotool("search --sync --onlyvisible --class zenity");
            for (int attempt = 0; attempt < 10; attempt++)
            {
                Thread.Sleep(500);
                // xdotool exits non-zero when the search finds no window, which means the dialog
                // has closed. Keys are resent at most ten times, 500 ms apart.
                if (Xdotool("search --onlyvisible --class zenity windowfocus --sync") != 0) return;
                foreach (string key in keys) Xdotool(key);
            }
            Process.Start("pkill", "-f \"zenity --file-selection\"").WaitForExit();
        });

        private static int Xdotool(string arguments)
        {
            // The exit code is returned so callers can tell whether a search matched.
            using var process = Process.Start("xdotool", arguments);
            process.WaitForExit();
            return process.ExitCode;
        }

        [Fact]
        public void PauseWithNothingPlayingSaysSoOnTheHub()
        {
            using var player = new Player();
            // Pause with nothing playing must leave this message in the status line.
            player.Click("Pause");
            Assert.Equal("Nothing is playing to pause.", player.Status);
        }
    }
}
