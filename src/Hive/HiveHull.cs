/*
 * Builds the shell that encloses a hive layout. Add measures the placed cells, fits a circle round
 * them, and then lays down these parts under one "Hull" object: the wall cylinder, its lighting
 * bands, the end caps, the entrance tunnel, the collar round the doorway and the turret mounts.
 * The doorway sits where the circle crosses x = 0 on its -z side, and the wall cut, band breaks,
 * collar width and turret spacing all derive from that one angle and half-width. Materials and cap
 * data are cached in static fields and reused by later builds; ForgetMaterials drops only the
 * materials. TunnelMouth reads back the tunnel that Add created, so it means something only after
 * Add has run on the same root.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace VoidBreach.Hive
{
    /// <summary>The hive's outside: a plated cylinder round the rooms, caps at the top and bottom,
    /// lighting band rings, an entrance tunnel and turret mounts on the curved wall.</summary>
    internal static class HiveHull
    {
        /// <summary>
        /// Uses the StaticPlatform layer when the project defines it, and layer 10 when NameToLayer
        /// reports it missing with -1.
        /// </summary>
        private static readonly int PlatformLayer =
            LayerMask.NameToLayer("StaticPlatform") >= 0 ? LayerMask.NameToLayer("StaticPlatform") : 10;

        /// <summary>
        /// Angular steps round every ring, so each wall quad and band quad spans 5 degrees; the
        /// wall and the bands use this same grid, so their doorway gaps line up.
        /// </summary>
        private const int Segments = 72;
        /// <summary>
        /// Clearance in metres added beyond the farthest corner of the cell bounds when sizing the
        /// radius.
        /// </summary>
        private const float Margin = 4f;
        /// <summary>
        /// How far the wall runs below deck 0 and, with Above, how far it runs past the top deck's
        /// height.
        /// </summary>
        private const float Below = 2.5f;
        private const float Above = 2.5f;

        public const float TunnelHalfWidth = 2.5f;     // the opening is 5 m wide
        public const float TunnelHeight = 7f;
        /// <summary>
        /// Cylinder and Bands clamp this to one metre under the wall top, so short hives still get
        /// two wall rings.
        /// </summary>
        private const float OpeningTop = 8.5f;         // the band that breaks for it (feet at deck 0)

        /// <summary>
        /// Shape of hull.json: radius is the size the cap meshes were modelled at, inner is how far
        /// each cap's origin is moved from its wall end toward the middle, and top and bottom list
        /// one material per cap slot, in order.
        /// </summary>
        private class HullFile
        {
            public float radius;
            public float inner;
            public float height;
            public List<MatDef> top;
            public List<MatDef> bottom;
        }
        /// <summary>
        /// Only the first three entries of color are read, as red, green and blue, with full alpha;
        /// glow sends the slot to the emissive material instead.
        /// </summary>
        private class MatDef { public string name; public float[] color; public bool glow; }

        /// <summary>
        /// Loaded by the first AddCaps call that finds hull.json and then kept; ForgetMaterials
        /// clears neither this nor the two meshes.
        /// </summary>
        private static HullFile file;
        private static Mesh topMesh, bottomMesh;
        /// <summary>
        /// Built on first use by PlatingMaterial and shared by the wall, pylons, collar plates,
        /// lintel and tunnel slabs.
        /// </summary>
        private static Material plating;
        /// <summary>
        /// Cap materials keyed by slot name plus a hollow-style suffix, filled by CapMaterial.
        /// </summary>
        private static readonly Dictionary<string, Material> CapMaterials = new Dictionary<string, Material>();

        /// <summary>A point one metre up at the tunnel's wall end, or the root's own position when there is no tunnel.</summary>
        public static Vector3 TunnelMouth(Transform root)
        {
            // Looks the tunnel up by path under the root, so it finds only one built by Add, which
            // skips the tunnel when it would be half a metre deep or less.
            Transform tunnel = root.Find("Hull/Tunnel");
            if (tunnel is null)
            {
                return root.position;
            }
            // The tunnel's children span local z -1 to 0 and the tunnel is scaled by its depth, so
            // local z -1 is the wall end: with the origin at z -3.95 and a depth of 20 m, this
            // point lands at z -23.95, one metre above the floor.
            return tunnel.TransformPoint(new Vector3(0f, 1f, -1f));
        }

        /// <summary>The hull round the layout's rooms: the deck footprints grown by <see cref="Margin"/>.</summary>
        public static GameObject Add(GameObject root, HiveLayout layout)
        {
            // Bounds in metres of every cell footprint on the ground plane; the y fields hold z,
            // as the layout's Vector2Int does.
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (Placement placement in layout.Placements)
            {
                foreach (int[] cell in placement.Piece.cells)
                {
                    Vector2Int world = placement.CellOf(cell);
                    // Each cell counts as a box reaching 4 m either side of its grid position
                    // scaled by KitCatalog.Grid.
                    minX = Mathf.Min(minX, world.x * KitCatalog.Grid - 4f); maxX = Mathf.Max(maxX, world.x * KitCatalog.Grid + 4f);
                    minY = Mathf.Min(minY, world.y * KitCatalog.Grid - 4f); maxY = Mathf.Max(maxY, world.y * KitCatalog.Grid + 4f);
                }
            }
            Vector2 centre = new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f);
            // The radius reaches the farthest bounds corner plus Margin. Example: x from -20 to 20
            // and z from -10 to 30 give centre (0, 10), half extents 20 and 20, a corner distance
            // of 28.28 and a radius of 32.28.
            float radius = Margin + new Vector2(
                Mathf.Max(maxX - centre.x, centre.x - minX), Mathf.Max(maxY - centre.y, centre.y - minY)).magnitude;

            // The wall spans from 2.5 m under deck 0 to 2.5 m over the top of the highest deck.
            float bottom = -Below, top = layout.Decks * HiveBuilder.DeckHeight + Above;

            GameObject hull = new GameObject("Hull") { layer = PlatformLayer };
            hull.transform.SetParent(root.transform, false);
            hull.AddComponent<HiveMarker>();

            // The doorway faces -z. Its ring is split to open for it, and its wall stops where the tunnel begins.
            float wallZ = centre.y - Mathf.Sqrt(Mathf.Max(0f, radius * radius - centre.x * centre.x));
            // wallZ is where the circle crosses x = 0 on its -z side, with Max keeping the root's
            // argument non-negative; openingAngle is that point's direction seen from the centre,
            // using the meshes' convention of cos on x and sin on z.
            float openingAngle = Mathf.Atan2(wallZ - centre.y, -centre.x);
            // Half the opening's angle: the tunnel half-width with 18% slack, taken as an arc on
            // this radius. For radius 30 that is asin(2.95 / 30), about 5.6 degrees; Clamp01 keeps
            // Asin defined on very small hulls.
            float openingHalf = Mathf.Asin(Mathf.Clamp01(TunnelHalfWidth * 1.18f / radius));   // wide enough that
            // no split ring's end ever pokes inside the tunnel mouth

            GameObject wall = new GameObject("Wall") { layer = PlatformLayer };
            wall.transform.SetParent(hull.transform, false);
            // The wall mesh is built round its own origin, so the object is moved to the circle's
            // centre.
            wall.transform.localPosition = new Vector3(centre.x, 0f, centre.y);
            Mesh mesh = Cylinder(radius, bottom, top, openingAngle, openingHalf);
            wall.AddComponent<MeshFilter>().sharedMesh = mesh;
            wall.AddComponent<MeshRenderer>().sharedMaterial = PlatingMaterial();
            // The collider carries every triangle in both windings so the wall is solid from
            // inside and outside, while the visible mesh stays one-sided and relies on the
            // double-sided plating.
            Mesh both = BothWays(mesh);
            wall.AddComponent<MeshCollider>().sharedMesh = both;

            // The lighting bands, at three heights around the wall.
            GameObject bands = new GameObject("Bands");
            bands.transform.SetParent(wall.transform, false);
            // The extra 0.06 m sets the bands just outside the wall so the two surfaces do not
            // z-fight. The last argument is the top of the wall's opening, as Cylinder cuts it.
            bands.AddComponent<MeshFilter>().sharedMesh = Bands(radius + 0.06f, new[]
            {
                bottom + 2f, (bottom + top) / 2, top - 2f
            }, 0.35f, openingAngle, openingHalf, Mathf.Min(OpeningTop, top - 1f));
            // The bands get no collider, so they are purely visual.
            bands.AddComponent<MeshRenderer>().sharedMaterial = KitCatalog.GlowMaterial(Plugin.GlowColor.Value);

            AddCaps(hull.transform, centre, radius, bottom, top);
            AddTunnel(hull.transform, layout, wallZ);
            // The collar's half-width uses openingHalf plus 5 degrees (0.08727 rad). The wall
            // drops segments whose midpoints lie within openingHalf plus 2.5 degrees, and a
            // dropped segment reaches 2.5 degrees past its midpoint, so the collar covers the
            // widest gap the wall can have, plus 0.8 m.
            AddCollar(hull.transform, wallZ, radius * Mathf.Sin(openingHalf + 0.08727f) + 0.8f, bottom);
            AddTurretMounts(hull, centre, radius, bottom, top, openingAngle);

            Plugin.Log.LogInfo($"Void Breach: hull radius {radius:0} m, {top - bottom:0} m tall, tunnel {-5f - wallZ:0} m");
            return hull;
        }

        /// <summary>The wall cylinder: one ring of quads per height, open over the doorway.</summary>
        private static Mesh Cylinder(float radius, float bottom, float top, float openingAngle, float openingHalf)
        {
            List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
            List<int> triangles = new List<int>();
            // Two rings of quads: the lower one from the bottom to the opening's top, the upper
            // one from there to the wall top.
            float[] rings = { bottom, Mathf.Min(OpeningTop, top - 1f), top };
            for (int band = 0; band < rings.Length - 1; band++)
            {
                for (int i = 0; i < Segments; i++)
                {
                    float a0 = i * Mathf.PI * 2f / Segments, a1 = (i + 1) * Mathf.PI * 2f / Segments;
                    // The opening cuts the bottom band only; the band above runs unbroken over the doorway.
                    if (band == 0 && AngleNear((a0 + a1) / 2f, openingAngle, openingHalf + Mathf.Deg2Rad * 2.5f))
                    {
                        continue;
                    }
                    // c is the first of four new vertices, laid out as bottom a0, bottom a1, top
                    // a1, top a0, with normals pointing straight out from the axis.
                    int c = vertices.Count;
                    Vector3 n0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
                    Vector3 n1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                    vertices.Add(n0 * radius + Vector3.up * rings[band]);
                    vertices.Add(n1 * radius + Vector3.up * rings[band]);
                    vertices.Add(n1 * radius + Vector3.up * rings[band + 1]);
                    vertices.Add(n0 * radius + Vector3.up * rings[band + 1]);
                    normals.Add(n0); normals.Add(n1); normals.Add(n1); normals.Add(n0);
                    triangles.AddRange(new[] { c, c + 2, c + 1, c, c + 3, c + 2 });
                }
            }

            // The top and bottom caps: fans to the centre.
            foreach ((float y, Vector3 normal) in new[] { (top, Vector3.up), (bottom, Vector3.down) })
            {
                // Each cap fan is a centre vertex plus Segments + 1 rim vertices; the last rim
                // vertex repeats the first angle, so the final triangle closes without wrapping
                // its index.
                int c = vertices.Count;
                vertices.Add(new Vector3(0f, y, 0f));
                normals.Add(normal);
                for (int i = 0; i <= Segments; i++)
                {
                    float a = i * Mathf.PI * 2f / Segments;
                    vertices.Add(new Vector3(Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius));
                    normals.Add(normal);
                }
                for (int i = 0; i < Segments; i++)
                {
                    // Wound so the visible face points along the cap's normal.
                    triangles.AddRange(normal.y > 0f
                        ? new[] { c, c + i + 2, c + i + 1 }
                        : new[] { c, c + i + 1, c + i + 2 });
                }
            }

            // Normals were set per vertex from the true outward direction, so neighbouring quads,
            // which share no vertices, still shade as one smooth curve; only the bounds are
            // recalculated.
            Mesh result = new Mesh { name = "VoidBreach_HullWall", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            result.SetVertices(vertices);
            result.SetNormals(normals);
            result.SetTriangles(triangles, 0);
            result.RecalculateBounds();
            return result;
        }

        /// <summary>A two-sided twin of a one-sided mesh, for the walk-on-able surfaces.</summary>
        private static Mesh BothWays(Mesh mesh)
        {
            // The copy keeps the original triangles first and then appends each one again with its
            // second and third indices swapped, which reverses its facing; only vertices and
            // triangles are carried over.
            int[] front = mesh.triangles;
            int[] triangles = new int[front.Length * 2];
            front.CopyTo(triangles, 0);
            for (int i = 0; i < front.Length; i += 3)
            {
                triangles[front.Length + i] = front[i];
                triangles[front.Length + i + 1] = front[i + 2];
                triangles[front.Length + i + 2] = front[i + 1];
            }
            Mesh result = new Mesh { name = mesh.name + "_Collider", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            result.vertices = mesh.vertices;
            result.triangles = triangles;
            result.RecalculateBounds();
            return result;
        }

        /// <summary>
        /// Wraps a - b into the range -pi to pi before taking its size, so angles either side of
        /// the 0/2pi seam compare correctly: 0.1 against 6.2 gives a gap of about 0.18, not 6.1.
        /// </summary>
        private static bool AngleNear(float a, float b, float within)
            => Mathf.Abs(Mathf.Repeat(a - b + Mathf.PI, Mathf.PI * 2f) - Mathf.PI) < within;

        private const float PylonLength = 2.2f;
        /// <summary>
        /// The turret spot sits 3.3 m out from the wall surface, 1.4 m beyond the pylon's outer
        /// end.
        /// </summary>
        private const float TurretOffset = PylonLength * 1.5f;  // out past the pylon

        /// <summary>Turret mounts spaced round the wall, alternating between two heights; each spot is
        /// recorded on the hull's <see cref="HiveTurretSpots"/>.</summary>
        private static void AddTurretMounts(GameObject hull, Vector2 centre, float radius,
            float bottom, float top, float openingAngle)
        {
            int turrets = Plugin.Turrets.Value;
            HiveTurretSpots list = hull.AddComponent<HiveTurretSpots>();
            for (int i = 0; i < turrets; i++)
            {
                // Spacing is a full turn divided by the count, starting half a step past the
                // doorway; with 4 turrets they sit 45, 135, 225 and 315 degrees round from it. A
                // count of zero or less leaves the spot list empty.
                float angle = openingAngle + (i + 0.5f) * Mathf.PI * 2f / turrets;   // half a step clear of the opening
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Even-numbered turrets sit 68% of the way up the wall, odd ones 32%.
                float height = Mathf.Lerp(bottom, top, i % 2 == 0 ? 0.68f : 0.32f);
                Vector3 mount = new Vector3(centre.x, height, centre.y) + outward * radius;

                GameObject pylon = GameObject.CreatePrimitive(PrimitiveType.Cube);
                pylon.name = "TurretPylon";
                pylon.layer = PlatformLayer;
                pylon.transform.SetParent(hull.transform, false);
                // A cube is 1 m long on z and LookRotation points its z outward, so scaling z by
                // PylonLength makes the pylon run from 0.3 m inside the wall surface to 1.9 m
                // outside it.
                pylon.transform.localPosition = mount + outward * 0.8f;
                pylon.transform.localRotation = Quaternion.LookRotation(outward, Vector3.up);
                pylon.transform.localScale = new Vector3(1.2f, 1.2f, PylonLength);
                pylon.GetComponent<Renderer>().sharedMaterial = PlatingMaterial();

                // Local to the hull, like the pylon above.
                list.Local.Add((mount + outward * TurretOffset,
                    Quaternion.LookRotation(Vector3.up, outward)));
            }
        }

        /// <summary>Plates between the tunnel mouth and the outer wall, with the frame lights round the doorway.</summary>
        private static void AddCollar(Transform hull, float wallZ, float halfWidth, float bottom)
        {
            // Collar plates start 0.3 m beyond the tunnel's sides and are 1.4 m thick, centred 0.2
            // m inward of the wall line.
            const float width = TunnelHalfWidth + 0.3f;
            float start = wallZ + 0.2f;
            // If the half-width does not exceed 2.8 m, length is zero or negative and Plate skips
            // both side plates.
            float length = halfWidth - width;
            // The side plates rise from the wall bottom to 0.3 m above OpeningTop; the third plate
            // fills the strip under the doorway, from the wall bottom to 0.3 m below deck 0.
            Plate(hull, new Vector3(-(width + length / 2f), (bottom + OpeningTop + 0.3f) / 2f, start),
                new Vector3(length, OpeningTop + 0.3f - bottom, 1.4f));
            Plate(hull, new Vector3(width + length / 2f, (bottom + OpeningTop + 0.3f) / 2f, start),
                new Vector3(length, OpeningTop + 0.3f - bottom, 1.4f));
            Plate(hull, new Vector3(0f, (bottom - 0.3f) / 2f, start), new Vector3(width * 2f, -0.3f - bottom, 1.4f));

            // The frame lights: one column up each jamb, one under the lintel, and two floodlights.
            Material glow = KitCatalog.GlowMaterial(Plugin.GlowColor.Value);
            // The plates' outer face lies 0.7 m in front of start, and the frame bars sit 5 cm
            // further out so they show against it.
            float frameZ = start - 0.7f - 0.05f;
            // The jamb bars are 7.5 m tall and centred at 3.5 m, so they run from 0.25 m below
            // deck 0 up to 7.25 m, where the lintel bar sits.
            Frame(hull, new Vector3(-width - 0.1f, 3.5f, frameZ), new Vector3(0.25f, 7.5f, 0.1f), glow);
            Frame(hull, new Vector3(width + 0.1f, 3.5f, frameZ), new Vector3(0.25f, 7.5f, 0.1f), glow);
            Frame(hull, new Vector3(0f, 7.25f, frameZ), new Vector3(width * 2f + 0.45f, 0.25f, 0.1f), glow);

            Color warm = Color.Lerp(Plugin.GlowColor.Value, Color.white, 0.5f);
            // The floodlights stand 2.5 m outside each jamb line, 9 m up and 4 m in front of the
            // wall.
            foreach (float side in new[] { -width - 2.5f, width + 2.5f })
            {
                GameObject floodlight = new GameObject("Floodlight");
                floodlight.transform.SetParent(hull, false);
                floodlight.transform.localPosition = new Vector3(side, 9f, wallZ - 4f);
                HiveLight.Add(floodlight, warm, 30f, Plugin.LightLumens.Value * 3f);
            }

            // One more light at the mouth, to throw down its throat.
            GameObject mouth = new GameObject("MouthLight");
            mouth.transform.SetParent(hull, false);
            // wallZ + 1.5 places this light 1.5 m inward of the wall line, along the tunnel.
            mouth.transform.localPosition = new Vector3(0f, 6f, wallZ + 1.5f);
            HiveLight.Add(mouth, warm, 14f, Plugin.LightLumens.Value);
        }

        private static void Plate(Transform hull, Vector3 at, Vector3 size)
        {
            // A near-zero width or height leaves nothing to fill, so no cube is made; depth is not
            // checked.
            if (size.x <= 0.01f || size.y <= 0.01f)
            {
                return;
            }
            GameObject plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            plate.name = "Collar";
            plate.layer = PlatformLayer;
            plate.transform.SetParent(hull, false);
            plate.transform.localPosition = at;
            plate.transform.localScale = size;
            plate.GetComponent<Renderer>().sharedMaterial = PlatingMaterial();
        }

        private static void Frame(Transform hull, Vector3 at, Vector3 size, Material glow)
        {
            GameObject bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so the light bars never block movement; Unity carries out
            // the Destroy at the end of the frame.
            Object.Destroy(bar.GetComponent<Collider>());
            bar.name = "Frame";
            bar.transform.SetParent(hull, false);
            bar.transform.localPosition = at;
            bar.transform.localScale = size;
            bar.GetComponent<Renderer>().sharedMaterial = glow;
        }

        /// <summary>Ring bands — each a thin quad ring on the cylinder, with its opening break.</summary>
        private static Mesh Bands(float radius, float[] heights, float thickness, float openingAngle,
            float openingHalf, float openingTop)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            // Each height gives one ring of quads, thickness tall and centred on that height.
            foreach (float height in heights)
            {
                for (int i = 0; i < Segments; i++)
                {
                    float a0 = i * Mathf.PI * 2f / Segments, a1 = (i + 1) * Mathf.PI * 2f / Segments;
                    // A band reaching below openingTop breaks for the doorway. The bands above run
                    // across it.
                    if (height - thickness / 2f < openingTop
                        && AngleNear((a0 + a1) / 2f, openingAngle, openingHalf + Mathf.Deg2Rad * 2.5f))
                    {
                        continue;
                    }
                    int c = vertices.Count;
                    Vector3 n0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
                    Vector3 n1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                    vertices.Add(n0 * radius + Vector3.up * (height - thickness / 2f));
                    vertices.Add(n1 * radius + Vector3.up * (height - thickness / 2f));
                    vertices.Add(n1 * radius + Vector3.up * (height + thickness / 2f));
                    vertices.Add(n0 * radius + Vector3.up * (height + thickness / 2f));
                    triangles.AddRange(new[] { c, c + 2, c + 1, c, c + 3, c + 2 });
                }
            }
            Mesh result = new Mesh { name = "VoidBreach_HullBands", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            result.SetVertices(vertices);
            result.SetTriangles(triangles, 0);
            // Normals come from RecalculateNormals here; since no two quads share vertices, each
            // band quad is shaded flat from its own triangles.
            result.RecalculateNormals();
            return result;
        }

        /// <summary>The caps, read once from hull.json and its two meshes in the plugin's Hull folder.</summary>
        private static void AddCaps(Transform hull, Vector2 centre, float radius, float bottom, float top)
        {
            string dir = Path.Combine(Plugin.PluginDir, "Hull");
            string path = Path.Combine(dir, "hull.json");
            // Without hull.json the caps are skipped, and only the wall mesh's own flat fans close
            // the cylinder.
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning($"Void Breach: no hull caps ({path}); the hull is a plain cylinder");
                return;
            }
            // The file and meshes load only on the first call; nothing here clears file, so later
            // edits on disk are not read again.
            if (file == null)
            {
                file = JsonConvert.DeserializeObject<HullFile>(File.ReadAllText(path));
                topMesh = KitMeshFile.Read(Path.Combine(dir, "hull_top.mesh"));
                bottomMesh = KitMeshFile.Read(Path.Combine(dir, "hull_bottom.mesh"));
            }

            // Each cap seats on its end of the wall, scaled to this hull's radius.
            float scale = radius / file.radius;
            Cap(hull, "TopCap", topMesh, file.top, new Vector3(centre.x, top - file.inner * scale, centre.y), scale);
            Cap(hull, "BottomCap", bottomMesh, file.bottom, new Vector3(centre.x, bottom + file.inner * scale, centre.y), scale);
        }

        private static void Cap(Transform hull, string name, Mesh mesh, List<MatDef> mats, Vector3 at, float scale)
        {
            GameObject cap = new GameObject(name) { layer = PlatformLayer };
            cap.transform.SetParent(hull, false);
            cap.transform.localPosition = at;
            cap.transform.localScale = Vector3.one * scale;
            cap.AddComponent<MeshFilter>().sharedMesh = mesh;

            // One material per list entry, in order, so they match the mesh's material slots by
            // index.
            Material[] materials = new Material[mats.Count];
            for (int i = 0; i < mats.Count; i++)
            {
                materials[i] = CapMaterial(mats[i]);
            }
            cap.AddComponent<MeshRenderer>().sharedMaterials = materials;
            // The collider uses the render mesh as it is, not a BothWays copy.
            cap.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        /// <summary>A cap slot's material: its colour on <c>HDRP/Lit</c>, or the shared glow material for
        /// the emissive slots, re-tinted by the hollow style.</summary>
        private static Material CapMaterial(MatDef def)
        {
            // The key holds only the slot name and the hollow flag, so after HullTint or GlowColor
            // changes the old material is reused until ForgetMaterials clears the cache.
            string key = $"{def.name}{(Plugin.HollowStyle.Value ? "_hollow" : "")}";
            // The ready != null test also catches a cached material that Unity has destroyed,
            // which is then rebuilt.
            if (CapMaterials.TryGetValue(key, out Material ready) && ready != null)
            {
                return ready;
            }
            Color color = new Color(def.color[0], def.color[1], def.color[2]);
            Material material;
            if (def.glow)
            {
                // In the hollow style every glow slot takes the plugin's glow colour; otherwise it
                // takes the slot's own colour.
                material = KitCatalog.GlowMaterial(Plugin.HollowStyle.Value ? Plugin.GlowColor.Value : color);
            }
            else
            {
                material = new Material(Shader.Find("HDRP/Lit")) { name = $"VoidBreach_Hull_{def.name}", hideFlags = HideFlags.DontUnloadUnusedAsset };
                // The hollow style multiplies the slot colour by HullTint and darkens it to 60%.
                material.SetColor("_BaseColor", Plugin.HollowStyle.Value ? color * Plugin.HullTint.Value * 0.6f : color);
                material.SetFloat("_Metallic", 0.7f);
                material.SetFloat("_Smoothness", 0.45f);
            }
            CapMaterials[key] = material;
            return material;
        }

        private static Material PlatingMaterial()
        {
            // Built once, with its colour fixed from the settings at that moment, so a style or
            // tint change needs ForgetMaterials first.
            if (plating == null)
            {
                plating = new Material(Shader.Find("HDRP/Lit")) { name = "VoidBreach_HullPlating", hideFlags = HideFlags.DontUnloadUnusedAsset };
                plating.SetColor("_BaseColor", Plugin.HollowStyle.Value
                    ? Plugin.HullTint.Value * 0.45f
                    : new Color(0.30f, 0.30f, 0.32f));
                plating.SetFloat("_Metallic", 0.75f);
                plating.SetFloat("_Smoothness", 0.5f);
                // Double-sided so the one-sided wall mesh shows from inside as well as outside.
                KitCatalog.DoubleSided(plating);
            }
            return plating;
        }

        /// <summary>Drops the cached cap and plating materials so the next build makes them afresh.</summary>
        public static void ForgetMaterials()
        {
            // Only these references are dropped: materials already on objects stay there, and the
            // cap file and its two meshes stay loaded.
            CapMaterials.Clear();
            plating = null;
        }

        /// <summary>The tunnel from the wall out to the mouth: a shell of slabs, a lintel where it meets the
        /// wall, light strips along its sides and lights down its length.</summary>
        private static void AddTunnel(Transform hull, HiveLayout layout, float wallZ)
        {
            // The tunnel runs along -z from z = -3.95 out to 0.6 m beyond the wall line, and depth
            // is its length; for wallZ = -24 the depth is 20.65 m.
            float landWall = wallZ - 0.6f;
            float far = -3.95f;                         // the mouth
            float depth = far - landWall;
            // A wall this close to the rooms leaves no room for a tunnel, so none is built, and
            // TunnelMouth then falls back to the root position.
            if (depth <= 0.5f)
            {
                return;
            }

            GameObject tunnel = new GameObject("Tunnel") { layer = PlatformLayer };
            tunnel.transform.SetParent(hull, false);
            tunnel.transform.localPosition = new Vector3(0f, 0f, far);
            // The tunnel object sits at the inner end and is stretched along z by depth, so
            // children with local z from -1 to 0 span the whole tunnel; x and y stay in metres.
            tunnel.transform.localScale = new Vector3(1f, 1f, depth);
            const float shell = 0.3f;

            // Floor, roof and the two sides, leaving the opening clear.
            Slab(tunnel.transform, new Vector3(0f, -shell / 2f, -0.5f), new Vector3(TunnelHalfWidth * 2f + shell * 2f, shell, 1f));
            // Together with the floor, whose top is at deck 0, the roof from 7 to 7.3 m and the
            // sides from 2.5 to 2.8 m either side of the centre line leave a clear bore 5 m wide
            // and 7 m high.
            Slab(tunnel.transform, new Vector3(0f, TunnelHeight + shell / 2f, -0.5f), new Vector3(TunnelHalfWidth * 2f + shell * 2f, shell, 1f));
            Slab(tunnel.transform, new Vector3(-TunnelHalfWidth - shell / 2f, TunnelHeight / 2f, -0.5f), new Vector3(shell, TunnelHeight, 1f));
            Slab(tunnel.transform, new Vector3(TunnelHalfWidth + shell / 2f, TunnelHeight / 2f, -0.5f), new Vector3(shell, TunnelHeight, 1f));
            GameObject lintel = GameObject.CreatePrimitive(PrimitiveType.Cube);
            lintel.name = "Lintel";
            lintel.layer = PlatformLayer;
            // The lintel hangs from the hull, not the tunnel, so it keeps its own size. At 7 to
            // 8.8 m high it closes the gap between the tunnel roof and the collar tops, and its
            // 6.6 m width overlaps the collar's inner edges at 2.8 m.
            lintel.transform.SetParent(hull, false);
            lintel.transform.localPosition = new Vector3(0f, 7.9f, wallZ);
            lintel.transform.localScale = new Vector3(6.6f, 1.8f, 1.6f);
            lintel.GetComponent<Renderer>().sharedMaterial = PlatingMaterial();

            // A light strip along either side.
            Color warm = Color.Lerp(Plugin.GlowColor.Value, Color.white, 0.35f);
            foreach (float side in new[] { -2.4f, 2.4f })
            {
                GameObject strip = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(strip.GetComponent<Collider>());
                strip.name = "Strip";
                strip.transform.SetParent(tunnel.transform, false);
                // The strips sit 0.1 m inside each side wall just under the roof, and take their
                // length from the tunnel's z scale.
                strip.transform.localPosition = new Vector3(side, 6.9f, -0.5f);
                strip.transform.localScale = new Vector3(0.1f, 0.08f, 1f);
                strip.GetComponent<Renderer>().sharedMaterial = KitCatalog.GlowMaterial(Plugin.GlowColor.Value);
            }

            // A light every 7 m, starting 2 m out from the inner end; at a depth of 20.65 m that
            // gives lights at 2, 9 and 16 m.
            for (float z = 2f; z < depth; z += 7f)
            {
                GameObject fitting = new GameObject("Light");
                fitting.transform.SetParent(hull, false);
                // Parented to the hull, so this z is in metres and not scaled by depth.
                fitting.transform.localPosition = new Vector3(0f, 6.2f, far - z);
                HiveLight.Add(fitting, warm, 9f, Plugin.LightLumens.Value * 0.7f);
            }
        }

        private static void Slab(Transform tunnel, Vector3 at, Vector3 size)
        {
            GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            slab.name = "Slab";
            slab.layer = PlatformLayer;
            // Parented to the stretched tunnel, so a z size of 1 spans the tunnel's whole length.
            slab.transform.SetParent(tunnel, false);
            slab.transform.localPosition = at;
            slab.transform.localScale = size;
            slab.GetComponent<Renderer>().sharedMaterial = PlatingMaterial();
        }
    }
}
