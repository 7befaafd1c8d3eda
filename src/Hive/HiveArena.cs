/*
 * Runs the Warden fight for one hive core on the host and mirrors its state on every client. Add
 * attaches it to the hive root and keeps the core's cells and sockets, which Inside uses to tell
 * whether a point is in the core. On the host, Update polls every 0.25 s: it finds the Warden once
 * it's inside, scales its health once, and moves between Waiting, Fight and Won, locking or
 * opening the door through SetLocked, which also sends the state on. Show applies a state locally
 * and raises WardenKilled once; Draw paints the notices and health bar.
 */
using System;
using System.Collections.Generic;
using CG.Game;
using CG.Game.Player;
using UnityEngine;
using VoidGuns;

namespace VoidBreach.Hive
{
    // The fight in the hive's core: the Warden waits inside it, the door seals
    // once someone's in there with it, and the Warden's health is scaled once
    // to the number of living players.
    internal class HiveArena : MonoBehaviour
    {
        private static readonly Color FightLight = new Color(1f, 0.08f, 0.05f);

        /// <summary>
        /// Every enabled arena, kept by OnEnable and OnDisable, so Draw can walk them.
        /// </summary>
        public static readonly List<HiveArena> All = new List<HiveArena>();

        private int seed;
        private bool networked;
        private Transform core;
        private KitCatalog.PieceDef coreDef;
        private HiveDoor door;
        /// <summary>
        /// The core's lights with their own colours, so Light can put them back when the fight
        /// ends.
        /// </summary>
        private readonly List<(Light light, Color color)> lights = new List<(Light, Color)>();
        private Phase phase;
        /// <summary>
        /// -1 until a Warden has been seen inside the core.
        /// </summary>
        private int wardenId = -1;
        private bool scaled;
        /// <summary>
        /// When the core was first found empty during a fight; -1 while someone is inside.
        /// </summary>
        private float emptySince = -1f;
        private float nextCheck;
        private string notice;
        private float noticeUntil;

        public int Seed => seed;

        /// <summary>
        /// Returns null when the layout has no core or its index is past the Pieces children. The
        /// core's transform and its piece definition come from the same index, so Placements and
        /// the Pieces children must be in the same order.
        /// </summary>
        public static HiveArena Add(GameObject root, HiveLayout layout, bool networked)
        {
            var pieces = root.transform.Find("Pieces");
            if (layout.CorePlacement < 0 || pieces == null || layout.CorePlacement >= pieces.childCount)
                return null;

            var arena = root.AddComponent<HiveArena>();
            arena.seed = layout.Seed;
            arena.networked = networked;
            arena.core = pieces.GetChild(layout.CorePlacement);
            arena.coreDef = layout.Placements[layout.CorePlacement].Piece;
            arena.door = arena.core.GetComponentInChildren<HiveDoor>();

            // the core opens only for the people in the fight
            if (arena.door != null)
                arena.door.PlayersOnly = true;

            foreach (var light in arena.core.GetComponentsInChildren<Light>(true))
            {
                // Lights under the door are skipped, so the fight colour only reaches the room.
                if (light.GetComponentInParent<HiveDoor>() != null) continue;
                arena.lights.Add((light, light.color));
            }

            return arena;
        }

        private void Light(bool fight)
        {
            foreach (var (light, normal) in lights)
                if (light != null)
                    light.color = fight ? FightLight : normal;
        }

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        // A world position is in the core when it's over a core cell and within its height.
        public bool Inside(Vector3 world)
        {
            // Height is checked in the core's own space, from 1 below its origin to 8 above it.
            Vector3 l = core.InverseTransformPoint(world);
            if (l.y < -1f || l.y > 8f) return false;

            foreach (var c in coreDef.cells)
                if (InCell(l, c)) return true;
            return false;
        }

        // Whether a position is in the fight for the core: in it, or close to it while it's locked.
        public bool FightFor(Vector3 at)
        {
            // The 40 m is measured from the core's origin and counts only while the door is
            // locked, even outside the cells.
            return Inside(at) || door != null && door.Locked && Vector3.Distance(at, core.position) < 40f;
        }

        private bool Has(int x, int z) => coreDef.cells.Exists(c => c[0] == x && c[1] == z);

        /// <summary>
        /// x and z are measured from the cell's centre, which sits at its grid index times
        /// KitCatalog.Grid.
        /// </summary>
        private bool InCell(Vector3 local, int[] c)
        {
            float x = local.x - c[0] * KitCatalog.Grid;
            float z = local.z - c[1] * KitCatalog.Grid;
            float px = Edge(c, 1, 0, "+x");
            float nx = Edge(c, -1, 0, "-x");
            float pz = Edge(c, 0, 1, "+z");
            float nz = Edge(c, 0, -1, "-z");

            return x <= px && x >= -nx && z <= pz && z >= -nz;
        }

