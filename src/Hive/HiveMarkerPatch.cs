using Gameplay.SpacePlatforms;
using HarmonyLib;
using UnityEngine;
using CG.Client.Audio;
using FMODUnity;

namespace VoidBreach.Hive
{
    /// <summary>
    /// Marks the hive's platforms so the game's audio code can tell them apart from its own.
    /// </summary>
    internal class HiveMarker : MonoBehaviour
    {
        public static bool Is(SpacePlatform platform) =>
            platform != null && platform.GetComponent<HiveMarker>() != null;
    }

    /// <summary>
    /// Stepping onto a hive platform is passed to the sound snapshot as no platform at all.
    /// </summary>
    [HarmonyPatch(typeof(CG.Client.Audio.SnapshotController), "OnPlatformSet")]
    internal static class HiveBoardingSoundPatch
    {
        private static void Prefix(ref SpacePlatform newPlatform)
        {
            // A null platform keeps the snapshot from switching to the platform's sound state.
            if (HiveMarker.Is(newPlatform)) newPlatform = null;
        }
    }

    [HarmonyPatch(typeof(CG.Client.Audio.SnapshotController), "UpdateInSpace")]
    internal static class HiveInSpaceSoundPatch
    {
        private static bool Prefix(StudioGlobalParameterTrigger ___inSpaceParameterTrigger)
        {
            CG.Game.Player.LocalPlayer me = CG.Game.Player.LocalPlayer.Instance;
            // The game's own handling runs unless the local player stands on or is zoned in a hive
            // platform and the trigger is present.
            if (me == null || !HiveMarker.Is(me.Platform) && !HiveMarker.Is(me.ZonedPlatform) || ___inSpaceParameterTrigger == null)
                return true;

            // Inside the hive counts as not being in space.
            ___inSpaceParameterTrigger.Value = 0f;
            ___inSpaceParameterTrigger.TriggerParameters();
            // Skipping the original keeps it from setting the in-space value back.
            return false;
        }
    }
}
