/*
 * Plays the game's own FMOD sounds by searching the loaded banks for event paths that match a list
 * of keys, and shows an explosion as a lit sphere that swells and fades. Play, Alarm and Siren all
 * go through PlayKeys, which asks Find once per key string and caches the answer in found. Play
 * also calls Fireball, which makes the shared material on first use and hands each new sphere to a
 * Swell that scales it and dims its light until it destroys it after 1.1 s.
 */
using System.Collections.Generic;
using System.Linq;
using FMOD;
using FMOD.Studio;
using UnityEngine;
using UnityEngine.Rendering;
using VoidGuns;

namespace VoidBreach.Hive
{
    // An explosion, seen and heard: a brief bright sphere with a flash of light
    // and a shipped explosion sound, looked up among the game's FMOD events.
    // Sharing one instance of each is what keeps this cheap.
    internal static class ExplosionFx
    {
        /// <summary>
        /// Drives one explosion sphere over its 1.1 s life; Init has to be called right after
        /// AddComponent, since Update reads start, size and light from it.
        /// </summary>
        private sealed class Swell : MonoBehaviour
        {
            private float start, size;
            private Light light;

            public void Init(Light glow)
            {
                start = Time.time;
                size = Random.Range(5f, 9f);
                light = glow;
            }

            private void Update()
            {
                // p runs from 0 at spawn to 1 at 1.1 s, when the sphere is destroyed.
                float p = (Time.time - start) / 1.1f;
                if (p >= 1f) { Destroy(gameObject); return; }

                // bursts out, then fades as it cools
                float r = size * Mathf.Sin(Mathf.Min(1f, p * 1.6f) * Mathf.PI * 0.5f) * (1f - p * p);
                // The sine term reaches full size at p = 0.625, and the (1 - p²) term shrinks it
                // to nothing at p = 1; at p = 0.5 with size 8, r = 8 × sin(0.4π) × 0.75 ≈ 5.7.
                transform.localScale = Vector3.one * r;
                // The light falls in a straight line from the 80000 it was added with to zero; the
                // null check covers a light destroyed before the sphere.
                if (light != null) HiveLight.Set(light, 80000f * (1f - p));
            }
        }

        /// <summary>
        /// Keys are tried left to right, so the specific event names come first and the bare word
        /// is the last resort; '|' joins words that must all appear in one path.
        /// </summary>
        private const string ExplosionKeys = "enemyexplosion_large_generic;payload_projectile_nuke_explosion;defect_explosionnormal;explosion";
        private const string AlarmKeys = "alarm|ship;alarm;klaxon;warning";
        private const string SirenKeys = "voidbomb|siren;void_bomb|siren;sanction|siren;voidbomb;void_bomb;voidsanction;void_sanction;sanction;calamity|siren;siren";

        private static Material fireball;
        /// <summary>
        /// Keyed by the whole key string, so each list is searched once; a failed search is stored
        /// as well and isn't tried again.
        /// </summary>
        private static readonly Dictionary<string, (bool ok, EventDescription ev, bool looping)> found = new Dictionary<string, (bool, EventDescription, bool)>();
        private static bool sirenListed;

        public static void Play(Vector3 at, float volume)
        {
            // A stop time of zero means the instance is released at once and left to play out.
            PlayKeys(ExplosionKeys, at, volume, 0f);
            Fireball(at);
        }

        // The warning that something is wrong: the game's own alarm.
        public static void Alarm(Vector3 at) => PlayKeys(AlarmKeys, at, 0.8f, 1.2f);

        public static void Siren(Vector3 at)
        {
            if (!sirenListed)
            {
                sirenListed = true;
                LogCandidates("siren", "sanction", "bomb", "calamity", "klaxon");
            }

            // Pitch 1.5 sets the siren apart from the same event played elsewhere. A looping siren
            // is stopped after 4 s, the shortest time between two sirens.
            PlayKeys(SirenKeys, at, 1f, 4f, 1.5f);
        }

        /// <summary>
        /// Logs every event path in the loaded banks that contains any of the words, after
        /// lowercasing, to show what a siren key could match.
        /// </summary>
        private static void LogCandidates(params string[] words)
        {
            var system = FMODUnity.RuntimeManager.StudioSystem;
            if (system.getBankList(out var banks) != RESULT.OK) return;

            var paths = new List<string>();
            foreach (var bank in banks)
            {
                if (bank.getEventList(out var evs) != RESULT.OK) continue;
                foreach (var ev in evs)
                {
                    if (ev.getPath(out string path) != RESULT.OK || path == null) continue;
                    if (words.Any(w => path.ToLowerInvariant().Contains(w))) paths.Add(path);
                }
            }
            Plugin.Log.LogInfo($"Void Breach: siren candidates: {string.Join(", ", paths)}");
        }

