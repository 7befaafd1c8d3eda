// Stand-in for Unity's MonoBehaviour (UnityEngine): messages found by reflection, coroutines; written for this plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Only these seven messages are ever invoked; Unity also calls FixedUpdate, LateUpdate and
        /// other messages, which this stub never calls.
        /// </summary>
        internal enum Message { Awake, OnEnable, Start, Update, OnGUI, OnDisable, OnDestroy }

        private static readonly string[] messageNames = Enum.GetNames(typeof(Message));
        private static readonly Dictionary<Type, MethodInfo[]> messageCache = new Dictionary<Type, MethodInfo[]>();

        internal bool awoken, started, onEnabled;

        internal override void Sync()
        {
            if (destroyed || go == null) return;
            bool active = go.activeInHierarchy;
            if (active && !awoken)
            {
                awoken = true;
                Call(Message.Awake);
                if (destroyed) return;
                active = go.activeInHierarchy;
            }
            bool want = active && m_Enabled;
            if (want && !onEnabled)
            {
                onEnabled = true;
                Call(Message.OnEnable);
            }
            else if (!want && onEnabled)
            {
                Disable();
            }
            if (!active) StopAllCoroutines();
        }

        internal void Disable()
        {
            onEnabled = false;
            Call(Message.OnDisable);
        }

        internal void CallDestroyMessage() => Call(Message.OnDestroy);

        internal void Forget()
        {
            Host.behaviours.Remove(this);
            StopAllCoroutines();
        }

        internal void Call(Message message)
        {
            var method = Methods(GetType())[(int)message];
            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // The message's exception reaches the caller here, unlike Unity, which logs it and
                // goes on to other scripts.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private static MethodInfo[] Methods(Type type)
        {
            lock (messageCache)
            {
                if (messageCache.TryGetValue(type, out var cached)) return cached;
                var found = new MethodInfo[messageNames.Length];
                for (int i = 0; i < found.Length; i++)
                {
                    for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        var m = t.GetMethod(messageNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (m != null) { found[i] = m; break; }
                    }
                }
                return messageCache[type] = found;
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            // A coroutine starts even on an inactive object, whereas Unity logs an error and does
            // not start it.
            var co = new Coroutine(this, routine);
            Host.coroutines.Add(co);
            Host.Step(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (var co in Host.coroutines)
                if (co.owner == this) co.done = true;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly List<IEnumerator> stack = new List<IEnumerator>();
        internal double resumeAt = double.NegativeInfinity;
        internal int lastStep = -1;
        internal Coroutine waitFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Add(routine);
        }
    }
}
