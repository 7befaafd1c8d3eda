using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Gameplay.Atmosphere;
using Gameplay.SpacePlatforms;
using UnityEngine;

namespace VoidBreach.Hive
{
    /// <summary>
    /// Builds the Hive ship from placed kit pieces.
    /// 
    /// The decks are one SpacePlatform, the shafts another, and the damaged deck a third.
    /// Each room is a boxed volume with a trigger collider and air of its own.
    /// </summary>
    internal static class HiveBuilder
    {
        public const float DeckHeight = 8f;
        private const float RoomHeight = 7.4f;
        private const float ShaftMargin = 0.35f;

        // The outer skin is built per piece: every open, unwalled edge gets a wall panel,
        // and every cell with nothing above or below it gets a roof or floor slab.
        private const float ShellGap = 4.30f;
        private const float ShellClearance = 0.06f;
        private const float ShellThickness = 0.50f;
        private static readonly int PlatformLayer = LayerMask.NameToLayer("StaticPlatform") >= 0 ? LayerMask.NameToLayer("StaticPlatform") : 10;
        private static readonly FieldInfo RoomColliderType = AccessTools.Field(typeof(Gameplay.Atmosphere.Room), "_colliderType");
        private static readonly FieldInfo RoomCenter = AccessTools.Field(typeof(Gameplay.Atmosphere.Room), "_center");
        private static readonly FieldInfo RoomSize = AccessTools.Field(typeof(Gameplay.Atmosphere.Room), "_size");
        private static readonly FieldInfo RoomBounds = AccessTools.Field(typeof(Gameplay.Atmosphere.Room), "_bounds");
        private static readonly FieldInfo RoomVolume = AccessTools.Field(typeof(Gameplay.Atmosphere.Room), "_volume");

        /// <param name="zeroG">Placement indices whose rooms belong to the damaged platform,
        /// whose gravity can be switched off.</param>
        public static GameObject Build(string name, List<Placement> placements, Vector3 position, float yaw,
            ICollection<int> zeroG = null)
        {
            GameObject ship = new GameObject(name);
            // The ship stays inactive while every piece, room and platform is added, and is
            // switched on once at the end.
            ship.SetActive(false); // Components don't register until the parent is active.
            ship.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));

            Transform deckParent = new GameObject("Pieces").transform;
            deckParent.SetParent(ship.transform, false);
            GameObject shaftParent = new GameObject("Shafts");
            shaftParent.transform.SetParent(ship.transform, false);

            RoomCollection deck;
            Atmosphere deckAir;
            (deck, deckAir) = AddPlatform(ship, () => true);
            deck.RoomCollectionParent = deckParent;

            RoomCollection column;
            Atmosphere columnAir;
            (column, columnAir) = AddPlatform(shaftParent, () => false);

            // The damaged deck is its own platform so that its gravity can be switched
            // off on its own. Its rooms are moved under it from the pieces that are dead.
            GameObject damaged = new GameObject("Damaged");
            damaged.transform.SetParent(ship.transform, false);
            HiveGravity damagedGravity = damaged.AddComponent<HiveGravity>();
            RoomCollection impaired;
            Atmosphere impairedAir;
            (impaired, impairedAir) = AddPlatform(damaged, () => damagedGravity.On);
            damagedGravity.Controller = damaged.GetComponent<GravityController>();

            // Every cell of every placement is collected first, so each piece's shell can see its
            // neighbours on its own deck and on the decks above and below.
            HashSet<Vector3Int> occupied = new HashSet<Vector3Int>();
            foreach (Placement p in placements)
                if (p.Piece?.cells != null)
                    foreach (int[] c in p.Piece.cells)
                    {
                        Vector2Int grid = p.CellOf(c);
                        occupied.Add(new Vector3Int(grid.x, p.Deck, grid.y));
                    }

            int built = 0;
            for (int index = 0; index < placements.Count; index++)
            {
                Placement p = placements[index];
                if (p.Piece == null) continue;
                // Placement indices, not pieces, pick the damaged rooms, so zeroG must match the
                // order of the placements list.
                bool dead = zeroG != null && zeroG.Contains(index);
                // Dead pieces still sit under Pieces, but their rooms go under the damaged
                // platform.
                Transform piecePos = AddPiece(deckParent, shaftParent.transform, p, occupied, dead ? damaged.transform : null);
                if (dead)
                    damagedGravity.Lights.AddRange(piecePos.GetComponentsInChildren<Light>(true));
                built++;
            }

