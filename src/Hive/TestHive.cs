using System.Collections.Generic;
using CG;
using CG.Game;
using CG.Game.Player;
using CG.Space;
using Gameplay.SpacePlatforms;
using UnityEngine;
using VoidBreach.Mission;

namespace VoidBreach.Hive
{
    /// <summary>
    /// The /breach debug commands: build a test hive ahead of the player, teleport into it,
    /// summon or weaken the Warden, and report where the player is.
    /// </summary>
    internal static class TestHive
    {
        private static GameObject root;

        /// <summary>
        /// A small hand-made hive: two rooms joined by a short hall with a crossing,
        /// whose side arms end in caps.
        /// </summary>
        internal static List<Placement> Layout() => new()
        {
            new Placement("Room_Small",       0,  0),
            new Placement("Hall_NoLight",     0,  1),
            new Placement("Hall_Junction_X",  0,  2),
            new Placement("Hall_End",         1,  2, 3), // +x arm, capped
            new Placement("Hall_End",        -1,  2, 1), // -x arm, capped
            new Placement("Hall_Light",       0,  3),
            new Placement("Room_Medium_L",    0,  4, 2)
        };

        public static string Build(string arg)
        {
            var player = LocalPlayer.Instance;
            if (player == null) return "no local player";
            // The kit has to load before Clear, so a missing kit leaves any existing test hive
            // where it is.
            if (!KitCatalog.Load()) return "the kit isn't installed (Kit\\kit.json next to the DLL)";
            Clear();
            // Materials are dropped so this build takes them from the kit that was just loaded.
            KitCatalog.ForgetMaterials();

            List<Placement> layout;
            HiveLayout hive = null;
            string summary;
            if (arg == "basic")
            {
                layout = Layout();
                summary = "the basic test hive";
            }
            else
            {
                // An argument that isn't a number, or none at all, gives a random seed, which is
                // logged with the summary.
                int seed = int.TryParse(arg, out int asked) ? asked : Random.Range(1, 100000);
                hive = HiveLayout.Generate(seed);
                layout = hive.Placements;
                summary = "hive " + hive.Summary();
                Plugin.Log.LogInfo("Void Breach: generated " + summary);
            }
            string problems = Placement.Validate(layout,
                hive != null ? HiveLayout.Exterior : null);
            // Layout problems are logged, but the hive is built anyway.
            if (problems.Length > 0) Plugin.Log.LogWarning("Void Breach test hive layout:\n" + problems);

            var cam = Camera.main;
            // Ahead of the camera, flattened to the horizontal.
            Vector3 fwd = cam != null ? cam.transform.forward : player.transform.forward;
            fwd = Vector3.ProjectOnPlane(fwd, Vector3.up);
            // Looking straight up or down flattens the vector to almost nothing, so the player's
            // facing and then world forward serve as fallbacks.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 pos = player.transform.position + fwd * Plugin.TestDistance.Value;

            root = HiveBuilder.Build("VoidBreach_TestHive", layout,
                pos, Quaternion.LookRotation(fwd).eulerAngles.y,
                hive != null ? hive.ZeroGPlacements : null);
            // The sector is recorded so that Update removes the hive once the ship leaves it.
            builtSector = SectorId;
            if (hive != null) HiveBuilder.Furnish(root, hive, false);
            else HiveRack.Add(HiveBuilder.FirstPiece(root),
                     new Vector3(0f, 1.3f, -3.3f),
                     HiveRack.FacingFor(Vector3.forward));
            return $"{summary}, built {Plugin.TestDistance.Value:0} m ahead" +
                   (problems.Length > 0 ? " (layout problems in the log)" : "") +
                   "; \"/breach tp\" to go inside, \"/breach tp out\" to the airlock tunnel";
        }

        public static string Warden()
        {
            // The test hive, or else the mission's hive.
            var enemies = CurrentRoot != null ? CurrentRoot.GetComponent<HiveEnemies>() : null;
            if (enemies == null) return "no generated hive: \"/breach test\" first, or go to a HOLLOW Hive sector";
            return enemies.SpawnWardenNow();
        }

        /// <summary>
        /// Set the Warden's health to this percentage (1 to 100) of its maximum. Host only.
        /// </summary>
        public static string WardenHealth(float percent)
        {
            if (!VoidGuns.VoidGunsApi.IsHost) return "only the host can set the Warden's health";
            var id = VoidGuns.VoidGunsApi.Find("warden");
            if (id < 0 || !VoidGuns.VoidGunsApi.Health(id, out float current, out float max))
                return "no Warden: \"/breach warden\" first";
            // The percentage is clamped to 1..100, so the Warden can't be set to zero health
            // through this command; 150 becomes 100%.
            float fraction = Mathf.Clamp(percent, 1f, 100f) / 100f;
            VoidGuns.VoidGunsApi.SetHealth(id, max * fraction, max);
            return $"the Warden is at {(fraction * 100f):0}% ({max * fraction:0} of {max:0})";
        }

        /// <summary>
        /// The test hive comes before the mission sector's hive while one exists.
        /// </summary>
        private static Transform CurrentRoot => root != null ? root.transform : HiveSector.Root;

