using System;
using CG.Game;
using HarmonyLib;
using UnityEngine;

namespace VoidBreach.Compat
{
    /// <summary>
    /// Lets the Void Drones mod's autopilot fly to a sealed hive airlock near the player ship,
    /// by handing its autopilot hooks a source of points. The hooks are looked up by name,
    /// so without that mod (or on a build of it without the hooks) this gives up after
    /// about a minute with a log line.
    /// </summary>
    internal static class DronesCompat
    {
        private static bool done;
        private static float nextTry;
        private static int tries;

        public static void Update()
        {
            // The drone mod may load before or after us, so look every few seconds
            // until the hooks are there or twelve tries have passed.
            if (done || Time.unscaledTime < nextTry) return;
            // Retries come five seconds apart by unscaled time, so twelve tries cover about a
            // minute even while the game is paused.
            nextTry = Time.unscaledTime + 5f;
            var type = AccessTools.TypeByName("VoidDrones.Content.AutopilotHooks");
            var register = type != null ? AccessTools.Method(type, "AddEvaPoint") : null;
            if (register == null)
            {
                if (++tries >= 12)
                {
                    done = true;
                    Plugin.Log.LogInfo("Void Breach: Void Drones' autopilot hooks not found; the Hive Mind won't park at hives");
                }
                return;
            }
            // The hook is registered once; after this Update does nothing.
            done = true;
            // Hand it the sealed airlock nearest the player ship.
            Func<Vector3?> probe = () =>
            {
                var ship = ClientGame.Current?.PlayerShip;
                var hull = ship != null ? ship.transform : null;
                // The probe runs later, on each of the autopilot's calls, and gives null when
                // there is no player ship, meaning no point.
                if (hull == null) return null;
                return Hive.HivePower.NearestSealedAirlock(hull.position);
            };
            // The hook is static and is handed the probe with the label the autopilot shows.
            register.Invoke(null, new object[] { probe, "Breach the HOLLOW hive's airlock" });
            Plugin.Log.LogInfo("Void Breach: the Void Hive Mind will park at sealed hive airlocks");
        }
    }
}