            // Activated before the air is filled, so the rooms exist and are registered when the
            // atmospheres list them.
            ship.SetActive(true);

            HiveAtmosphere.Fill(deckAir, deck);
            HiveAtmosphere.Fill(columnAir, column);
            HiveAtmosphere.Fill(impairedAir, impaired);
            Plugin.Log.LogInfo($"Void Breach: built {name}: {built} pieces, {deck.Rooms.Length} rooms, " +
                $"{column.Rooms.Length} shaft rooms, {impaired.Rooms.Length} zero-g rooms, at {position}");
            return ship;
        }

        /// <summary>
        /// Assumes Build has made at least one piece; an empty ship has no child to return.
        /// </summary>
        public static Transform FirstPiece(GameObject root) => root.transform.Find("Pieces").GetChild(0);

        /// <summary>The standing dressing for one built ship: the hull, the power lines,
        /// the containment, the first enemies and the arena.</summary>
        public static void Furnish(GameObject root, HiveLayout layout, bool networked)
        {
            HiveHull.Add(root, layout);
            HivePower.Add(root, layout, networked);
            HiveContainment.Add(root, layout);
            HiveEnemies.Add(root, layout);
            HiveArena.Add(root, layout, networked);

            // One supply case in the first piece.
            HiveRack.Add(FirstPiece(root), new Vector3(2.9f, 1.3f, -0.5f), HiveRack.FacingFor(Vector3.left));
        }

        /// <summary>One platform with its own gravity controller, atmosphere and room collection.
        /// <paramref name="gravity"/> decides whether its gravity is on.</summary>
        private static (RoomCollection rooms, Atmosphere air) AddPlatform(GameObject gameObject, Func<bool> gravity)
        {
            // The marker lets the audio patches recognise this platform.
            gameObject.AddComponent<HiveMarker>();
            GravityController controller = gameObject.AddComponent<GravityController>();
            controller.SetGravityOverride(gravity);

            SpacePlatform platform = gameObject.AddComponent<SpacePlatform>();
            platform.IsCharacterGravityZone = true;
            // Read once here, so carryables take the gravity state at build time.
            platform.CarryablesUseGravityByDefault = gravity();
            platform.GravityController = controller;

            Atmosphere air = HiveAtmosphere.Add(gameObject);
            RoomCollection rooms = gameObject.AddComponent<RoomCollection>();
            rooms.ConnectedSpacePlatform = platform;
            return (rooms, air);
        }

        private static Transform AddPiece(Transform pieces, Transform shafts, Placement p, HashSet<Vector3Int> occupied,
            Transform roomParent = null)
        {
            KitCatalog.PieceDef def = p.Piece;
            GameObject piece = new GameObject(def.name) { layer = PlatformLayer };
            piece.transform.SetParent(pieces, false);
            // Cells are one DeckHeight apart horizontally as well as vertically, so a cell is an 8
            // by 8 by 8 unit.
            piece.transform.localPosition = new Vector3(p.Cell.x * DeckHeight, p.Deck * DeckHeight, p.Cell.y * DeckHeight);
            piece.transform.localRotation = Quaternion.Euler(0f, 90f * p.Turns, 0f);

            Mesh mesh = KitCatalog.MeshOf(def);
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            piece.AddComponent<MeshRenderer>().sharedMaterials = KitCatalog.MaterialsOf(def);
            piece.AddComponent<MeshCollider>().sharedMesh = mesh;

            AddShell(piece.transform, p, occupied);

            Rect? hole = ShaftHole(def);
            AddRoom(piece.transform, def, hole, roomParent);
            // Only a hatch whose piece has an upward socket gets a shaft room, so the column
            // starts at the bottom ladder piece.
            if (hole != null && HasSocket(def, "+y"))
                AddShaft(piece.transform, shafts, hole.Value);
            AddLights(piece.transform, def);

            // A door in every doorway of a door's width.
            foreach (KitCatalog.SocketDef s in def.sockets)
                if (s.doorway != null && s.doorway.width >= 2f && s.doorway.width <= 3.2f)
                    HiveDoor.Add(piece.transform, s, PlatformLayer);
            return piece.transform;
        }

        private static bool HasSocket(KitCatalog.PieceDef def, string dir) =>
            def.sockets.Exists(s => s.dir == dir);

        /// <summary>The open hatch in this piece's own vertical socket, with a margin so the
        /// shaft walls end inside the floor instead of in its top surface. Null when the piece
        /// has no ladder hatch.</summary>
        private static Rect? ShaftHole(KitCatalog.PieceDef def)
        {
            // Only pieces whose name contains "Ladder" can have a hatch.
            if (!def.name.Contains("Ladder")) return null;
            KitCatalog.SocketDef vertical = def.sockets.Find(x => (x.dir == "+y" || x.dir == "-y") && x.rect != null);
            if (vertical == null) return null;
            // With a 2 by 2 socket rect the hole is 2.7 by 2.7, 0.35 bigger on each side.
            return Rect.MinMaxRect(vertical.rect[0] - ShaftMargin, vertical.rect[1] - ShaftMargin,
                vertical.rect[2] + ShaftMargin, vertical.rect[3] + ShaftMargin);
        }

        /// <summary>The long column of air over the hatch, as one room on the shaft platform.</summary>
        private static void AddShaft(Transform piece, Transform shafts, Rect hole)
        {
            // Layer 2 keeps the room volume out of raycasts.
            GameObject island = new GameObject("Shaft") { layer = 2 /* ignore raycasts */ };
            island.transform.SetParent(shafts, false);
            island.transform.SetPositionAndRotation(
                piece.TransformPoint(new Vector3(hole.center.x, 0f, hole.center.y)), piece.rotation);

            // 15.3 tall, centred at 7.75, spanning roughly two decks from just above the floor.
            float top = 15.4f, bottom = 0.1f, height = top - bottom, middle = (top + bottom) / 2;
            AddRoomBox(island, new Vector3(0f, middle, 0f), new Vector3(hole.width, height, hole.height));
        }

        /// <summary>Roof, floor and walls over every open edge of one piece.</summary>
        private static void AddShell(Transform piece, Placement p, HashSet<Vector3Int> occupied)
        {
            KitCatalog.PieceDef def = p.Piece;
            if (def.cells == null || def.cells.Count == 0) return;

            GameObject shell = new GameObject("Shell") { layer = PlatformLayer };
            shell.transform.SetParent(piece, false);

            HashSet<Vector2Int> own = new HashSet<Vector2Int>();
            foreach (int[] c in def.cells) own.Add(new Vector2Int(c[0], c[1]));

            HashSet<(Vector2Int, string)> walled = new HashSet<(Vector2Int, string)>();
            foreach (KitCatalog.SocketDef s in def.sockets) walled.Add((new Vector2Int(s.cell[0], s.cell[1]), s.dir));

            // The roof sits at least at DeckHeight and above the tallest part of the mesh; the
            // floor at or below zero and below the lowest part.
            float ceiling = Mathf.Max(DeckHeight, def.boundsMax[1] + ShellClearance);
            float floor = Mathf.Min(0f, def.boundsMin[1]) - ShellClearance;
            float cell = DeckHeight;

            foreach (Vector2Int grid in own)
            {
                // Rotated into ship grid cells so occupancy is checked in ship space, while centre
                // stays in the piece's own frame.
                Vector2Int local = p.CellOf(new int[] { grid.x, grid.y });
                Vector3 centre = new Vector3(grid.x * DeckHeight, 0f, grid.y * DeckHeight);

                // A roof and a floor slab wherever no room is above or below.
                foreach (int dir in new[] { -1, 1 })
                {
                    // dir -1 is the floor slab and +1 the roof slab.
                    if (Occupied(local, p.Deck + dir))
                        continue; // No outer face where a room is above or below.

                    float plusX = Wall(grid, new Vector2Int(1, 0), dir);
                    float minusX = Wall(grid, new Vector2Int(-1, 0), dir);
                    float plusZ = Wall(grid, new Vector2Int(0, 1), dir);
                    float minusZ = Wall(grid, new Vector2Int(0, -1), dir);

                    // Each side grows by 0.5 where the slab overhangs, so an 8 unit cell open on
                    // both x sides gives a 9 unit slab shifted by 0.
                    Vector3 size = new Vector3(cell + plusX + minusX, ShellThickness, cell + plusZ + minusZ);
                    Vector3 offset = new Vector3((plusX - minusX) / 2f, 0f, (plusZ - minusZ) / 2f);
                    // The extra 0.25 puts the 0.5 thick slab's inner face on the floor or ceiling
                    // line.
                    float face = dir < 0 ? floor - 0.25f : ceiling + 0.25f;
                    Box(shell, centre + offset + Vector3.up * face, size);
                }

                // Side walls stop short of the deck above and below where one is near.
                float top = OccupiedAround(local, 1) ? Mathf.Min(ceiling + 0.5f, 7.9f) : ceiling + 0.50f;
                // With a deck nearby below the wall sinks no lower than -0.15.
                float sink = OccupiedAround(local, -1) ? Mathf.Max(floor - 0.50f, -0.15f) : floor - 0.50f;

                foreach (string dir in new[] { "+x", "-x", "+z", "-z" })
                {
                    Vector2Int face = Placement.Step(dir);
                    // No wall towards the piece's own cells, a socket on that edge, or a
                    // neighbouring room on the same deck.
                    if (own.Contains(grid + face) || walled.Contains((grid, dir))
                        || Occupied(local + Placement.Turn(face, p.Turns), p.Deck))
                        continue;

                    float extends = DeckHeight / 2f;
                    // How far the mesh reaches past the cell centre on this side.
                    float pushOut = dir == "+x" ? def.boundsMax[0] - grid.x * DeckHeight : dir == "-x" ? grid.x * DeckHeight - def.boundsMin[0] : dir == "+z" ? def.boundsMax[2] - grid.y * DeckHeight : grid.y * DeckHeight - def.boundsMin[2];
                    // The wall stands at least ShellGap out, further when the mesh pushes past it,
                    // capped at 6 units plus clearance.
                    float clearance = Mathf.Max(ShellGap, Mathf.Min(pushOut, extends + 2f) + ShellClearance);

                    Vector3 reaches = new Vector3(face.x, 0f, face.y);
                    float height = top - sink;
                    Vector2Int side = face.x != 0 ? new Vector2Int(0, 1) : new Vector2Int(1, 0);
                    float cside = Wall(grid, side, 0);
                    float oside = Wall(grid, -side, 0);
                    float along = cell + cside + oside;
                    Vector3 split = new Vector3(side.x, 0f, side.y) * ((cside - oside) / 2f);
                    Vector3 thick = face.x != 0
                        ? new Vector3(ShellThickness, height, along)
                        : new Vector3(along, height, ShellThickness);
                    // The extra 0.25 sets the inner face of the 0.5 wall at the clearance
                    // distance.
                    Box(shell, centre + reaches * (clearance + 0.25f) + split + Vector3.up * ((top + sink) / 2f), thick);
                }
            }

            bool Occupied(Vector2Int xz, int deck) =>
                occupied.Contains(new Vector3Int(xz.x, deck, xz.y));

            // How far a slab or wall reaches past the cell towards reach: a little where the
            // ship goes on or the piece's own cell continues, nothing where another room meets it.
            float Wall(Vector2Int xz, Vector2Int reach, int deckOffset = 0)
            {
                // Turned into ship cells so neighbours are looked up in the shared occupancy set.
                Vector2Int there = p.CellOf(new int[] { xz.x, xz.y }) + Placement.Turn(reach, p.Turns);
                // A slab stops at the edge where the next cell has a room on the deck it faces.
                if (deckOffset != 0 && Occupied(there, p.Deck + deckOffset))
                    return 0f;
                // Overhangs by 0.5 over the piece's own next cell and where nothing is on the same
                // deck; meets a neighbour room flush.
                if (own.Contains(xz + reach))
                    return 0.5f;
                if (!Occupied(there, p.Deck))
                    return 0.5f;
                return 0f;
            }

            // Whether anything sits on the 3x3 of cells centred on xz, deckOffset decks away.
            bool OccupiedAround(Vector2Int xz, int deckOffset)
            {
                foreach (int dx in new[] { -1, 0, 1 })
                    foreach (int dz in new[] { -1, 0, 1 })
                        if (Occupied(xz + new Vector2Int(dx, dz), p.Deck + deckOffset))
                            return true;
                return false;
            }
        }

        private static void Box(GameObject on, Vector3 center, Vector3 size)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = "ShellBox";
            box.layer = PlatformLayer;
            box.transform.SetParent(on.transform, false);
            box.transform.localPosition = center;
            box.transform.localScale = size;
            box.GetComponent<MeshRenderer>().sharedMaterial = KitCatalog.ShellMaterial();
        }

        /// <summary>The volume a room occupies: the whole footprint, less the hatch over the
        /// shaft.</summary>
        private static void AddRoom(Transform piece, KitCatalog.PieceDef def, Rect? hole, Transform roomParent = null)
        {
            if (def.cells == null || def.cells.Count == 0) return;

            int minX = int.MaxValue, maxX = int.MinValue, minY = int.MaxValue, maxY = int.MinValue;
            foreach (int[] c in def.cells) { minX = Mathf.Min(minX, c[0]); maxX = Mathf.Max(maxX, c[0]); minY = Mathf.Min(minY, c[1]); maxY = Mathf.Max(maxY, c[1]); }
            float footprint = DeckHeight / 2;
            // Cells are centred on their coordinates, so each spans 4 units either side; a single
            // cell at 0,0 gives -4 to 4 on both axes.
            Rect all = Rect.MinMaxRect(minX * DeckHeight - footprint, minY * DeckHeight - footprint, maxX * DeckHeight + footprint, maxY * DeckHeight + footprint);

            GameObject rooms = new GameObject("Rooms") { layer = 2 };
            // Dead pieces' rooms move under the damaged platform but keep the piece's world pose.
            if (roomParent != null)
            {
                rooms.name = "Rooms_" + piece.name;
                rooms.transform.SetParent(roomParent, false);
                rooms.transform.SetPositionAndRotation(piece.position, piece.rotation);
            }
            else
                rooms.transform.SetParent(piece, false);

            foreach (Rect box in Around(all, hole))
                AddRoomBox(rooms, new Vector3(box.center.x, (RoomHeight + 0.1f) / 2, box.center.y), new Vector3(box.width, RoomHeight - 0.1f, box.height));
        }

        /// <summary>All of <paramref name="all"/> except the hole - up to four boxes.</summary>
        private static List<Rect> Around(Rect all, Rect? hole)
        {
            List<Rect> parts = new List<Rect>();
            if (hole == null) { parts.Add(all); return parts; }
            Rect h = hole.Value;
            // Slivers 0.05 wide or less are dropped, so a hatch at the footprint edge yields fewer
            // boxes.
            void keep(float x0, float z0, float x1, float z1) { if (x1 - x0 > 0.05f && z1 - z0 > 0.05f) parts.Add(Rect.MinMaxRect(x0, z0, x1, z1)); }
            // The two x strips take the full depth; the z strips fill only between the hole's x
            // edges, so the boxes don't overlap.
            keep(all.xMin, all.yMin, h.xMin, all.yMax);
            keep(h.xMax, all.yMin, all.xMax, all.yMax);
            keep(h.xMin, all.yMin, h.xMax, h.yMin);
            keep(h.xMin, h.yMax, h.xMax, all.yMax);
            return parts;
        }

        private static void AddRoomBox(GameObject parent, Vector3 center, Vector3 size)
        {
            GameObject room = new GameObject("Room") { layer = 2 };
            room.transform.SetParent(parent.transform, false);
            BoxCollider box = room.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            box.isTrigger = true;
            // The collider is off; the room's shape comes from the fields set below.
            box.enabled = false;

            Gameplay.Atmosphere.Room component = room.AddComponent<Gameplay.Atmosphere.Room>();
            component.InSpace = false;
            SetRoomShape(component, center, size);
        }

        private static void SetRoomShape(Gameplay.Atmosphere.Room room, Vector3 center, Vector3 size)
        {
            // The Room reads its shape from these private fields, set by reflection since a
            // component added at runtime has them unset.
            RoomColliderType.SetValue(room, ColliderType.Box);
            RoomCenter.SetValue(room, center);
            RoomSize.SetValue(room, size);
            // Bounds are in world space, so the transform must be in place before this runs; a
            // turned box's bounds hold each of its axes as turned into the world.
            Vector3 x = room.transform.TransformVector(Vector3.right * size.x), y = room.transform.TransformVector(Vector3.up * size.y), z = room.transform.TransformVector(Vector3.forward * size.z);
            RoomBounds.SetValue(room, new Bounds(room.transform.TransformPoint(center), new Vector3(
                Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z))));
            RoomVolume.SetValue(room, size.x * size.y * size.z);
        }

        /// <summary>One lamp under the ceiling of each cell of the piece.</summary>
        private static void AddLights(Transform piece, KitCatalog.PieceDef def)
        {
            if (def.cells == null) return;
            // Tinted towards the glow colour in styled hives, warm white otherwise.
            Color lamp = Plugin.HollowStyle.Value ? Color.Lerp(Plugin.GlowColor.Value, Color.white, 0.35f) : new Color(1.0f, 0.95f, 0.85f);

            foreach (int[] c in def.cells)
            {
                GameObject fixture = new GameObject("Light");
                fixture.transform.SetParent(piece, false);
                fixture.transform.localPosition = new Vector3(c[0] * DeckHeight, RoomHeight - 1.2f, c[1] * DeckHeight);

                HiveLight.Add(fixture, lamp, 14f, Plugin.LightLumens.Value);
            }
        }
    }
}