        /// <summary>
        /// The hive's core room piece, or null when the hive has none.
        /// </summary>
        private static Transform Core(Transform hive)
        {
            var pieces = hive != null ? hive.Find("Pieces") : null;
            if (pieces == null) return null;
            foreach (Transform child in pieces)
                if (child.name == "Room_Big_Round") return child;
            return null;
        }

        /// <summary>
        /// Put the local player inside the hive's entrance, at the airlock tunnel mouth ("out"),
        /// or inside the core's door ("core"). The player is taken off any platform first.
        /// </summary>
        public static string Teleport(string where = null)
        {
            bool outside = where == "out";
            var player = LocalPlayer.Instance;
            var hive = CurrentRoot;
            if (player == null || hive == null)
                return hive == null
                    ? "no hive: \"/breach test\" first, or go to a HOLLOW Hive sector"
                    : "no local player";
            // Checks run before the player is detached from any platform, so a failed command
            // leaves the player where they were.
            if (outside && hive.Find("Hull/Tunnel") == null) return "this hive has no airlock tunnel";
            var core = where == "core" ? Core(hive) : null;
            if (where == "core" && core == null) return "this hive has no core";
            var locomotion = player.Locomotion;
            // The player is unregistered from both the zoned and the current moving platform, and
            // each is unregistered only once.
            if (player.ZonedPlatform is MovingSpacePlatform moving)
                moving.TryUnregisterCharacter(player);
            if (player.Platform is MovingSpacePlatform current && current != player.ZonedPlatform)
                current.TryUnregisterCharacter(player);
            // Platforms are cleared before the move, so the new position is not taken relative to
            // the old platform.
            locomotion.SetZonedSpacePlatform(null);
            locomotion.SetMovingPlatform(null, true);
            if (core != null)
            {
                // Just inside the core's doorway, facing into the core.
                locomotion.SetPositionAndRotation(
                    core.TransformPoint(new Vector3(0f, 0.3f, 0f)),
                    core.rotation * Quaternion.Euler(0f, 180f, 0f),
                    true, false, true);
                return "inside the core's door";
            }
            var spot = outside ? HiveHull.TunnelMouth(hive)
                            : hive.TransformPoint(new Vector3(0f, 0.3f, -1f));
            locomotion.SetPositionAndRotation(spot, hive.rotation, true, false, true);
            return outside ? "at the airlock tunnel" : "inside the entrance";
        }

        public static string Clear()
        {
            if (root == null) return "no test hive";
            Object.Destroy(root);
            root = null;
            return "test hive removed";
        }

        public static string Info()
        {
            var player = LocalPlayer.Instance;
            if (player == null) return "no local player";
            return Where(player);
        }

        /// <summary>Which sector the hive was built in; int.MinValue until the first build.</summary>
        private static int builtSector = int.MinValue;
        /// <summary>
        /// Without a game, ship or sector this gives int.MinValue, the same as builtSector before
        /// any build.
        /// </summary>
        private static int SectorId => ClientGame.Current?.PlayerShip?.Sector?.Id ?? int.MinValue;

        /// <summary>
        /// Called every frame. Removes the test hive once the ship has left its sector, and
        /// logs where the player is whenever that changes.
        /// </summary>
        public static void Update()
        {
            if (root == null) return;
            // A hive built with no sector recorded int.MinValue and stays until a sector id shows
            // up.
            if (SectorId != builtSector)
            {
                Plugin.Log.LogInfo("Void Breach: the test hive was removed (left its sector)");
                Clear();
                return;
            }
            var player = LocalPlayer.Instance;
            if (player == null || player.Locomotion == null) return;
            // Oxygen and temperature change all the time, so they are left out of the comparison
            // to keep the log from filling on every frame.
            string where = Where(player, includeOxygen: false); // compared without the air readings
            if (where == lastWhere) return;
            lastWhere = where;
            Plugin.Log.LogInfo("Void Breach: you are " + Where(player));
        }

        private static string lastWhere;

        private static string Where(LocalPlayer player, bool includeOxygen = true)
        {
            var room = player.Locomotion.AtmosphereTracker != null ? player.Locomotion.AtmosphereTracker.Room : null;
            var platform = player.ZonedPlatform;
            // The hive counts as the player's platform only when the zoned platform's object is
            // this test hive's root.
            bool onIt = root != null && platform != null && platform.gameObject == root;
            string roomDesc = room == null ? "no room"
                : root != null && room.transform.IsChildOf(root.transform)
                    ? "hive room in " + room.transform.parent.name
                    : "room " + room.name;
            var tracker = player.Locomotion.AtmosphereTracker;
            string air = !includeOxygen ? "" : tracker != null
                ? $"oxygen {tracker.AtmosphereData.Oxygen:0.##}, {tracker.AtmosphereData.Temperature:0}°"
                : "air unknown";
            return $"in {roomDesc}, platform {(platform == null ? "none" : onIt ? "the hive" : platform.name)}, " +
                   $"gravity {(player.Locomotion.UseGravity ? "on" : "off")}, {air}";
        }
    }
}