        /// <summary>
        /// Looping events get a coroutine on the plugin that stops them after stopAfter seconds;
        /// any other instance is released straight away, which in FMOD lets it finish playing and
        /// then frees it.
        /// </summary>
        private static void PlayKeys(string keys, Vector3 at, float volume, float stopAfter, float pitch = 1f)
        {
            if (!found.TryGetValue(keys, out var entry))
            {
                entry = Find(keys);
                found[keys] = entry;
            }
            if (!entry.ok) return;

            if (entry.ev.createInstance(out var instance) != RESULT.OK) return;
            instance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(at));
            instance.setVolume(volume);
            instance.setPitch(pitch);
            instance.start();

            if (entry.looping && stopAfter > 0f && Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(StopLater(instance, stopAfter));
            else
                instance.release();
        }

        /// <summary>
        /// Lets the event fade out instead of cutting it, then frees it.
        /// </summary>
        private static System.Collections.IEnumerator StopLater(EventInstance instance, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            instance.stop(STOP_MODE.ALLOWFADEOUT);
            instance.release();
        }

        // Each key is tried in turn: every '|'-separated word of it must be in an
        // event's path. Among the matches one-shots come first, then the shortest path.
        private static (bool ok, EventDescription ev, bool looping) Find(string keys)
        {
            var system = FMODUnity.RuntimeManager.StudioSystem;
            if (system.getBankList(out var banks) != RESULT.OK)
                return (false, default, false);

            // Paths are lowercased once here; the keys are written in lowercase, so plain Contains
            // matches them.
            var events = new List<(string path, EventDescription ev)>();
            foreach (var bank in banks)
            {
                if (bank.getEventList(out var evs) != RESULT.OK) continue;
                foreach (var ev in evs)
                {
                    if (ev.getPath(out string path) != RESULT.OK || string.IsNullOrEmpty(path)) continue;
                    events.Add((path.ToLowerInvariant(), ev));
                }
            }

            foreach (string key in keys.Split(';'))
            {
                string[] words = key.Split('|');
                var candidates = events
                    .Where(e => words.All(w => e.path.Contains(w)))
                    .ToList();
                if (candidates.Count == 0) continue;

                // With a one-shot at "fx/big_explosion" and a looping "explosion", the one-shot
                // wins despite its longer path.
                var pick = candidates
                    .OrderBy(e => { e.ev.isOneshot(out bool o); return o ? 0 : 1; })
                    .ThenBy(e => e.path.Length)
                    .First();
                pick.ev.isOneshot(out bool oneShot);
                Plugin.Log.LogInfo($"Void Breach: sound for \"{key}\": {pick.path}");
                // looping is the opposite of isOneshot and decides whether PlayKeys schedules a
                // stop.
                return (true, pick.ev, !oneShot);
            }

            Plugin.Log.LogWarning($"Void Breach: no game sound for \"{keys}\"");
            return (false, default, false);
        }

        private static void Fireball(Vector3 at)
        {
            // The glow colour is read only here, when the material is first made, so a later
            // change reaches each new light but not the shared material.
            if (fireball == null)
            {
                Color glow = Plugin.GlowColor.Value;
                fireball = new Material(Shader.Find("HDRP/Unlit"))
                {
                    name = "VoidBreach_Fireball",
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                fireball.SetColor("_UnlitColor", Color.Lerp(glow, new Color(1f, 0.6f, 0.3f), 0.5f));
                fireball.SetColor("_EmissiveColor", glow * 20f);
            }

            var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed so the sphere blocks nothing while it grows.
            Object.Destroy(sphere.GetComponent<Collider>());
            sphere.name = "VoidBreach_Explosion";
            sphere.transform.position = at;
            sphere.GetComponent<UnityEngine.MeshRenderer>().sharedMaterial = fireball;
            sphere.GetComponent<UnityEngine.MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;

            var light = HiveLight.Add(sphere, Plugin.GlowColor.Value, 40f, 80000f);
            sphere.AddComponent<Swell>().Init(light);
        }
    }
}
