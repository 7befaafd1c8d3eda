// Stand-in for Unity's player loop and Time (UnityEngine): frames driven by the host; written for this plug-in.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        internal static double now, unscaledNow;

        public static float time => (float)now;

        public static float deltaTime { get; private set; }

        public static float unscaledTime => (float)unscaledNow;

        public static float unscaledDeltaTime { get; private set; }

        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            // Scaled time always equals unscaled time here because this stub has no timeScale,
            // unlike Unity.
            deltaTime = dt;
            now += deltaTime;
            unscaledNow += dt;
            frameCount++;
        }
    }

    public static class Host
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, double at)> pendingDestroys = new List<(Object, double)>();

        /// <summary>
        /// Each frame runs only Start, Update, coroutines, OnGUI once per behaviour, and due
        /// destroys. Unity's player loop also has FixedUpdate and LateUpdate, which this stub never
        /// calls, and Unity may call OnGUI several times a frame, once per GUI event.
        /// </summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            foreach (var mb in behaviours.ToArray())
            {
                if (mb.destroyed || !mb.onEnabled || mb.started) continue;
                mb.started = true;
                mb.Call(MonoBehaviour.Message.Start);
            }
            foreach (var mb in behaviours.ToArray())
                if (!mb.destroyed && mb.onEnabled && mb.started) mb.Call(MonoBehaviour.Message.Update);
            RunCoroutines();
            GUI.Labels.Clear();
            GUI.Textures.Clear();
            foreach (var mb in behaviours.ToArray())
            {
                if (mb.destroyed || !mb.onEnabled) continue;
                GUI.matrix = Matrix4x4.identity;
                GUI.color = Color.white;
                mb.Call(MonoBehaviour.Message.OnGUI);
            }
            RunDestroys();
        }

        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            int frames = (int)Math.Ceiling(seconds / (double)deltaTime - 1e-6);
            for (int i = 0; i < frames; i++) Frame(deltaTime);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            pendingDestroys.Add((obj, Time.now + Math.Max(0f, delay)));
        }

        private static void RunDestroys()
        {
            while (true)
            {
                int index = pendingDestroys.FindIndex(p => p.at <= Time.now);
                if (index < 0) return;
                var obj = pendingDestroys[index].obj;
                pendingDestroys.RemoveAt(index);
                Object.DestroyImmediate(obj);
            }
        }

        private static void RunCoroutines()
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done || co.lastStep == Time.frameCount) continue;
                if (co.waitFor != null)
                {
                    if (!co.waitFor.done) continue;
                    co.waitFor = null;
                }
                if (Time.now < co.resumeAt) continue;
                Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void Step(Coroutine co)
        {
            co.lastStep = Time.frameCount;
            co.resumeAt = double.NegativeInfinity;
            while (!co.done)
            {
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy)
                {
                    co.done = true;
                    return;
                }
                var top = co.stack[co.stack.Count - 1];
                if (!top.MoveNext())
                {
                    co.stack.RemoveAt(co.stack.Count - 1);
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        co.resumeAt = Time.now + wait.seconds;
                        return;
                    case Coroutine other:
                        if (other.done) continue;
                        co.waitFor = other;
                        return;
                    case IEnumerator nested:
                        co.stack.Add(nested);
                        continue;
                    default:
                        return;
                }
            }
        }
    }
}