        /// <summary>
        /// How far a cell reaches from its centre on one side: 4 where another core cell joins, 2.5
        /// where that side has a doorway socket, 5 on a plain wall. Cell (0,0) with a core cell at
        /// (1,0) and a doorway on -x spans x from -2.5 to 4 and z from -5 to 5.
        /// </summary>
        private float Edge(int[] c, int sx, int sz, string dir)
        {
            float h = 4f;
            if (Has(c[0] + sx, c[1] + sz)) return h;
            bool doorway = coreDef.sockets.Exists(s => s.doorway != null && s.cell[0] == c[0] && s.cell[1] == c[1] && s.dir == dir);
            return doorway ? h - 1.5f : h + 1f;
        }

        private int LivingInside()
        {
            int n = 0;
            foreach (var p in HivePlayers.Living)
                if (p != null && Inside(p.transform.position))
                    n++;
            return n;
        }

        private void Update()
        {
            // the Warden and the fight belong to whoever's running the world
            if (!VoidGunsApi.IsHost || Time.time < nextCheck) return;
            // Checks run four times a second rather than every frame.
            nextCheck = Time.time + 0.25f;

            // Once won, the arena does nothing more on the host.
            if (phase == Phase.Won) return;

            // the Warden: found once it's in the core
            if (wardenId < 0 || !VoidGunsApi.IsAlive(wardenId))
            {
                // it was destroyed while it was being fought
                if (phase == Phase.Fight && wardenId >= 0)
                {
                    Won();
                    return;
                }

                wardenId = -1;
                int id = VoidGunsApi.Find("warden");
                // Only a Warden standing inside this core is taken; otherwise the search repeats
                // on the next check.
                if (id >= 0 && VoidGunsApi.Position(id, out var at) && Inside(at))
                    wardenId = id;

                if (wardenId < 0) return;
            }

            // a team against it: more health for each extra living player, set once
            if (!scaled)
            {
                // Set before the health is read, so scaling is tried once even with one player or
                // when the health can't be read.
                scaled = true;
                int players = Mathf.Max(1, HivePlayers.Living.Count);
                if (players > 1 && VoidGunsApi.Health(wardenId, out float h, out float max))
                {
                    // With max 1000, WardenPerExtraPlayer 0.5 and 3 players: 1000 × (1 + 0.5 × 2)
                    // = 2000, set as both health and maximum.
                    float health = max * (1f + Plugin.WardenPerExtraPlayer.Value * (players - 1));
                    VoidGunsApi.SetHealth(wardenId, health, health);
                    Plugin.Log.LogInfo($"Void Breach: the Warden's health {max:0} -> {health:0} for {players} players");
                }
            }

            int inside = LivingInside();

            if (phase == Phase.Waiting && inside > 0)
            {
                phase = Phase.Fight;
                emptySince = -1f;
                SetLocked(true);
                Plugin.Log.LogInfo("Void Breach: the Warden's fight begins, the core is locked");
                return;
            }

            if (phase == Phase.Fight)
            {
                if (inside > 0)
                {
                    emptySince = -1f;
                    return;
                }

                // The first empty check only starts the clock; the reset comes once the core has
                // stayed empty for WardenResetDelay seconds.
                if (emptySince < 0f)
                {
                    emptySince = Time.time;
                    return;
                }

                if (Time.time - emptySince >= Plugin.WardenResetDelay.Value)
                    Reset();
            }
        }

        // Nobody's in the core for a while: the Warden goes back, the core opens.
        private void Reset()
        {
            phase = Phase.Waiting;
            emptySince = -1f;

            // The maximum read here is whatever the scaling left, so a scaled Warden comes back at
            // its team health.
            if (VoidGunsApi.Health(wardenId, out _, out float max))
                VoidGunsApi.SetHealth(wardenId, max, max);

            SetLocked(false);
            Plugin.Log.LogInfo("Void Breach: nobody left in the core: the Warden resets, the core opens");
        }

        // Raised once, when the Warden in this core is first seen destroyed.
        public static event Action<HiveArena> WardenKilled;

        public bool Defeated => phase == Phase.Won;

        // The centre of the core's cells.
        public Vector3 CoreCentre
        {
            get
            {
                var sum = Vector3.zero;
                foreach (var c in coreDef.cells) sum += new Vector3(c[0] * KitCatalog.Grid, 0f, c[1] * KitCatalog.Grid);
                // Cell positions are averaged in the core's space, then turned into a world
                // position; Max(1, …) gives the core's origin when it has no cells.
                return core.TransformPoint(sum / Mathf.Max(1, coreDef.cells.Count));
            }
        }

