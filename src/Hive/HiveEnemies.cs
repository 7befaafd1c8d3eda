using System;
using System.Collections.Generic;
using UnityEngine;
using VoidGuns;

namespace VoidBreach.Hive
{
    /// <summary>
    /// The defenders, via Void Guns:
    ///
    /// - combat rooms get some (count rolled at generation), halls now and
    ///   then one, the hive core has the Warden;
    /// - hull turrets go up once, and the first hit on one starts the calamity;
    /// - everything scales with living players;
    /// - a quiet room wakes when a player is close, and its enemies then spawn
    ///   in the room, spread apart and clear of the relay;
    /// - the restored relay fills nearby rooms with a second wave, again
    ///   scaled and again spread apart.
    /// </summary>
    internal class HiveEnemies : MonoBehaviour
    {
        private class Zone
        {
            public Transform Piece;
            public KitCatalog.PieceDef Def;
            public List<string> Kinds;
            public bool Core;
            public bool Awake;
        }

        private System.Random random;
        private readonly List<Zone> zones = new List<Zone>();
        private readonly List<int> spawned = new List<int>();   // things this script asked for; not the net total
        private readonly List<int> turrets = new List<int>();
        private float nextCheck;
        private bool turretsUp;
        private bool turretsHit;
        private const float Spacing = 2.6f;          // between any two, in metres
        private const float TitanSpacing = 4.5f;     // titans need more room
        private const float RelayClearance = 1.6f;   // nobody spawns on top of it

        public static HiveEnemies Add(GameObject root, HiveLayout layout)
        {
            var h = root.AddComponent<HiveEnemies>();
            // The generator is seeded from the layout. The same seed plans the same defenders, as
            // long as calls come in the same order.
            h.random = new System.Random(layout.Seed ^ 24301);
            var holder = root.transform.Find("Pieces");
            // The loop starts at 1, so placement 0 never gets a zone. Placement i is taken to be
            // the i-th child of Pieces.
            for (var i = 1; i < layout.Placements.Count && i < holder.childCount; i++)
            {
                var p = layout.Placements[i];
                var def = p.Piece;

                // Ladders get no defenders.
                if (def == null || def.name.Contains("Ladder")) continue;
                var kinds = h.Plan(def, i == layout.CorePlacement);
                if (kinds.Count == 0) continue;
                h.zones.Add(new Zone { Piece = holder.GetChild(i), Def = def, Kinds = kinds, Core = i == layout.CorePlacement });
            }
            var total = 0;
            foreach (var z in h.zones) total += z.Kinds.Count;
            Plugin.Log.LogInfo($"Void Breach: hive {layout.Seed}: {total} defenders in {h.zones.Count} zones (solo; more with more players)");
            return h;
        }

        private List<string> Plan(KitCatalog.PieceDef def, bool core)
        {
            var list = new List<string>();
            if (core)
            {
                list.Add("warden");
                return list;
            }
            if (def.name.StartsWith("Room_"))
            {
                // With RoomMin set above RoomMax, every room gets RoomMin.
                var n = random.Next(Plugin.RoomMin.Value, Math.Max(Plugin.RoomMin.Value, Plugin.RoomMax.Value) + 1);
                // Bigger rooms are likelier to hold a titan; 1x1 rooms never do.
                var cells = def.cells.Count;
                // Chance of a titan by cell count: 9 or more gives 0.5, 3 to 8 gives 0.35, 2 gives
                // 0.2, and 1 gives none. Only the first enemy rolled can be the titan.
                var chance = cells >= 9 ? 0.5 : cells >= 3 ? 0.35 : cells >= 2 ? 0.2 : 0;
                for (var k = 0; k < n; k++) list.Add(k == 0 && random.NextDouble() < chance ? "titan" : Pick());
            }
            else if (random.NextDouble() < Plugin.HallChance.Value)
            {
                list.Add(random.NextDouble() < 0.6 ? "leaper" : "sentry");
            }
            return list;
        }

        private string Pick()
        {
            var r = random.NextDouble();
            return r < 0.4 ? "leaper" : r < 0.7 ? "trooper" : "sentry";
        }

        private int Scaled(int count, bool core = false)
        {
            var players = Mathf.Max(1, HivePlayers.Living.Count);
            // For 3 players with PerExtraPlayer 0.5 and Amount 1, 4 planned gives 4 × 2 × 1 = 8.
            // The core skips Amount.
            var scaled = count * (1 + Plugin.PerExtraPlayer.Value * (players - 1)) * (core ? 1 : Plugin.Amount.Value);
            var whole = (int)Math.Floor(scaled);
            // The fraction becomes a chance of one more. A result of 2.3 gives 3 in 30% of cases.
            return whole + (random.NextDouble() < scaled - whole ? 1 : 0);
        }

