/*
 * Stretches a countdown after WaitDuration.Run has set it up. It acts only when CalamityBonus is
 * above zero, the duration shows on the threat panel and the player ship's sector is a hive
 * sector. In that case the time still left is grown by the factor, written into the private
 * completion time through field references.
 */
using System;
using CG.Game;
using CG.Game.Missions;
using HarmonyLib;

namespace VoidBreach.Mission
{
    // In a HOLLOW Hive sector, each threat-panel countdown is made longer by [Mission] CalamityBonus.
    [HarmonyPatch(typeof(WaitDuration), nameof(WaitDuration.Run))]
    internal static class HiveCalamityPatch
    {
        /// <summary>
        /// The field references to the private fields are resolved once and reused on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<WaitDuration, int> CompleteTimeRef =
            AccessTools.FieldRefAccess<WaitDuration, int>("CompleteTime");
        private static readonly AccessTools.FieldRef<WaitDuration, int> StartTimeRef =
            AccessTools.FieldRefAccess<WaitDuration, int>("startTime");

        [HarmonyPriority(Priority.Low)]
        private static void Postfix(WaitDuration __instance)
        {
            float factor = Plugin.CalamityBonus.Value;
            if (factor <= 0f || __instance?.BehDisplayTypes == null || !__instance.BehDisplayTypes.ThreatPanelDisplay)
                return;
            if (!HiveSector.IsHiveSector(ClientGame.Current?.PlayerShip?.Sector))
                return;
            int passed = StartTimeRef.Invoke(__instance);
            int complete = CompleteTimeRef.Invoke(__instance);
            // Equal times leave no span to stretch.
            if (complete == passed)
                return;
            // The log divides by 1000 to print seconds. For example, complete 90000, start 30000
            // and factor 0.5 give extra 30000, so the end moves to 120000 and the log says 30 s.
            int extra = (int)((complete - passed) * factor);
            CompleteTimeRef.Invoke(__instance) = complete + extra;
            __instance.PreviousSecondsLeft = int.MaxValue;
            Plugin.Log.LogInfo($"Void Breach: the calamity countdown is {extra / 1000f:0} s longer in the hive's sector");
        }
    }
}
