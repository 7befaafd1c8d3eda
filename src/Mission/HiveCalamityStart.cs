/*
 * Starts the hive objective's countdowns by invoking Classifier's private trigger handler through
 * reflection. It runs only on the host or offline, and at most once for each sector the player
 * ship enters. It fires each active, not yet invoked classifier whose owner name, or else id,
 * contains OnAggro_StartCountdown. Each classifier is fired in its own try, so one failure doesn't
 * stop the rest.
 */
using System;
using System.Reflection;
using HarmonyLib;
using CG.Game;
using CG.Game.Missions;
using CG.Game.Scenarios;
using CG.Space;
using Photon.Pun;

namespace VoidBreach.Mission
{
    internal static class HiveCalamityStart
    {
        // Classifier.OnTriggerConditionChanged, called by reflection to start a countdown.
        private static readonly MethodInfo Fire =
            AccessTools.Method(typeof(Classifier), "OnTriggerConditionChanged");

        // The id of the last sector checked, so each hive sector is checked once.
        private static int checkedSectorId = int.MinValue;

        // On the host (or offline), once per hive sector: start every active, not yet invoked
        // "OnAggro_StartCountdown" classifier of the sector's objective.
        public static void Trigger()
        {
            // A client inside a room returns here. Outside a room, InRoom is false, so offline
            // play goes on.
            if (!PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom)
                return;
            if (Fire == null)
                return;
            ClientGame game = ClientGame.Current;
            GameSessionSector sector = game?.PlayerShip?.Sector;
            if (sector == null || sector.Id == checkedSectorId || !HiveSector.IsHiveSector(sector))
                return;
            // The id is recorded before the objective check, so a sector without an objective is
            // still marked. Only the last id is kept: staying in sector 5 checks it once, but the
            // path 5, 7, 5 checks 5 again.
            checkedSectorId = sector.Id;
            GameSessionSectorObjective sessionObjective = sector.SectorObjective;
            Objective objective = sessionObjective?.Objective;
            if (objective == null)
                return;
            int started = 0;
            // ToArray takes a snapshot, so the loop is not disturbed if firing changes the
            // classifier list.
            foreach (Classifier classifier in objective.Classifiers.ToArray())
            {
                string id = classifier.ClassifierOwner != null ? classifier.ClassifierOwner.name : classifier.Id;
                if (!classifier.IsActive || classifier.HasBeenInvoked || id == null || !id.Contains("OnAggro_StartCountdown"))
                    continue;
                try
                {
                    // Reflection wraps anything the handler throws, which is why the warning below
                    // reports GetBaseException.
                    Fire.Invoke(classifier, new object[] { classifier.TriggerCondition, true, new Classifier.ClassifierContext() });
                    started++;
                    Plugin.Log.LogInfo($"Void Breach: the turrets were shot: the calamity begins ({id})");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Void Breach: couldn't start the calamity ({id}): {e.GetBaseException().Message}");
                }
            }
            if (started == 0)
                Plugin.Log.LogInfo("Void Breach: the turrets were shot, but no calamity countdown was waiting to start");
        }
    }
}
