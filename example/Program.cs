// The host of the TestGirlTTS component: it does Unity's part. It builds the scene in code, runs frames at about
// 60 a second and carries out the host's and the user's events from standard input, one a line.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace TestGirlTTS
{
    public sealed class ExampleScene
    {
        private static readonly string[] FaceShapes = { "Fcl_MTH_A", "Fcl_MTH_E", "Fcl_MTH_I", "Fcl_MTH_O", "Fcl_MTH_U", "Fcl_EYE_Close" };
        private readonly Stopwatch frameClock = Stopwatch.StartNew();
        private Vector2 mouse;

        public GameObject Host { get; private set; }
        public GameObject[] Prefabs { get; private set; }
        /// <summary>
        /// Paced frames keep to about 60 a second; unpaced ones run as fast as they can.
        /// </summary>
        public bool Paced { get; set; } = true;
        public bool HasQuit { get; private set; }

        /// <summary>
        /// The scene as the player loads it: the main camera, the inactive "Test Girl" with her AudioSource and reader,
        /// and the character prefabs handed to the reader. Start wakes it.
        /// </summary>
        public static ExampleScene Build()
        {
            Screen.SetResolution(1280, 720, false);
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>().fieldOfView = 30f;
            camera.transform.SetPositionAndRotation(new Vector3(0f, 1.3f, 2.2f), Quaternion.Euler(0f, 180f, 0f));
            var host = BuildCharacter("Test Girl");
            host.SetActive(false);
            var reader = host.AddComponent<WindowsTtsReader>();
            var prefabs = new[] { "Test Girl", "Mia", "Kay" }.Select(name => Engine.Prefab(BuildCharacter(name))).ToArray();
            reader.SetAdditionalCharacterPrefabs(prefabs);
            return new ExampleScene { Host = host, Prefabs = prefabs };
        }

        public void Start() => Host.SetActive(true);

        /// <summary>
        /// The face of a character in the scene: "Test Girl" herself or a tile's character, such as "Mia tile".
        /// </summary>
        public static SkinnedMeshRenderer Face(string characterName) =>
            GameObject.Find(characterName)?.GetComponentInChildren<SkinnedMeshRenderer>(true);

        /// <summary>
        /// A blank placeholder: a face mesh with the mouth and eye blend shapes, and a humanoid skeleton in T-pose under
        /// an Animator.
        /// </summary>
        private static GameObject BuildCharacter(string name)
        {
            var root = new GameObject(name);
            var mesh = new Mesh();
            foreach (string shape in FaceShapes) mesh.AddBlendShapeFrame(shape, 100f, new Vector3[0], new Vector3[0], new Vector3[0]);
            Chain(root.transform, ("Face", new Vector3(0f, 1.55f, 0f))).gameObject.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
            var upperChest = Chain(root.transform, ("Hips", new Vector3(0f, 0.95f, 0f)), ("Spine", new Vector3(0f, 0.1f, 0f)),
                ("Chest", new Vector3(0f, 0.12f, 0f)), ("UpperChest", new Vector3(0f, 0.12f, 0f)));
            Chain(upperChest, ("Neck", new Vector3(0f, 0.14f, 0f)), ("Head", new Vector3(0f, 0.08f, 0f)));
            foreach (var (side, sign) in new[] { ("Left", 1f), ("Right", -1f) })
                Chain(upperChest, (side + "UpperArm", new Vector3(0.17f * sign, 0.1f, 0f)), (side + "LowerArm", new Vector3(0.26f * sign, 0f, 0f)),
                    (side + "Hand", new Vector3(0.24f * sign, 0f, 0f)));
            root.AddComponent<Animator>().avatar = AvatarBuilder.BuildHumanAvatar(root, new HumanDescription());
            return root;
        }

        /// <summary>
        /// Each bone is the child of the one before it, at its offset; returns the last.
        /// </summary>
        private static Transform Chain(Transform parent, params (string Name, Vector3 Offset)[] bones)
        {
            foreach (var bone in bones)
            {
                var child = new GameObject(bone.Name).transform;
                child.SetParent(parent);
                child.localPosition = bone.Offset;
                parent = child;
            }
            return parent;
        }

        /// <summary>
        /// Carries out one command: wait SECONDS, focus on|off, pause on|off, quit, click X Y, rightclick X Y,
        /// drag X1 Y1 X2 Y2 [left|middle], scroll X Y DY, type TEXT, backspace N, copy TEXT, screen. Positions are GUI
        /// pixels from the top-left; a mouse or keyboard command is delivered in the next frame.
        /// </summary>
        public void Run(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            string text = line.TrimStart().Substring(words[0].Length);
            text = text.Length > 0 ? text.Substring(1) : text;
            float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
            switch (words[0])
            {
                case "wait": Frames(Number(1)); break;
                case "focus": Engine.Focus(words[1] == "on"); break;
                case "pause": Engine.Pause(words[1] == "on"); break;
                case "quit": Engine.Quit(); HasQuit = true; break;
                case "copy": GUIUtility.systemCopyBuffer = text; break;
                case "screen":
                    foreach (var control in GUI.drawnControls) Console.WriteLine(control);
                    Console.WriteLine("Cursor " + (Cursor.current == null ? "system" : "custom"));
                    break;
                case "click":
                case "rightclick":
                    mouse = new Vector2(Number(1), Number(2));
                    int button = words[0] == "click" ? 0 : 1;
                    Input(EventType.MouseDown, button);
                    Input(EventType.MouseUp, button);
                    if (button == 1) Input(EventType.ContextClick, button);
                    Frames(0f);
                    break;
                case "drag": Drag(new Vector2(Number(1), Number(2)), new Vector2(Number(3), Number(4)), words.Length > 5 && words[5] == "middle" ? 2 : 0); break;
                case "scroll":
                    mouse = new Vector2(Number(1), Number(2));
                    Input(EventType.ScrollWheel, 0, new Vector2(0f, Number(3)));
                    Frames(0f);
                    break;
                case "type":
                    foreach (char character in text) Input(EventType.KeyDown, 0, character: character);
                    Frames(0f);
                    break;
                case "backspace":
                    for (int count = int.Parse(words[1], CultureInfo.InvariantCulture); count > 0; count--) Input(EventType.KeyDown, 0, key: KeyCode.Backspace);
                    Frames(0f);
                    break;
                default: Console.WriteLine("Unknown command: " + line.Trim()); break;
            }
        }

        /// <summary>
        /// Down, four drag steps, up.
        /// </summary>
        private void Drag(Vector2 from, Vector2 to, int button)
        {
            mouse = from;
            Input(EventType.MouseDown, button);
            for (int step = 1; step <= 4; step++)
            {
                var previous = mouse;
                mouse = new Vector2(from.x + (to.x - from.x) * step / 4f, from.y + (to.y - from.y) * step / 4f);
                Input(EventType.MouseDrag, button, mouse - previous);
            }
            Input(EventType.MouseUp, button);
            Frames(0f);
        }

        private void Input(EventType type, int button, Vector2 delta = default, char character = '\0', KeyCode key = KeyCode.None) =>
            Engine.Input(new UnityEngine.Event { type = type, mousePosition = mouse, button = button, delta = delta, character = character, keyCode = key });

        /// <summary>
        /// Runs the frames that make up that many seconds of the clock, at least one.
        /// </summary>
        public void Frames(float seconds)
        {
            for (int count = Math.Max(1, (int)Math.Round(seconds / Engine.FrameStep)); count > 0; count--)
            {
                Engine.RunFrame();
                double rest = 1000.0 / 60.0 - frameClock.Elapsed.TotalMilliseconds;
                if (Paced && rest > 0) Thread.Sleep(TimeSpan.FromMilliseconds(rest));
                frameClock.Restart();
            }
        }
    }

    internal static class Program
    {
        private static void Main()
        {
            var scene = ExampleScene.Build();
            scene.Start();
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            // Frames go on between commands; the end of input quits.
            while (!scene.HasQuit)
            {
                string line = lines.TryTake(out var next) ? next : lines.IsCompleted ? "quit" : "wait 0";
                try { scene.Run(line); }
                catch (Exception error) when (error is FormatException || error is IndexOutOfRangeException)
                {
                    Console.WriteLine("Could not read \"" + line.Trim() + "\": " + error.Message);
                }
            }
        }
    }
}
