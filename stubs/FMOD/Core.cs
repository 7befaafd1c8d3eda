// Stand-in for FMOD's core API (FMOD): streamed sounds played on channels, written for this plug-in's own use.
using System;
using System.Collections.Generic;
using System.IO;

namespace FMOD
{
    public enum RESULT
    {
        OK,
        ERR_FILE_NOTFOUND,
        ERR_INVALID_HANDLE
    }

    [Flags]
    public enum MODE : uint
    {
        LOOP_NORMAL = 0x2,
        _2D = 0x8,
        CREATESTREAM = 0x80
    }

    public struct VECTOR
    {
        public float x;
        public float y;
        public float z;
    }

    public struct ATTRIBUTES_3D
    {
        public VECTOR position;
        public VECTOR forward;
        public VECTOR up;
    }

    public struct System
    {
        public IntPtr handle;

        public bool hasHandle() => handle != IntPtr.Zero;

        public RESULT createSound(string name, MODE mode, out Sound sound)
        {
            sound = default;
            if (!hasHandle()) return RESULT.ERR_INVALID_HANDLE;
            if (!File.Exists(name)) return RESULT.ERR_FILE_NOTFOUND;
            Sound.Made.Add((name, mode));
            sound.handle = (IntPtr)Sound.Made.Count;
            return RESULT.OK;
        }

        public RESULT getMasterChannelGroup(out ChannelGroup channelgroup)
        {
            channelgroup = default;
            if (!hasHandle()) return RESULT.ERR_INVALID_HANDLE;
            channelgroup.handle = (IntPtr)1;
            return RESULT.OK;
        }

        /// <summary>
        /// The channel group is ignored; FMOD plays the sound inside that group.
        /// </summary>
        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = default;
            if (!hasHandle() || !sound.hasHandle() || (int)sound.handle > Sound.Made.Count) return RESULT.ERR_INVALID_HANDLE;
            Channel.All.Add(new ChannelState { SoundPath = Sound.Made[(int)sound.handle - 1].path, Paused = paused });
            channel.handle = (IntPtr)Channel.All.Count;
            return RESULT.OK;
        }
    }

    public struct Sound
    {
        internal static readonly List<(string path, MODE mode)> Made = new List<(string, MODE)>();

        public IntPtr handle;

        public bool hasHandle() => handle != IntPtr.Zero;
    }

    public struct ChannelGroup
    {
        public IntPtr handle;

        public bool hasHandle() => handle != IntPtr.Zero;
    }

    public class ChannelState
    {
        public string SoundPath;
        public float Volume = 1f;
        public bool Paused;
        public bool Playing = true;
    }

    public struct Channel
    {
        public static readonly List<ChannelState> All = new List<ChannelState>();

        public IntPtr handle;

        public bool hasHandle() => handle != IntPtr.Zero;

        private ChannelState State => (int)handle >= 1 && (int)handle <= All.Count ? All[(int)handle - 1] : null;

        /// <summary>
        /// Playing starts true and nothing sets it false, so a channel never ends, unlike FMOD,
        /// where a non-looping sound stops at its end.
        /// </summary>
        public RESULT isPlaying(out bool isplaying)
        {
            var state = State;
            isplaying = state != null && state.Playing;
            return state != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setPaused(bool paused)
        {
            var state = State;
            if (state == null) return RESULT.ERR_INVALID_HANDLE;
            state.Paused = paused;
            return RESULT.OK;
        }

        public RESULT setVolume(float volume)
        {
            var state = State;
            if (state == null) return RESULT.ERR_INVALID_HANDLE;
            state.Volume = volume;
            return RESULT.OK;
        }
    }
}
