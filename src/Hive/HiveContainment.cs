using System;
using System.Collections.Generic;
using UnityEngine;
using VoidGuns;

namespace VoidBreach.Hive
{
    /// <summary>
    /// Telling Void Guns enemies where the hive is.
    ///
    /// Containment answers whether a point is inside the hive: its cell has
    /// to belong to a placed piece, its height has to lie between that deck's
    /// floor and ceiling, and once it's past the tube's wall it only counts
    /// where the neighbouring cell is part of the hive too.
    ///
    /// The router steers enemies cell by cell along linked cells on one deck.
    /// Both step back (answer null) for anything beyond 200 metres.
    /// </summary>
    internal class HiveContainment : MonoBehaviour
    {
        private const float WallReach = 0.2f;
        private const float Floor = -0.4f;
        private const float Ceiling = 7.7f;
        private const float Range = 200f;
        private static readonly string[] Sides = { "+x", "-x", "+z", "-z" };

        private readonly Dictionary<Vector3Int, int> cells = new Dictionary<Vector3Int, int>();
        private readonly HashSet<(Vector3Int, string)> sockets = new HashSet<(Vector3Int, string)>();
        private readonly Dictionary<Vector3Int, Dictionary<Vector3Int, int>> distances = new Dictionary<Vector3Int, Dictionary<Vector3Int, int>>();
        private Transform pieces;
        private Func<Vector3, bool?> check;
        private Func<Vector3, Vector3, Vector3?> router;

        public static void Add(GameObject root, HiveLayout layout)
        {
            var c = root.AddComponent<HiveContainment>();
            c.pieces = root.transform.Find("Pieces") ?? root.transform;
            for (var i = 0; i < layout.Placements.Count; i++)
            {
                var p = layout.Placements[i];
                if (p.Piece?.cells == null) continue;
                foreach (var cell in p.Piece.cells)
                {
                    var xz = p.CellOf(cell);
                    c.cells[new Vector3Int(xz.x, p.Deck, xz.y)] = i;
                }
                foreach (var s in p.Piece.sockets)
                {
                    var xz = p.CellOf(s.cell);
                    c.sockets.Add((new Vector3Int(xz.x, p.Deck, xz.y), p.DirOf(s.dir)));
                }
            }

            c.check = c.Inside;
            VoidGunsApi.AddContainment(c.check);
            try { c.AddRouter(); }
            catch (Exception) { Plugin.Log.LogWarning("Void Breach: this Void Guns can't route enemies round the hive (needs its API 8); Troopers may get stuck in corners"); }
        }

