/*
 * Engine stand-in: time and the player loop. The host (the start program, the tests) steps the
 * frames: each step advances Time.frameCount, sends Update to the live, enabled behaviours of
 * active objects, steps the coroutines, then sends LateUpdate. Quit destroys every object.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class EngineLoop
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        public static void Step()
        {
            Time.frameCount++;
            Send("Update");
            foreach (var coroutine in Running.ToArray())
            {
                // A coroutine ends with its behaviour, when stopped, or when its routine is done.
                if (Running.Contains(coroutine) && (coroutine.Owner == null || !coroutine.Routine.MoveNext()))
                {
                    Running.Remove(coroutine);
                }
            }
            Send("LateUpdate");
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Step();
            }
        }

        /// <summary>Runs frames, about a hundred a second, for that many seconds of real time.</summary>
        public static void RunFor(float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end)
            {
                Step();
                Thread.Sleep(10);
            }
        }

        /// <summary>Ends the game: every object is destroyed, so each OnDestroy runs.</summary>
        public static void Quit()
        {
            foreach (var obj in Object.Live.ToArray())
            {
                if (obj != null && !(obj is Component))
                {
                    Object.Destroy(obj);
                }
            }
        }

        /// <summary>Runs the routine up to its first yield; the frames step it once each from then on.</summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            if (routine.MoveNext())
            {
                Running.Add(coroutine);
            }
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine coroutine) => Running.Remove(coroutine);

        private static void Send(string message)
        {
            foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.Send(message);
                }
            }
        }
    }
}
