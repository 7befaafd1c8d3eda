/*
 * Watches the player ship's sector on each Update and keeps at most one hive, for the sector it
 * was built for. On entering a hive sector the master client, or a game outside any room,
 * schedules a build ArrivalDelay seconds later; that build places the hive MissionDistance ahead
 * of the ship, calls Build and sends the same place, facing and seed to the others through
 * HiveSectorMessage. Moving to another sector clears a hive built for a different one.
 */
using CG.Game;
using CG.Space;
using Photon.Pun;
using UnityEngine;
using VoidBreach.Hive;

namespace VoidBreach.Mission
{
    // This sector's hive. It stands dead ahead of the ship, out in open space;
    // a while after entering the sector the hive is built there, anyone else in
    // the room is told, and it goes again when the ship leaves the sector.
    internal static class HiveSector
    {
        private const float ArrivalDelay = 6f;

        /// <summary>
        /// int.MinValue stands for no ship or no sector, so losing the ship also counts as a sector
        /// change.
        /// </summary>
        private static int lastSectorId = int.MinValue;
        private static float buildAt = -1f;
        private static GameObject root;
        private static int builtSectorId = int.MinValue;

        public static void Update()
        {
            var ship = ClientGame.Current?.PlayerShip;
            var sector = ship != null ? ship.Sector : null;
            int id = sector != null ? sector.Id : int.MinValue;

            if (id != lastSectorId)
            {
                lastSectorId = id;
                buildAt = -1f;

                // A hive already built for the sector just entered is kept.
                if (root != null && builtSectorId != id)
                    Clear();

                if (IsHiveSector(sector))
                {
                    Plugin.Log.LogInfo($"Void Breach: arrived in a HOLLOW Hive sector ({sector.Name}, {id})");
                    // Other clients schedule nothing; they wait for the master client's message.
                    if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
                        buildAt = Time.time + ArrivalDelay;
                }
            }

            if (buildAt > 0f && Time.time >= buildAt && ship != null)
            {
                buildAt = -1f;

                // out in the black, dead ahead
                var ahead = Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up);
                // The forward direction is flattened; a ship facing nearly straight up or down
                // leaves almost nothing, so world forward is used instead.
                if (ahead.sqrMagnitude < 0.01f) ahead = Vector3.forward;
                ahead.Normalize();

                var where = ship.transform.position + ahead * Plugin.MissionDistance.Value;
                float yaw = Quaternion.LookRotation(ahead).eulerAngles.y;
                // Random.Range with ints excludes the upper bound, so the seed runs from 1 to
                // int.MaxValue - 1.
                int seed = Random.Range(1, int.MaxValue);

                Build(id, where, yaw, seed);
                HiveSectorMessage.ToOthers(id, where, yaw, seed);
            }
        }

        public static bool IsHiveSector(GameSessionSector sector)
        {
            var asset = sector?.SectorObjective?.Objective?.Asset;
            return asset != null && asset.ContainerGuid == HiveMission.Guid;
        }

        public static void Build(int sectorId, Vector3 at, float yaw, int seed)
        {
            if (!KitCatalog.Load()) return;
            // Any earlier hive is removed first, so there is only one root at a time.
            Clear();
            KitCatalog.ForgetMaterials();

            var layout = HiveLayout.Generate(seed);
            Plugin.Log.LogInfo($"Void Breach: the sector's hive, {layout.Summary()}");

            root = HiveBuilder.Build("VoidBreach_Hive", layout.Placements, at, yaw, layout.ZeroGPlacements);
            HiveBuilder.Furnish(root, layout, networked: true);

            builtSectorId = sectorId;
            HiveSelfDestruct.Reset();
        }

        public static void Clear()
        {
            if (root != null)
            {
                Object.Destroy(root);
                Plugin.Log.LogInfo("Void Breach: the hive was removed (left its sector)");
            }
            root = null;
            builtSectorId = int.MinValue;
        }

        public static Transform Root => root != null ? root.transform : null;

        public static HivePower Power =>
            root != null ? root.GetComponent<HivePower>() : null;

        public static string Status()
        {
            var sector = ClientGame.Current?.PlayerShip?.Sector;
            string what = sector == null
                ? "no sector"
                : IsHiveSector(sector) ? "this is a hive sector" : $"this sector's objective is {sector.SectorObjective?.Objective?.Asset?.name ?? "none"}";

            if (root == null) return what;
            // Distance is taken from the main camera, or from the world origin when there is none.
            return $"{what}; the hive is {Vector3.Distance(root.transform.position, Camera.main != null ? Camera.main.transform.position : Vector3.zero):0} m away";
        }
    }
}