        // Kept out of line so a Void Guns without the router fails here, inside Add's try.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void AddRouter()
        {
            Func<Vector3, Vector3, Vector3?> r = Route;
            VoidGunsApi.AddRouter(r);
            router = r;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RemoveRouter() => VoidGunsApi.RemoveRouter(router);

        // A waypoint towards 'to': the centre of the next cell on the shortest
        // linked path, at the height of 'from'. Null when either point is
        // outside the hive, both share a cell, they're on different decks,
        // there's no path, or the next cell is already the one 'to' is in.
        private Vector3? Route(Vector3 from, Vector3 to)
        {
            // Beyond 200 metres from the hive the router answers null, leaving Void Guns' own
            // pathing in charge. The this == null test catches a destroyed component whose
            // delegate is still registered.
            if (this == null || pieces == null || (from - pieces.position).sqrMagnitude > Range * Range) return null;
            // Deck is the y of the cell, so a.y != b.y means the points are on different decks.
            // Routing never crosses decks.
            if (!CellAt(from, out var a, out var local) || !CellAt(to, out var b, out _) || a == b || a.y != b.y) return null;
            var dist = DistancesTo(b);
            if (!dist.TryGetValue(a, out var d)) return null;
            foreach (var side in Sides)
            {
                var step = Placement.Step(side);
                var n = new Vector3Int(a.x + step.x, a.y, a.z + step.y);
                // Any neighbour one step closer to the goal lies on a shortest path. The first
                // such neighbour in Sides order wins, so ties always break the same way.
                if (dist.TryGetValue(n, out var dn) && dn == d - 1 && Linked(a, side, n))
                {
                    // When the next cell holds 'to', a waypoint would only pull the enemy off its
                    // straight line to the target.
                    if (n == b) return null;
                    return pieces.TransformPoint(new Vector3(n.x * KitCatalog.Grid, local.y, n.z * KitCatalog.Grid));
                }
            }
            return null;
        }

        private bool CellAt(Vector3 world, out Vector3Int cell, out Vector3 local)
        {
            local = pieces.InverseTransformPoint(world);
            var s = KitCatalog.Grid;
            // Floor is -0.4, so deck 0 runs from y -0.4 to 7.6, and y 7.6 already counts as deck
            // 1.
            var deck = Mathf.FloorToInt((local.y - Floor) / HiveBuilder.DeckHeight);
            // Cells are 8 metres wide and centred on multiples of 8. A local x of 11.9 rounds to
            // cell 1, and 12.1 rounds to cell 2.
            cell = new Vector3Int(Mathf.RoundToInt(local.x / s), deck, Mathf.RoundToInt(local.z / s));
            return cells.ContainsKey(cell);
        }

        // Two cells are linked if they're the same piece or each has a socket
        // facing the other.
        private bool Linked(Vector3Int a, string side, Vector3Int b)
        {
            var pa = Owner(a.x, a.y, a.z);
            var pb = Owner(b.x, b.y, b.z);
            if (pa < 0 || pb < 0) return false;
            // Across pieces, a link needs a socket on both sides, facing each other. An open face
            // next to a wall never links.
            return pa == pb || (sockets.Contains((a, side)) && sockets.Contains((b, Placement.Opposite(side))));
        }

        // Steps to each cell from 'goal' along links, cached per goal.
        private Dictionary<Vector3Int, int> DistancesTo(Vector3Int goal)
        {
            // The cache is never cleared, so it stays valid only while cells and sockets stay as
            // Add built them.
            if (distances.TryGetValue(goal, out var d)) return d;
            var dist = new Dictionary<Vector3Int, int> { [goal] = 0 };
            var q = new Queue<Vector3Int>();
            q.Enqueue(goal);
            while (q.Count > 0)
            {
                var c = q.Dequeue();
                foreach (var side in Sides)
                {
                    var step = Placement.Step(side);
                    var n = new Vector3Int(c.x + step.x, c.y, c.z + step.y);
                    // Linked returns false for cells outside the hive, so the search stays inside
                    // placed cells on the goal's deck.
                    if (dist.ContainsKey(n) || !Linked(c, side, n)) continue;
                    dist[n] = dist[c] + 1;
                    q.Enqueue(n);
                }
            }
            distances[goal] = dist;
            return dist;
        }

        // How far from the tube's centreline the wall is at this height,
        // plus WallReach of forgiveness.
        private static float WallAt(float y) => (y < 0.5f ? 2.75f
                                                 : y < 2.3f ? Mathf.Lerp(2.84f, 3.85f, (y - 0.5f) / 1.8f)
                                                 : y < 5.5f ? 3.85f
                                                 : Mathf.Lerp(3.87f, 2.7f, Mathf.Clamp01((y - 5.5f) / 2f))) + WallReach;

        private bool? Inside(Vector3 world)
        {
            if (this == null || pieces == null) return null;
            if ((world - pieces.position).sqrMagnitude > Range * Range) return null;
            var local = pieces.InverseTransformPoint(world);
            var s = KitCatalog.Grid;
            var deckHeight = HiveBuilder.DeckHeight;
            var deck = Mathf.FloorToInt((local.y - Floor) / deckHeight);
            var x = Mathf.RoundToInt(local.x / s);
            var z = Mathf.RoundToInt(local.z / s);

            // Cells not placed on this deck are outside, whatever the height.
            if (!cells.TryGetValue(new Vector3Int(x, deck, z), out var piece)) return false;
            // Height is measured from the deck's base. Deck 1 at local y 10 gives h 2.
            var h = local.y - deck * deckHeight;
            if (h < Floor || h > Ceiling) return false;

            var ox = local.x - x * s;
            var oz = local.z - z * s;
            // Heights below 0 use the floor width, because WallAt's first band starts at 0.
            var w = WallAt(Mathf.Max(0f, h));
            var px = Mathf.Abs(ox) > w;
            var pz = Mathf.Abs(oz) > w;
            // Points within the wall on both axes are inside the tube, so no neighbour needs
            // checking.
            if (!px && !pz) return true;

            var sx = ox > 0 ? 1 : -1;
            var sz = oz > 0 ? 1 : -1;
            var alongX = Owner(x + sx, deck, z);
            var alongZ = Owner(x, deck, z + sz);
            if (px && pz)
            {
                // a corner of the tube wall: inside only when all three
                // neighbours belong to this same piece
                return alongX == piece && alongZ == piece && Owner(x + sx, deck, z + sz) == piece;
            }
            // Past the wall on one axis, the point is inside only if the cell on that side belongs
            // to any piece.
            return px ? alongX >= 0 : alongZ >= 0;
        }

        private int Owner(int x, int deck, int z) => cells.TryGetValue(new Vector3Int(x, deck, z), out var p) ? p : -1;

        private void OnDestroy()
        {
            // Unregisters the same delegate instance that Add stored. A new delegate from the same
            // method would not be found by an API that compares by reference.
            if (check != null) VoidGunsApi.RemoveContainment(check);
            if (router != null) RemoveRouter();
        }
    }
}
