using System.Collections.Generic;
using UnityEngine;

namespace VoidBreach.Hive
{
    /// <summary>
    /// One kit piece as placed in the world: which piece instance, at which cell, with which
    /// rotation, and (for a stacked layout) just which deck.
    /// Pure data and geometry; both the builder and the validator use this.
    /// </summary>
    internal class Placement
    {
        public KitCatalog.PieceDef Piece;
        public Vector2Int Cell;             // the piece's own grid cell
        public int Turns;                   // 90-degree turns applied, 0..3
        public int Deck;                    // which floor

        public Placement(string piece, int x, int z, int turns = 0, int deck = 0)
        {
            Piece = KitCatalog.Get(piece);
            Cell = new Vector2Int(x, z);
            // C# % keeps the dividend's sign, so adding 4 before the second modulo maps any count
            // into 0..3; -1 becomes 3 and 5 becomes 1.
            Turns = ((turns % 4) + 4) % 4;
            Deck = deck;
            // A missing piece is logged, not thrown, so one bad name leaves a placement with a
            // null Piece that Validate skips.
            if (Piece == null)
                Plugin.Log.LogError("Void Breach: no kit piece \"" + piece + "\"");
        }

        /// <summary>Grid cell of the piece's local cell <paramref name="local"/> (x, z), with this
        /// placement's turns and position applied.</summary>
        public Vector2Int CellOf(int[] local) => Cell + Turn(new Vector2Int(local[0], local[1]), Turns);

        /// <summary>A socket direction, turned with the piece.</summary>
        public string DirOf(string local) => TurnDir(local, Turns);

        /// <summary>Turn a cell offset 90 degrees about the origin, <paramref name="turns"/> times.
        /// In Unity's x-right, z-forward convention: (x, z) -> (z, -x).</summary>
        public static Vector2Int Turn(Vector2Int v, int turns)
        {
            // Each turn maps (x, z) to (z, -x): the offset (1, 0) turns once to (0, -1) and twice
            // to (-1, 0).
            for (int i = 0; i < turns; i++)
                v = new Vector2Int(v.y, -v.x);
            return v;
        }

        /// <summary>
        /// The ring order matches Turn, so one turn carries "+z" to "+x" just as the offset (0, 1)
        /// goes to (1, 0).
        /// </summary>
        private static readonly string[] Ring = { "+z", "+x", "-z", "-x" };

        /// <summary>Turn a direction 90 degrees per turn; other directions come back unchanged.</summary>
        public static string TurnDir(string dir, int turns)
        {
            int i = System.Array.IndexOf(Ring, dir);
            // Turns must be non-negative here, as the constructor ensures; a negative count could
            // give a negative index.
            if (i >= 0) return Ring[(i + turns) % Ring.Length];
            return dir;
        }

        /// <summary>
        /// Any direction that isn't sideways, such as up or down, gets a zero step, and Validate
        /// skips it.
        /// </summary>
        public static Vector2Int Step(string dir) => dir switch
        {
            "+x" => new Vector2Int(1, 0),
            "-x" => new Vector2Int(-1, 0),
            "+z" => new Vector2Int(0, 1),
            "-z" => new Vector2Int(0, -1),
            _ => Vector2Int.zero
        };

        /// <summary>
        /// Two quarter turns give the reverse direction; a direction outside the ring comes back as
        /// itself.
        /// </summary>
        public static string Opposite(string dir) => TurnDir(dir, 2);

        /// <summary>Check a layout of placements for the builder's mistakes: cells filled twice,
        /// or a door opening into space or into a wall. Returns one line per problem.</summary>
        public static string Validate(List<Placement> placements,
                                      (Vector3Int cell, string dir)? exterior = null)
        {
            var problems = new System.Text.StringBuilder();
            var fill = new Dictionary<Vector3Int, Placement>();
            var sockets = new HashSet<(Vector3Int, string)>();
            var doors = new HashSet<(Vector3Int, string)>();
            foreach (var p in placements)
            {
                // A piece that failed to load adds no cells and no sockets, so its neighbours may
                // report openings into space.
                if (p.Piece == null) continue;
                foreach (var c in p.Piece.cells ?? new List<int[]>())
                {
                    var v = p.CellOf(c);
                    // The deck goes in y, so pieces on different decks never clash over the same
                    // grid cell.
                    var key = new Vector3Int(v.x, p.Deck, v.y);
                    if (fill.TryGetValue(key, out var other))
                        problems.AppendLine($"{p.Piece.name} and {other.Piece.name} both fill cell {key}");
                    // On a duplicate the later piece takes the cell, and later reports name it as
                    // the wall owner.
                    fill[key] = p;
                }
                foreach (var s in p.Piece.sockets)
                {
                    var v = p.CellOf(s.cell);
                    sockets.Add((new Vector3Int(v.x, p.Deck, v.y), p.DirOf(s.dir)));
                    if (s.doorway != null)
                        doors.Add((new Vector3Int(v.x, p.Deck, v.y), p.DirOf(s.dir)));
                }
            }
            foreach (var (cell, dir) in sockets)
            {
                var step = Step(dir);
                if (step == Vector2Int.zero) continue;          // not a sideways opening
                // The hive's outer entrance has no partner socket, so without this exemption it
                // would always be reported as opening into space.
                if (exterior == (cell, dir)) continue;          // the outer hull
                var there = new Vector3Int(cell.x + step.x, cell.y, cell.z + step.y);
                // Every opening needs a matching socket facing back from the neighbouring cell on
                // the same deck.
                if (!sockets.Contains((there, Opposite(dir))))
                {
                    problems.AppendLine(fill.TryGetValue(there, out var wall)
                        ? $"cell {cell} opens {dir} into a wall of {wall.Piece.name}"
                        : $"cell {cell} opens {dir} into space");
                }
                else if (doors.Contains((cell, dir)) != doors.Contains((there, Opposite(dir))))
                {
                    // Doorway status has to match on both sides, or one side ends up with a frame
                    // and the other with a bare gap.
                    problems.AppendLine($"cell {cell} {dir}: a door frame meets a plain opening");
                }
                else if (doors.Contains((cell, dir))
                         && fill.TryGetValue(cell, out var a) && fill.TryGetValue(there, out var b)
                         && !a.Piece.name.StartsWith("Room_") && !b.Piece.name.StartsWith("Room_"))
                {
                    // Only hall-to-hall doors are flagged; a door with a room ("Room_" name) on
                    // either side is accepted.
                    problems.AppendLine($"cell {cell} {dir}: two halls' door frames meet ({a.Piece.name}, {b.Piece.name})");
                }
            }
            return problems.ToString();
        }
    }
}
