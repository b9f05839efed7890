using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

// The engine stand-in is one player per process, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TestGirlTTS.Tests
{
    /// <summary>
    /// The example's scene for one test, with a HOME and a temporary folder of its own; its frames run unpaced.
    /// </summary>
    internal sealed class Player : IDisposable
    {
        private static readonly string TempRoot = Path.GetTempPath();
        private static readonly TextWriter Out = Console.Out, Error = Console.Error;
        private static readonly string UserHome = Environment.GetEnvironmentVariable("HOME"), UserTemp = Environment.GetEnvironmentVariable("TMPDIR");
        private readonly StringWriter log = new StringWriter();
        public readonly string Home;
        public readonly ExampleScene Scene;

        /// <summary>
        /// The stand-ins' powershell.exe goes on PATH, as the start command puts it.
        /// </summary>
        static Player()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "TestGirlTTS.slnx"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "PowerShell", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public Player(string home = null, bool start = true)
        {
            Home = home ?? Directory.CreateDirectory(Path.Combine(TempRoot, "testgirl-" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(Home, "tmp")).FullName);
            Console.SetOut(log);
            Console.SetError(log);
            Scene = ExampleScene.Build();
            Scene.Paced = false;
            if (start) Start();
        }

        public void Start()
        {
            Scene.Start();
            Scene.Frames(0f);
        }

        public void Do(string command) => Scene.Run(command);

        public WindowsTtsReader Reader => Scene.Host.GetComponent<WindowsTtsReader>();

        /// <summary>
        /// What the scene printed: its log lines, warnings and errors.
        /// </summary>
        public string Log => log.ToString();

        public string KokoroReadyFile => Path.Combine(Home, "tmp", "TestGirlTTS", "test-girl-kokoro-" + Environment.ProcessId + ".ready");

        public string[] BlockFiles => Directory.GetFiles(Path.Combine(Home, "tmp", "TestGirlTTS"), "entourage-tts-*");

        /// <summary>
        /// Expands the tile, gives it the voice and points it at a new text file in HOME, then lets the watcher take
        /// the file's length as its start.
        /// </summary>
        public string ReadAloud(string tile, string voice)
        {
            string path = Path.Combine(Home, tile + ".txt");
            File.WriteAllText(path, "Already here. ");
            Click(tile);
            Click(GUI.drawnControls.Where(control => control.text.EndsWith("  ▾")).ElementAt(1).text);
            Click(voice);
            if (Texts("Toggle").Contains("[ ] Text file")) Click("[ ] Text file");
            Do(At("click", GUI.drawnControls.Last(control => control.kind == "TextField").rect.center));
            Do("backspace 80");
            Do("type " + path);
            Do("wait 1");
            return path;
        }

        public GUIDrawing Control(string text, int index = 0) => GUI.drawnControls.Where(control => control.text == text).ElementAt(index);

        public void Click(string text, int index = 0) => Do(At("click", Control(text, index).rect.center));

        public static string At(string command, Vector2 point) => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", command, point.x, point.y);

        public string[] Texts(string kind) => GUI.drawnControls.Where(control => control.kind == kind).Select(control => control.text).ToArray();

        /// <summary>
        /// The status line at the bottom of the hub.
        /// </summary>
        public string Status => GUI.drawnControls.Single(control => control.kind == "Label" && control.rect.y == Screen.height - 46).text;

        public bool Until(Func<bool> condition, double seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Scene.Frames(0f);
                Thread.Sleep(1);
            }
            return true;
        }

        public float Mouth(string character) =>
            new[] { 0, 1, 2, 3, 4 }.Sum(index => ExampleScene.Face(character).GetBlendShapeWeight(index));

        /// <summary>
        /// A private static rule of the reader.
        /// </summary>
        public static object Rule(string name, params object[] arguments) =>
            typeof(WindowsTtsReader).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);

        public void Dispose()
        {
            if (!Scene.HasQuit) Do("quit");
            Console.SetOut(Out);
            Console.SetError(Error);
            Environment.SetEnvironmentVariable("HOME", UserHome);
            Environment.SetEnvironmentVariable("TMPDIR", UserTemp);
        }
    }
}
