// Stand-in for FMOD Studio's banks and events (FMOD.Studio), written for this plug-in's own use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FMOD.Studio
{
    public enum STOP_MODE
    {
        ALLOWFADEOUT,
        IMMEDIATE
    }

    public struct System
    {
        public IntPtr handle;

        public bool hasHandle() => handle != IntPtr.Zero;

        public RESULT getBankList(out Bank[] array)
        {
            array = null;
            if (!hasHandle()) return RESULT.ERR_INVALID_HANDLE;
            array = Enumerable.Range(1, Bank.Loaded.Count).Select(i => new Bank { handle = (IntPtr)i }).ToArray();
            return RESULT.OK;
        }
    }

    public struct Bank
    {
        internal static readonly List<(string name, List<int> events)> Loaded = new List<(string, List<int>)>();

        public IntPtr handle;

        public bool hasHandle() => handle != IntPtr.Zero;

        internal static void Add(string name, (string path, bool oneshot)[] events)
        {
            var ids = new List<int>();
            foreach (var e in events)
            {
                EventDescription.Known.Add(e);
                ids.Add(EventDescription.Known.Count);
            }
            Loaded.Add((name, ids));
        }

        public RESULT getEventList(out EventDescription[] array)
        {
            array = null;
            if ((int)handle < 1 || (int)handle > Loaded.Count) return RESULT.ERR_INVALID_HANDLE;
            array = Loaded[(int)handle - 1].events.Select(i => new EventDescription { handle = (IntPtr)i }).ToArray();
            return RESULT.OK;
        }
    }

    public struct EventDescription
    {
        internal static readonly List<(string path, bool oneshot)> Known = new List<(string, bool)>();

        public IntPtr handle;

        public bool hasHandle() => handle != IntPtr.Zero;

        private bool Valid => (int)handle >= 1 && (int)handle <= Known.Count;

        public RESULT getPath(out string path)
        {
            path = Valid ? Known[(int)handle - 1].path : null;
            return Valid ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT isOneshot(out bool oneshot)
        {
            oneshot = Valid && Known[(int)handle - 1].oneshot;
            return Valid ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT createInstance(out EventInstance instance)
        {
            instance = default;
            if (!Valid) return RESULT.ERR_INVALID_HANDLE;
            EventInstance.All.Add(new EventInstanceState { Path = Known[(int)handle - 1].path });
            instance.handle = (IntPtr)EventInstance.All.Count;
            return RESULT.OK;
        }
    }

    public class EventInstanceState
    {
        public string Path;
        public float Volume = 1f;
        public float Pitch = 1f;
        public UnityEngine.Vector3 Position;
        public bool Started;
        public bool Stopped;
        public bool Released;
    }

    public struct EventInstance
    {
        public static readonly List<EventInstanceState> All = new List<EventInstanceState>();

        public IntPtr handle;

        public bool hasHandle() => handle != IntPtr.Zero;

        private EventInstanceState State =>
            (int)handle >= 1 && (int)handle <= All.Count && !All[(int)handle - 1].Released ? All[(int)handle - 1] : null;

        private RESULT Change(Action<EventInstanceState> change)
        {
            var state = State;
            if (state == null) return RESULT.ERR_INVALID_HANDLE;
            change(state);
            return RESULT.OK;
        }

        /// <summary>
        /// Only the position is kept; forward and up, which FMOD uses to orient the event, are
        /// dropped.
        /// </summary>
        public RESULT set3DAttributes(ATTRIBUTES_3D attributes) =>
            Change(s => s.Position = new UnityEngine.Vector3(attributes.position.x, attributes.position.y, attributes.position.z));

        public RESULT setVolume(float volume) => Change(s => s.Volume = volume);

        public RESULT setPitch(float pitch) => Change(s => s.Pitch = pitch);

        /// <summary>
        /// A started instance runs until stop, unlike FMOD, where a one-shot event ends on its own.
        /// </summary>
        public RESULT start() => Change(s => { s.Started = true; s.Stopped = false; });

        /// <summary>
        /// The mode is ignored and the instance is stopped at once, with no fade as FMOD gives
        /// ALLOWFADEOUT.
        /// </summary>
        public RESULT stop(STOP_MODE mode) => Change(s => s.Stopped = true);

        public RESULT release() => Change(s => s.Released = true);
    }
}