        // The first damage to a hull turret (or one Void Guns no longer
        // knows) starts the calamity.
        private void WatchTurrets()
        {
            if (turretsHit) return;
            foreach (var t in turrets)
            {
                // A failed health query counts as a hit, so a turret Void Guns has lost also
                // starts the calamity.
                if (!VoidGunsApi.Health(t, out var hp, out var max) || hp < max - 0.01f)
                {
                    turretsHit = true;
                    VoidBreach.Mission.HiveCalamityStart.Trigger();
                    return;
                }
            }
        }

        // One turret at each of the hive's turret spots, once.
        private void SpawnTurrets()
        {
            // This is set before the lookup, so a hive without turret spots never searches again.
            turretsUp = true;
            var spots = GetComponentInChildren<HiveTurretSpots>();
            if (spots == null) return;
            foreach (var (pos, rot) in spots.Local)
            {
                var id = VoidGunsApi.Spawn("turret", spots.transform.TransformPoint(pos), spots.transform.rotation * rot);
                if (id >= 0) { spawned.Add(id); turrets.Add(id); }
            }
            Plugin.Log.LogInfo($"Void Breach: {spots.Local.Count} hull turrets up");
        }

        private void Update()
        {
            // Only the host spawns. Clients do nothing, so each enemy spawns once.
            if (!VoidGunsApi.IsHost || !Plugin.EnemiesEnabled.Value || Time.time < nextCheck) return;
            if (!turretsUp) SpawnTurrets();
            nextCheck = Time.time + 0.5f;
            WatchTurrets();
            var range = Plugin.WakeRange.Value;
            foreach (var z in zones)
            {
                if (z.Awake) continue;
                foreach (var p in HivePlayers.Living)
                {
                    if (p != null && NearPiece(z, p.transform.position, range)) { Wake(z); break; }
                }
            }
        }

        private bool NearPiece(Zone zone, Vector3 at, float range)
        {
            var local = zone.Piece.InverseTransformPoint(at);
            // Only players from 2 below to 9 above the piece's base can wake it, which keeps other
            // decks out.
            if (local.y < -2 || local.y > 9) return false;
            foreach (var cell in zone.Def.cells)
            {
                var dx = local.x - cell[0] * KitCatalog.Grid;
                var dz = local.z - cell[1] * KitCatalog.Grid;
                if (dx * dx + dz * dz < range * range) return true;
            }
            return false;
        }

        private void Wake(Zone zone)
        {
            zone.Awake = true;
            if (zone.Kinds.Contains("warden"))
            {
                SpawnWarden(zone.Piece, zone.Def);
                return;
            }
            var count = Scaled(zone.Kinds.Count, zone.Core);
            // Existing enemies count as taken, and each new spot is added as it is chosen. The
            // enemies then spread out from each other and from those already there.
            var taken = new List<Vector3>(HivePlayers.Enemies);
            for (var i = 0; i < count; i++)
            {
                // When scaling gives more than planned, the plan's kinds repeat in order.
                var kind = zone.Kinds[i % zone.Kinds.Count];
                Spawn(new[] { zone.Piece }, zone.Def.cells, kind, taken);
            }
        }

