/*
 * A Harmony prefix on QuestGeneratorUtils.CreateObjectiveLogic that passes objectives whose asset
 * belongs to HiveMission to HiveObjective.Rebuild before the original runs.
 */
using System;
using CG.Game.Scenarios;
using Gameplay.Quests;
using HarmonyLib;

namespace VoidBreach.Mission
{
    // Runs just before CreateObjectiveLogic: our hive objective is rebuilt
    // with its own mission first.
    [HarmonyPatch(typeof(QuestGeneratorUtils), nameof(QuestGeneratorUtils.CreateObjectiveLogic))]
    internal static class HiveObjectiveLogicPatch
    {
        static void Prefix(Objective obj)
        {
            if (obj?.Asset == null || obj.Asset.ContainerGuid != HiveMission.Guid)
                return;

            // A failure is logged and swallowed, so the game's own logic still runs for the
            // objective.
            try
            {
                HiveObjective.Rebuild(obj);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Void Breach: couldn't give the hive objective its own mission: {e}");
            }
        }
    }
}
