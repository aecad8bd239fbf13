// Stand-in for Unity's player loop: behaviours, coroutines, the clock, the
// screen and the mouse. Player is the host side that a run drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Player.Frame advances a fixed clock, calls Start once and then Update on each live behaviour
    /// by reflection, resumes coroutines that are due, and runs OnGUI for every GUI pass; Destroy
    /// acts at once here, unlike Unity, which defers it to the end of the frame.
    /// </summary>
    public class Object
    {
        private static int ids;
        private readonly int id = ++ids;
        public int GetInstanceID() => id;
        public static void Destroy(Object o) => Player.Destroy(o);
    }

    public class MonoBehaviour : Object
    {
        public void StartCoroutine(IEnumerator routine) => Player.Resume(this, routine);
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        /// <summary>
        /// In this stub this grows by Step on each Frame, unlike Unity, where it follows wall-clock
        /// time.
        /// </summary>
        public static float realtimeSinceStartup => (float)Player.clock;
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Input
    {
        // Origin at the bottom left of the screen.
        public static Vector3 mousePosition;
    }

    public static class Player
    {
        public const double Step = 0.05;
        internal static double clock;
        private static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        private static readonly List<(Object owner, IEnumerator routine, double at)> waiting = new List<(Object, IEnumerator, double)>();

        private static void Call(MonoBehaviour b, string name) =>
            b.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);

        public static MonoBehaviour Add(Type type)
        {
            var b = (MonoBehaviour)Activator.CreateInstance(type);
            live.Add(b);
            Call(b, "Awake");
            return b;
        }

        internal static void Destroy(Object o)
        {
            waiting.RemoveAll(w => w.owner == o);
            if (o is MonoBehaviour b && live.Remove(b)) { started.Remove(b); Call(b, "OnDestroy"); }
        }

        internal static void Resume(Object owner, IEnumerator routine)
        {
            if (!routine.MoveNext()) return;
            double wait = routine.Current is WaitForSeconds w ? w.seconds : 0;
            waiting.Add((owner, routine, clock + wait));
        }

        public static void Frame()
        {
            clock += Step;
            foreach (var b in live.ToArray())
            {
                if (!live.Contains(b)) continue;
                if (started.Add(b)) Call(b, "Start");
                Call(b, "Update");
            }
            foreach (var w in waiting.ToArray())
                if (w.at <= clock + 1e-9 && waiting.Remove(w)) Resume(w.owner, w.routine);
            foreach (var _ in GUI.Passes())
                foreach (var b in live.ToArray()) { GUI.seen = 0; Call(b, "OnGUI"); }
        }

        public static void Run(double seconds)
        {
            for (int i = 0; i < Math.Round(seconds / Step); i++) Frame();
        }

        // Input for the next frame's OnGUI: the n-th button with this text, the
        // n-th slider, or a drag of a window from a point (top left origin).
        public static void Click(string text, int n = 0) => GUI.queue.Add(new GUI.Input { kind = 'b', text = text, n = n });
        public static void Slide(int n, float value) => GUI.queue.Add(new GUI.Input { kind = 's', n = n, value = value });
        public static void Drag(Vector2 from, Vector2 by) => GUI.queue.Add(new GUI.Input { kind = 'd', from = from, by = by });

        // What the last Repaint pass drew, in order: [buttons], {slider values}, labels.
        public static string Text => string.Join(" ", GUI.drawn);
        public static Rect Window => GUI.window;
    }
}