        // Picks the best of up to 30 random spots: on one of the zone's cells,
        // or, given spots, on one of those piece cells. The first spot far
        // enough from everything taken wins; otherwise the one furthest away.
        private void Spawn(Transform[] pieces, List<int[]> cells, string kind, List<Vector3> taken, List<(Transform, int[])> spots = null)
        {
            var spacing = kind == "titan" ? TitanSpacing : Spacing;
            var best = Vector3.zero;
            var bestDist = -1f;
            for (var tries = 0; tries < 30; tries++)
            {
                Transform piece;
                int[] cell;
                if (spots != null)
                {
                    var spot = spots[random.Next(spots.Count)];
                    piece = spot.Item1;
                    cell = spot.Item2;
                }
                else
                {
                    piece = pieces[0];
                    cell = cells[random.Next(cells.Count)];
                }
                var x = (float)(random.NextDouble() * 5.6 - 2.8);   // inside the 5.6 tube
                var z = (float)(random.NextDouble() * 5.6 - 2.8);
                var h = kind == "sentry" ? 2f : 0.3f;
                var pos = piece.TransformPoint(new Vector3(cell[0] * KitCatalog.Grid + x, h, cell[1] * KitCatalog.Grid + z));
                // A spot next to the relay uses a try without being considered. If all 30 tries
                // hit it, bestDist stays -1 and nothing spawns.
                if (NearRelay(piece, pos)) continue;
                var nearest = float.MaxValue;
                foreach (var t in taken) nearest = Mathf.Min(nearest, Vector3.Distance(t, pos));
                if (nearest > bestDist)
                {
                    bestDist = nearest;
                    best = pos;
                }
                // A spot clear of everything by the full spacing ends the search early. With
                // nothing taken, the first try always ends it.
                if (nearest >= spacing) break;
            }
            if (bestDist < 0) return;
            taken.Add(best);
            var rot = Quaternion.AngleAxis((float)(random.NextDouble() * 360), transform.up) * transform.rotation;
            var id = VoidGunsApi.Spawn(kind, best, rot);
            if (id >= 0) spawned.Add(id);
        }

        // The Warden stands in the middle of the core piece.
        private int SpawnWarden(Transform piece, KitCatalog.PieceDef def)
        {
            var centre = Vector3.zero;
            foreach (var cell in def.cells) centre += new Vector3(cell[0] * KitCatalog.Grid, 0f, cell[1] * KitCatalog.Grid);
            // The Max guards against dividing by zero for a piece with no cells.
            centre /= Mathf.Max(1, def.cells.Count);
            var at = piece.TransformPoint(centre + Vector3.up * 0.3f);
            var id = VoidGunsApi.Spawn("warden", at, piece.rotation);
            if (id >= 0)
            {
                spawned.Add(id);
                Plugin.Log.LogInfo($"Void Breach: the Warden ({id}) wakes in the core");
            }
            return id;
        }

        public string SpawnWardenNow()
        {
            if (!VoidGunsApi.IsHost) return "only the host can spawn the Warden";
            var core = zones.Find(z => z.Core);
            if (core == null) return "this hive has no core";
            core.Awake = true;
            // A negative id means Void Guns refused the spawn, but the core is marked awake
            // anyway.
            if (SpawnWarden(core.Piece, core.Def) < 0) return "Void Guns couldn't spawn it (an older Void Guns?)";
            return "the Warden is in the core (\"/breach tp core\" to go there)";
        }

        // Nobody spawns within RelayClearance of the piece's power relay.
        private static bool NearRelay(Transform piece, Vector3 at)
        {
            var relay = piece.Find("PowerRelay");
            return relay != null && Vector3.Distance(new Vector3(relay.position.x, at.y, relay.position.z), at) < RelayClearance;
        }

        /// <summary>
        /// The restored relay puts a second wave into the cells between 14 and
        /// 30 metres from it, on about its own level.
        /// </summary>
        public void Wave(Vector3 near)
        {
            if (!VoidGunsApi.IsHost || !Plugin.EnemiesEnabled.Value) return;
            var spots = new List<(Transform, int[])>();
            var pieces = transform.Find("Pieces");
            // the core isn't a wave spot
            var core = zones.Find(z => z.Core)?.Piece;
            foreach (Transform child in pieces)
            {
                var def = KitCatalog.Get(child.name);
                if (def?.cells == null || child.name.Contains("Ladder") || child == core) continue;
                foreach (var cell in def.cells)
                {
                    var at = child.TransformPoint(new Vector3(cell[0] * KitCatalog.Grid, 1f, cell[1] * KitCatalog.Grid));
                    var d = Vector3.Distance(at, near);
                    // Cells are measured at 1 metre up. Only those 14 to 30 metres away and within
                    // 3 metres of height qualify.
                    if (d > 14f && d < 30f && Mathf.Abs(at.y - near.y) < 3f) spots.Add((child, cell));
                }
            }
            if (spots.Count == 0) return;
            var count = Scaled(Plugin.WaveSize.Value);
            var taken = new List<Vector3>(HivePlayers.Enemies);
            for (var i = 0; i < count; i++) Spawn(null, null, Pick(), taken, spots);
            Plugin.Log.LogInfo($"Void Breach: a wave of {count} answers the restored relay");
        }

        private void OnDestroy()
        {
            // Removes only what this script spawned, so other enemies stay when the hive goes
            // away.
            foreach (var id in spawned) VoidGunsApi.Remove(id);
        }
    }
}
