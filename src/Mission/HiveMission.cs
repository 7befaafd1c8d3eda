using System;
using CG.Game.Scenarios;
using HarmonyLib;
using ResourceAssets;

namespace VoidBreach.Mission
{
    // The HOLLOW Hive mission: a copy of one of the game's main objectives, with
    // its mission logic, rewards and encounters, under an asset GUID of its own,
    // offered among every new run's main objectives.
    internal static class HiveMission
    {
        /// <summary>
        /// The hive objective's own asset GUID. It never changes, so every peer knows a hive
        /// sector by it.
        /// </summary>
        public static readonly GUIDUnion Guid = new GUIDUnion("6f1c0e5b2a7d4c3e9b8a0d1f2e3c4b5a");

        private static ObjectiveAsset asset;
        private static string baseName;

        /// <summary>
        /// The first call in the process copies the base objective; later calls only say whether
        /// it is there. With no main objective to copy, nothing is registered and the next run
        /// tries again.
        /// </summary>
        public static bool Register()
        {
            if (asset != null) return true;
            string wanted = Plugin.BaseObjective.Value;
            ObjectiveAsset first = null, chosen = null;
            foreach (ObjectiveReference main in ObjectiveCatalog.MainObjectives)
            {
                ObjectiveAsset candidate = main.Load();
                if (candidate == null) continue;
                Plugin.Log.LogInfo($"Void Breach: main objective {candidate.name} (\"{candidate.DisplayName}\")");
                if (first == null) first = candidate;
                // An empty name matches nothing here; the first main objective is used below.
                if (chosen == null && wanted.Length > 0 && (Has(candidate.name, wanted) || Has(candidate.DisplayName, wanted)))
                    chosen = candidate;
            }
            if (first == null)
            {
                Plugin.Log.LogWarning("Void Breach: the game offers no main objective to copy; no HOLLOW Hive mission yet");
                return false;
            }
            if (chosen == null && wanted.Length > 0)
                Plugin.Log.LogWarning($"Void Breach: no main objective matches \"{wanted}\" ([Mission] BaseObjective); using {first.name}");
            ObjectiveAsset from = chosen ?? first;

            // The copy carries the base's mission logic, rewards and encounters.
            asset = UnityEngine.Object.Instantiate(from);
            asset.name = asset.DisplayName = "HOLLOW Hive";
            asset.ContainerGuid = Guid;
            VirtualResources.Add(Guid, asset);
            baseName = from.name;
            Plugin.Log.LogInfo($"Void Breach: the {asset.name} mission is registered, copied from {baseName}");
            return true;
        }

        private static bool Has(string name, string part) =>
            name != null && name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        public static string Status()
        {
            string mission = asset == null
                ? "the hive mission isn't registered (it is when a new run starts)"
                : $"the hive mission copies {baseName} and is offered {Plugin.MissionWeight.Value}x in new runs";
            return mission + "; " + HiveSector.Status();
        }
    }

    // A new run's main objectives hold the hive [Mission] Weight times.
    [HarmonyPatch(typeof(CampaignRun), nameof(CampaignRun.Setup))]
    internal static class HiveMissionOfferPatch
    {
        static void Postfix(CampaignRun __instance)
        {
            if (!HiveMission.Register()) return;
            for (int i = 0; i < Plugin.MissionWeight.Value; i++)
                __instance.MainObjectives.Add(new ObjectiveReference(HiveMission.Guid));
        }
    }
}
