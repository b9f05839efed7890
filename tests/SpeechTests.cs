/*
 * Drives the example scene through Player to check the speech pipeline end to end: which new text
 * the watchers queue, the reader's private text rules reached by reflection, the playback buttons,
 * mouth and presence motion on the rigs, and pause, focus and quit handling. Each test owns a
 * fresh HOME and polls frames with Until until the reader reacts.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace TestGirlTTS.Tests
{
    public sealed class SpeechTests
    {
        /// <summary>
        /// Builds one session-log JSONL line by plain concatenation with no escaping, so callers
        /// must pass no quotes or backslashes.
        /// </summary>
        private static string Message(string id, string role, string type, string text) =>
            "{\"type\":\"response_item\",\"payload\":{\"type\":\"message\",\"id\":\"" + id + "\",\"role\":\"" + role +
            "\",\"content\":[{\"type\":\"" + type + "\",\"text\":\"" + text + "\"}]}}";

        /// <summary>
        /// Regex.Escape makes the expected line match literally, and the result is how often it
        /// occurs in the whole log.
        /// </summary>
        private static int Count(string log, string line) => Regex.Matches(log, Regex.Escape(line)).Count;

        [Fact]
        public void TheCodexWatcherSpeaksEachNewAssistantReplyOnceByTheTileWithItsId()
        {
            // Start is held back until both session files exist and one of them already holds a
            // reply.
            using var player = new Player(start: false);
            string folder = Directory.CreateDirectory(Path.Combine(player.Home, ".codex", "sessions", "2026", "12", "18")).FullName;
            string first = Path.Combine(folder, "rollout-019f8540-8f88-76e3-9433-07b06813a3e2.jsonl");
            string second = Path.Combine(folder, "copy-019f8540-8f88-76e3-9433-07b06813a3e2.jsonl");
            File.WriteAllLines(first, new[] { Message("m1", "assistant", "output_text", "Said before the start.") });
            File.WriteAllText(second, string.Empty);
            player.Start();
            player.Do("wait 1");
            File.AppendAllLines(first, new[]
            {
                Message("u1", "user", "input_text", "A question."),
                "{\"type\":\"response_item\",\"payload\":{\"type\":\"reasoning\",\"id\":\"r1\"}}",
                Message("m2", "assistant", "output_text", "A new reply."),
            });
            player.Do("wait 1");
            File.AppendAllLines(second, new[] { Message("m2", "assistant", "output_text", "A new reply.") });
            File.WriteAllLines(first, new[] { Message("m2", "assistant", "output_text", "A new reply.") });
            player.Do("wait 1");
            File.AppendAllLines(first, new[] { Message("m3", "assistant", "output_text", "Another reply.") });
            player.Do("wait 1");
            string log = player.Log;
            // Expected counts per id: m1 was there before start, u1 is a user message and r1 is
            // reasoning, so each is 0. m2 reaches the watcher three times, through the append, the
            // copy file and the rewrite, yet is queued once. m3 is a fresh append, so it is queued
            // once.
            Assert.Equal(new[] { 0, 0, 0, 1, 1 }, new[] { "m1", "u1", "r1", "m2", "m3" }.Select(id => Count(log, "queued assistant reply " + id)));
        }

        [Fact]
        public void TheTextFileWatcherSpeaksOnlyAppendedTextRereadsATruncatedFileAndWaitsForAMissingOne()
        {
            using var player = new Player();
            string path = player.ReadAloud("Mia", "Natural Sky");
            int Spoken() => Count(player.Log, "ENTOURAGE_TEXT_WATCHER: queued appended text for Mia.");
            // The text that ReadAloud wrote before the watcher took the file's length as its start
            // is not spoken.
            Assert.Equal(0, Spoken());
            File.AppendAllText(path, "Appended.");
            player.Do("wait 1");
            Assert.Equal(1, Spoken());
            // The new content is shorter than the old length, so the file counts as truncated and
            // is read again.
            File.WriteAllText(path, "Short.");
            player.Do("wait 1");
            Assert.Equal(2, Spoken());
            File.Delete(path);
            player.Do("wait 1");
            // A file that returns after deletion is not spoken. Its text becomes the new start,
            // and only the later append raises the count to 3.
            File.WriteAllText(path, "There when it came back.");
            player.Do("wait 1");
            Assert.Equal(2, Spoken());
            File.AppendAllText(path, " Then appended.");
            player.Do("wait 1");
            Assert.Equal(3, Spoken());
        }

        [Fact]
        public void TheSpeechTextRulesSplitRespellAndCleanUp()
        {
            // Expected split: the break falls after the quoted "Go.", 3.5 stays whole, the
            // question and the exclamation stay inside the third sentence, and a full stop is
            // added to the unterminated end.
            Assert.Equal(new[] { "He said \"Go.\"", "Then left.", "It costs 3.5 dollars? Really! Done." },
                (List<string>)Player.Rule("SplitSpeechSentences", "He said \"Go.\" Then left. It costs 3.5 dollars? Really! Done"));
            // Contractions, including the one with a curly apostrophe, come out respelled or
            // expanded in lowercase, while only the capitalised Mech changes spelling.
            Assert.Equal("eyem sure the Meck cannot go, mech! wheel see. it is fine; they would know. do not.",
                Player.Rule("ApplyPronunciationRules", "I'm sure the Mech can't go, mech! We’ll see. It's fine; they'd know. DON'T."));
            Assert.Equal("I will check code in bold, it's 1 ok  x", Player.Rule("RemoveCodexApostrophes", "I'll check `code` in **bold**, it's #1 ~ok | _x_"));
            Assert.Equal("Answer here.", Player.Rule("RemoveCodexMemoryCitation", "Answer here.\n<oai-mem-citation>a source</oai-mem-citation> and more"));
        }

        [Fact]
        public void PauseResumeNextSkipAndStopActOnAReplyOfSeveralSentences()
        {
            using var player = new Player();
            var source = player.Scene.Host.GetComponent<AudioSource>();
            foreach (var (button, answer) in new[] { ("Resume", "Playback is not paused."), ("Skip", "No response to skip."), ("Next", "No WAV to skip.") })
            {
                player.Click(button);
                Assert.Equal(answer, player.Status);
            }
            string path = player.ReadAloud("Mia", "Natural Sarah");
            File.AppendAllText(path, "The first sentence is here. The second sentence follows it. The third one ends the reply.");
            Assert.True(player.Until(() => source.isPlaying), player.Status);
            var first = source.clip;
            player.Do("wait 0.2");
            player.Click("Pause");
            // This is the position at the first pause. A second Pause must keep it and report that
            // playback is already paused.
            float time = source.time;
            player.Click("Pause");
            Assert.Equal("Already paused.", player.Status);
            player.Do("wait 1");
            Assert.False(source.isPlaying);
            player.Click("Resume");
            Assert.True(source.isPlaying);
            Assert.Same(first, source.clip);
            Assert.Equal(time, source.time, 0.001f);
            player.Click("Next");
            Assert.Equal("Skipped current WAV.", player.Status);
            // Next drops only the current WAV, so a different clip from the same reply begins.
            Assert.True(player.Until(() => source.isPlaying && source.clip != first));
            player.Click("Skip");
            Assert.Equal("Skipped current response.", player.Status);
            // Skip drops the rest of the reply, and its block files in the temporary folder are
            // then removed.
            Assert.True(player.Until(() => player.BlockFiles.Length == 0));
            player.Do("wait 1");
            Assert.False(source.isPlaying);
            File.AppendAllText(path, " The next reply plays.");
            Assert.True(player.Until(() => source.isPlaying));
            player.Click("Stop");
            Assert.Equal("Stopped.", player.Status);
            Assert.False(source.isPlaying);
            Assert.Empty(player.BlockFiles);
        }

        [Fact]
        public void TheSpeakingTilesMouthMovesUnderAHighlightAndEasesShutAndAnotherTileSpeaksWithItsOwn()
        {
            using var player = new Player();
            File.AppendAllText(player.ReadAloud("Mia", "Natural Sarah"), "Mia speaks now.");
            // Mouth sums the five mouth blend shapes, so a value above 1 means the speaking tile's
            // mouth is moving.
            Assert.True(player.Until(() => player.Mouth("Mia tile") > 1f));
            var canvasRect = GUI.drawnControls.Last(control => control.text == "Mia").rect;
            // The highlight is a texture strip 4 units tall that sits on top of the tile's canvas
            // and extends 6 units past each side. For a canvas at (100, 50) sized 200 by 150, it
            // is drawn at (94, 46) sized 212 by 4.
            Assert.Contains("Texture " + new Rect(canvasRect.x - 6f, canvasRect.y - 4f, canvasRect.width + 12f, 4f), GUI.drawnControls.Select(control => control.ToString()));
            Assert.Equal(0f, player.Mouth("Test Girl"));
            Assert.True(player.Until(() => !player.Reader.IsSpeaking && player.Mouth("Mia tile") < 0.01f));
            Assert.Empty(player.Texts("Texture"));
            // Mia's header is clicked again before the second tile is set up. ReadAloud picks the
            // voice dropdown as the second drawn ▾ button, so which tiles are open matters.
            player.Click("Mia");
            File.AppendAllText(player.ReadAloud("Test Girl", "Natural Sky"), "Now Test Girl speaks.");
            Assert.True(player.Until(() => player.Mouth("Test Girl") > 1f));
        }

        [Fact]
        public void PresenceMotionBlinksGesturesAndReturnsToRestWithTheArmsDown()
        {
            using var player = new Player();
            var face = ExampleScene.Face("Test Girl");
            Transform Bone(string name) => player.Scene.Host.GetComponentsInChildren<Transform>(true).Single(bone => bone.name == name);
            var (head, chest) = (Bone("Head"), Bone("Chest"));
            var rest = (head.localRotation, chest.localRotation);
            float closed = 0f;
            bool turned = false;
            // Runs 1200 frames and records both the widest closure on blend shape 5 and whether
            // the head or chest ever left its rest rotation.
            for (int frame = 0; frame < 60 * 20; frame++)
            {
                player.Scene.Frames(0f);
                closed = Mathf.Max(closed, face.GetBlendShapeWeight(5));
                turned |= (head.localRotation, chest.localRotation) != rest;
            }
            Assert.True(closed > 50f);
            Assert.True(turned);
            Assert.True(player.Until(() => face.GetBlendShapeWeight(5) == 0f && (head.localRotation, chest.localRotation) == rest));
            foreach (string side in new[] { "Left", "Right" })
            {
                // A normalized y below -0.999 means each arm segment points within about 2.6
                // degrees of straight down.
                Assert.True((Bone(side + "LowerArm").position - Bone(side + "UpperArm").position).normalized.y < -0.999f);
                Assert.True((Bone(side + "Hand").position - Bone(side + "LowerArm").position).normalized.y < -0.999f);
            }
        }

        [Fact]
        public void ACharacterWithoutAHumanoidAnimatorOnlyWarnsAndDisablesItsMotion()
        {
            using var player = new Player();
            // Clearing the third prefab's avatar removes its humanoid rig. The test then picks Kay
            // from Mia's character dropdown and checks Kay's tile.
            player.Scene.Prefabs[2].GetComponent<Animator>().avatar = null;
            player.Click("Mia");
            player.Click("Mia  ▾");
            player.Click("Kay");
            Assert.False(GameObject.Find("Kay tile").GetComponent<TestGirlPresenceMotion>().enabled);
            Assert.Contains("Warning: Test Girl presence motion needs a humanoid Animator.", player.Log);
            player.Do("wait 1");
            Assert.Contains("Kay  ▾", player.Texts("Button"));
        }

        [Fact]
        public void FocusClearsTheAudioPauseUnpausingResumesTheClipAndQuitSavesAndEndsTheHelper()
        {
            using var player = new Player();
            var source = player.Scene.Host.GetComponent<AudioSource>();
            File.AppendAllText(player.ReadAloud("Mia", "Natural Sarah"), "The player pauses during this sentence.");
            Assert.True(player.Until(() => source.isPlaying), player.Status);
            player.Do("pause on");
            player.Do("wait 0.5");
            Assert.False(source.isPlaying);
            player.Do("pause off");
            Assert.True(source.isPlaying);
            AudioListener.pause = true;
            player.Do("focus on");
            Assert.False(AudioListener.pause);
            // The ♪ button mutes playback, and the helper's ready file stays in place until quit,
            // which saves the mute flag and removes the file.
            player.Click("♪");
            Assert.True(File.Exists(player.KokoroReadyFile));
            player.Do("quit");
            // The quotes are escaped because the flag sits inside a JSON string value of the prefs
            // file.
            Assert.Contains("\\\"muted\\\":true", File.ReadAllText(Path.Combine(player.Home, ".config", "unity3d", "PlayerPrefs.json")));
            Assert.False(File.Exists(player.KokoroReadyFile));
        }
    }
}
