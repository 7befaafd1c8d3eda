using System.IO;
using UnityEngine;

namespace VoidBreach.Hive
{
    /// <summary>A hive track plays while the player is inside a hive, FMOD streaming so it never has to sit in memory:
    /// the ambient one normally, the action one while an arena fight is on around the player.  Each fades in and out
    /// as the player comes and goes.</summary>
    internal static class HiveMusic
    {
        const string AmbientFile = "ScifiAmbient.wav";
        const string ActionFile  = "01_aggressive_dark_synthwave_cyberpunk_boss.ogg";

        static Track ambient, action;
        static bool loadFailed;

        public static void Update()
        {
            var me = CG.Game.Player.LocalPlayer.Instance;
            bool inHive = false, inFight = false;
            if (me != null && !me.IsDead && Plugin.MusicVolume.Value > 0f)
            {
                inHive = InHive(me);
                foreach (var a in HiveArena.All) if (a.FightFor(me.transform.position)) inFight = true;
            }

            // Nothing loads until the player first enters a hive or fight, and once loaded the
            // tracks keep being faded even after leaving.
            if (!inHive && !inFight && ambient == null && action == null) return;
            if (ambient == null && action == null && !loadFailed)
            {
                ambient  = Track.Load(AmbientFile);
                action   = Track.Load(ActionFile);
                // Only marked failed when both tracks are missing; with one present the other
                // stays null and is simply skipped by the ?. calls.
                loadFailed = ambient == null && action == null;
            }

            // Unscaled time so the fade keeps moving while the game is paused or slowed.
            float dt = Time.unscaledDeltaTime, level = Plugin.MusicVolume.Value;
            // each track's level is its own; the action one goes to zero while not fighting, so ambient is what's left
            ambient?.Fade(inHive && !inFight ? 1f : 0f, level * Plugin.MusicAmbientVolume.Value, dt);
            action?.Fade(inFight ? 1f : 0f, level * Plugin.MusicActionVolume.Value, dt);
        }

        static bool InHive(CG.Game.Player.LocalPlayer me)
        {
            var platform = me.ZonedPlatform != null ? me.ZonedPlatform.transform : null;
            if (platform == null) return false;
            foreach (var h in HivePower.All)
                if (h != null && platform.IsChildOf(h.transform)) return true;
            return false;
        }

        class Track
        {
            public FMOD.Sound Sound;
            public FMOD.Channel Channel;
            public float Volume;
            public bool Playing;

            public static Track Load(string file)
            {
                string path = Path.Combine(Plugin.PluginDir, "Music", file);
                if (!File.Exists(path)) { Plugin.Log.LogWarning($"Void Breach: music {path} not found"); return null; }
                // STREAM plays from disk, looping
                if (FMODUnity.RuntimeManager.CoreSystem.createSound(path, FMOD.MODE._2D | FMOD.MODE.LOOP_NORMAL | FMOD.MODE.CREATESTREAM,
                        out FMOD.Sound sound) != FMOD.RESULT.OK)
                { Plugin.Log.LogWarning($"Void Breach: music {file} couldn't be loaded"); return null; }
                return new Track { Sound = sound };
            }

            /// <summary>Move the level towards the wanted one over {Plugin.MusicFadeTime}s, and pause the channel once it's silent.</summary>
            public void Fade(float want, float level, float dt)
            {
                // The step is a fraction per second of full volume: with a 2 s fade time and 0.016
                // s frames, each step is 0.008. The 0.05 s floor keeps a zero setting from
                // dividing by zero.
                Volume = Mathf.MoveTowards(Volume, want, dt / Mathf.Max(0.05f, Plugin.MusicFadeTime.Value));
                if (Volume > 0.001f && !Playing)
                {
                    // A paused channel that still plays is resumed instead of starting the stream
                    // again from the top.
                    if (!Channel.hasHandle() || Channel.isPlaying(out bool p) != FMOD.RESULT.OK || !p)
                    {
                        FMODUnity.RuntimeManager.CoreSystem.getMasterChannelGroup(out FMOD.ChannelGroup master);
                        // Started paused so the volume can be set before anything is heard.
                        if (FMODUnity.RuntimeManager.CoreSystem.playSound(Sound, master, true, out Channel) != FMOD.RESULT.OK) return;
                    }
                    Channel.setVolume(Volume * level);
                    Channel.setPaused(false);
                    Playing = true;
                }
                if (!Playing) return;
                Channel.setVolume(Volume * level);
                // Paused rather than stopped, so coming back resumes the stream where it left off.
                if (Volume <= 0.001f) { Channel.setPaused(true); Playing = false; }
            }
        }
    }
}