        private void Won()
        {
            phase = Phase.Won;
            SetLocked(false);
            Plugin.Log.LogInfo("Void Breach: the Warden is destroyed, the core opens");
            Show(locked: false, won: true);

            // State 2 tells the others the fight is won; SetLocked sends 1 for locked and 0 for
            // open.
            if (networked)
                HiveArenaMessage.State(seed, 2);
        }

        private void SetLocked(bool locked)
        {
            Show(locked, won: false);
            if (networked)
                HiveArenaMessage.State(seed, locked ? 1 : 0);
        }

        // Shows the core's state: the host's own, or the one it sent.
        public void Show(bool locked, bool won)
        {
            // True only when this call turns an open door to locked, so the refill happens once as
            // the door seals, not on a repeated lock.
            bool wasLocked = locked && door != null && !door.Locked;
            if (door != null) door.Locked = locked;
            Light(locked);

            // the door sealing behind you restocks you
            var local = LocalPlayer.Instance;
            if (wasLocked && local != null && !local.IsDead && Inside(local.transform.position))
                VoidGunsApi.RefillPlayer();

            if (won)
            {
                // killedRaised keeps WardenKilled to one raise per arena, even if the won state
                // arrives again.
                bool firstTime = !killedRaised;
                killedRaised = true;
                // Clients never get past the host check in Update, so this is where their phase
                // learns of the win.
                phase = Phase.Won;
                Notice("THE WARDEN IS DESTROYED");
                if (firstTime) WardenKilled?.Invoke(this);
            }
            else
            {
                Notice(locked ? "THE CORE IS LOCKED:  DESTROY THE WARDEN" : "THE CORE OPENS");
            }
        }

        private void Notice(string text)
        {
            var local = LocalPlayer.Instance;
            // Only a player within 40 m of the core's origin sees the notice, for 4 seconds.
            if (local != null && Vector3.Distance(local.transform.position, core.position) < 40f)
            {
                notice = text;
                noticeUntil = Time.time + 4f;
            }
        }

        /// <summary>
        /// Its GUI calls only work inside an OnGUI pass.
        /// </summary>
        public static void Draw()
        {
            foreach (var a in All)
                a.DrawBar();
        }

        private static GUIStyle title, large;

        private bool killedRaised;

        private void DrawBar()
        {
            var local = LocalPlayer.Instance;
            if (local == null) return;

            // Styles are built on the first draw, since GUI.skin can only be read during OnGUI.
            if (title == null)
            {
                title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold };
                large = new GUIStyle(title) { fontSize = 20 };
            }

            if (notice != null && Time.time < noticeUntil)
            {
                Shadowed(new Rect(0, Screen.height * 0.28f, Screen.width, 30f), notice,
                    phase == Phase.Won ? Plugin.GlowColor.Value : new Color(1f, 0.45f, 0.35f), large);
            }

            // the Warden's health, while you're in on the fight
            bool nearby = Inside(local.transform.position) ||
                          (door != null && door.Locked && Vector3.Distance(local.transform.position, core.position) < 40f);
            // The Warden is looked up again here because wardenId is only filled on the host.
            int id = VoidGunsApi.Find("warden");
            if (!nearby || id < 0 || !VoidGunsApi.Health(id, out float h, out float max) || max <= 0f)
                return;

            // On a 1280-wide screen the bar is 640 wide and starts at x = 320; it never grows past
            // 720.
            float w = Mathf.Min(720f, Screen.width * 0.5f);
            float bh = 14f;
            float x0 = (Screen.width - w) / 2f, y = 74f;

            Shadowed(new Rect(0, y - 26f, Screen.width, 22f), "HOLLOW WARDEN", Color.white, title);

            GUI.color = new Color(0f, 0f, 0f, 0.65f);
            GUI.DrawTexture(new Rect(x0 - 2f, y - 2f, w + 4f, bh + 4f), Texture2D.whiteTexture);
            GUI.color = Plugin.GlowColor.Value;
            // The fill is the health fraction, clamped to 0..1, so it never spills past the
            // backing.
            GUI.DrawTexture(new Rect(x0, y, w * Mathf.Clamp01(h / max), bh), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws the text twice, black 2 px down and right, then in colour; it changes the shared
        /// style's text colour each time.
        /// </summary>
        private static void Shadowed(Rect r, string text, Color color, GUIStyle s)
        {
            s.normal.textColor = new Color(0, 0, 0, 0.8f);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, s);
            s.normal.textColor = color;
            GUI.Label(r, text, s);
        }

        private enum Phase { Waiting, Fight, Won }
    }
}
