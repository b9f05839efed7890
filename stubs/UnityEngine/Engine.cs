// Stand-in for the Unity engine: its player loop, driven by the host program, which runs the frames and hands in
// the user's input and the application's focus, pause and quit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly Queue<Event> input = new Queue<Event>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static Vector2 mousePosition;
        internal static int Frame;

        /// <summary>
        /// One frame's step of the clock; the host paces frames at about 60 a second.
        /// </summary>
        public const float FrameStep = 1f / 60f;

        /// <summary>
        /// While the player is paused no frame runs and the sounds that were playing are paused.
        /// </summary>
        public static bool paused { get; private set; }

        /// <summary>
        /// Makes the object an asset outside the scene: nothing runs on it, and Instantiate clones it into the scene.
        /// </summary>
        public static GameObject Prefab(GameObject root)
        {
            foreach (var item in root.Hierarchy().ToList())
            {
                item.isAsset = true;
                Objects.Remove(item);
            }
            return root;
        }

        /// <summary>
        /// Start, Update, the coroutines, LateUpdate, then OnGUI once for each queued input event and once to repaint;
        /// objects destroyed during the frame go at its end.
        /// </summary>
        public static void RunFrame()
        {
            if (paused) return;
            Frame++;
            Time.Advance(FrameStep);
            foreach (var source in Objects.Where(item => item.activeInHierarchy).SelectMany(item => item.components.OfType<AudioSource>()).ToList())
                source.Advance(FrameStep);
            foreach (var behaviour in Behaviours())
                if (!behaviour.started && behaviour.enabled) { behaviour.started = true; Send(behaviour, "Start"); }
            Broadcast("Update", true);
            foreach (var coroutine in Coroutines.ToArray())
            {
                if (coroutine.owner == null || !coroutine.owner.gameObject.activeInHierarchy) coroutine.done = true;
                else if (coroutine.Ready) coroutine.Step();
            }
            Coroutines.RemoveAll(coroutine => coroutine.done);
            Broadcast("LateUpdate", true);
            while (input.Count > 0) Gui(input.Dequeue());
            Gui(new Event { type = EventType.Repaint, mousePosition = mousePosition });
            foreach (var target in doomed.ToList()) DestroyNow(target);
            doomed.Clear();
        }

        /// <summary>
        /// Queues a mouse or keyboard event for the next frame's OnGUI.
        /// </summary>
        public static void Input(Event inputEvent) => input.Enqueue(inputEvent);

        public static void Focus(bool hasFocus) => Broadcast("OnApplicationFocus", false, hasFocus);

        public static void Pause(bool pause)
        {
            if (pause)
                foreach (var source in Objects.SelectMany(item => item.components.OfType<AudioSource>())) source.Pause();
            paused = pause;
            Broadcast("OnApplicationPause", false, pause);
        }

        /// <summary>
        /// OnApplicationQuit, then every object is destroyed (OnDisable, OnDestroy), and the player is left as before
        /// its first start.
        /// </summary>
        public static void Quit()
        {
            Broadcast("OnApplicationQuit", false);
            foreach (var root in Objects.Where(item => item.transform.parent == null).ToList()) DestroyNow(root);
            Objects.Clear();
            Coroutines.Clear();
            doomed.Clear();
            input.Clear();
            Frame = 0;
            paused = false;
            Time.Reset();
            AudioListener.pause = false;
            GUI.Reset();
            PlayerPrefs.Unload();
        }

        static void Gui(Event inputEvent)
        {
            mousePosition = inputEvent.mousePosition;
            GUI.Begin(inputEvent);
            foreach (var behaviour in Behaviours())
            {
                if (!behaviour.enabled || !behaviour.gameObject.activeInHierarchy) continue;
                GUI.changed = false;
                Send(behaviour, "OnGUI");
            }
        }

        static List<MonoBehaviour> Behaviours() =>
            Objects.Where(item => item.activeInHierarchy).SelectMany(item => item.components.OfType<MonoBehaviour>()).OrderBy(Order).ToList();

        static int Order(MonoBehaviour behaviour) => behaviour.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        static void Broadcast(string message, bool enabledOnly, params object[] arguments)
        {
            foreach (var behaviour in Behaviours())
                if (!behaviour.destroyed && behaviour.gameObject.activeInHierarchy && (behaviour.enabled || !enabledOnly))
                    Send(behaviour, message, arguments);
        }

        internal static void Send(MonoBehaviour behaviour, string message, params object[] arguments)
        {
            var key = (behaviour.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
                messages[key] = method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { method?.Invoke(behaviour, arguments.Length == 0 ? null : arguments); }
            catch (TargetInvocationException exception) { Debug.LogException(exception.InnerException); }
        }

        /// <summary>
        /// Runs when an object's place in the active scene changes: Awake (once) and OnEnable on the way in, OnDisable on
        /// the way out, through every child that is active itself.
        /// </summary>
        internal static void Activate(GameObject item, bool active)
        {
            if (active && !item.activeInHierarchy) return;
            foreach (var behaviour in item.components.OfType<MonoBehaviour>().OrderBy(Order).ToList())
            {
                if (active) Wake(behaviour);
                else if (behaviour.awoken && behaviour.enabled) Send(behaviour, "OnDisable");
            }
            foreach (Transform child in item.transform)
                if (child.gameObject.activeSelf) Activate(child.gameObject, active);
        }

        internal static void Wake(MonoBehaviour behaviour)
        {
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
            if (behaviour.enabled && behaviour.gameObject.activeInHierarchy) Send(behaviour, "OnEnable");
        }

        internal static void Destroy(Object target)
        {
            if (target != null && !doomed.Contains(target)) doomed.Add(target);
        }

        static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            if (target is GameObject gameObject)
            {
                if (gameObject.activeInHierarchy) Activate(gameObject, false);
                foreach (var item in gameObject.Hierarchy().ToList())
                {
                    foreach (var component in item.components.ToList())
                    {
                        if (component is MonoBehaviour behaviour && behaviour.awoken) Send(behaviour, "OnDestroy");
                        component.destroyed = true;
                    }
                    item.destroyed = true;
                    Objects.Remove(item);
                }
                gameObject.transform.SetParent(null);
            }
            else if (target is Component component)
            {
                if (component is MonoBehaviour behaviour && behaviour.awoken)
                {
                    if (behaviour.enabled && behaviour.gameObject.activeInHierarchy) Send(behaviour, "OnDisable");
                    Send(behaviour, "OnDestroy");
                }
                component.gameObject.components.Remove(component);
                component.destroyed = true;
            }
            else target.destroyed = true;
        }
    }
}
