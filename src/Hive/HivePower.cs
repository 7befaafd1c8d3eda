using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VoidBreach.Hive
{
    /// <summary>The airlock and the power relays of a hive: the airlock is breached at a panel outside the tunnel, the
    /// relays are restored one by one, and the core stays sealed until every relay is back.  {BreachBit} is the airlock's
    /// bit in the mask, the others are the relays'.  The host decides; the others ask it and hear back.</summary>
    internal class HivePower : MonoBehaviour
    {
        const float ReachRange = 2.6f;

        static readonly Color Dead = new Color(1f, 0.12f, 0.06f);
        static readonly Color DimRoom = new Color(0.55f, 0.08f, 0.06f);

        class Relay
        {
            public Transform Point;
            /// <summary>The room the relay is in, whose lights follow the relay.</summary>
            public Transform Room;
            public Renderer Core;
            public Light Glow;
            public bool On;
        }

        readonly List<Relay> relays = new List<Relay>();
        HiveDoor coreDoor;
        HiveGravity gravity;
        int gravityRelay = -1;

        /// <summary>Having this bit on in the mask means the airlock is breached; a high bit keeps it apart from the relays'.</summary>
        public const int BreachBit = 30;
        HiveDoor airlock;
        Transform breachPanel;
        Renderer breachCore;
        bool breached;
        const float BreachNear = 40f;          // the hive counts as current from here

        int seed;
        bool networked;
        float hold;
        int holding = -1;
        string notice;
        float noticeUntil;

        /// <summary>The hive the player is in or near, if any: its status and the hold bar are drawn on the HUD.</summary>
        public static HivePower Current;

        const float MarkerRange = 600f;   // beyond this the relay and core markers aren't drawn at all

        static GUIStyle style, small;

        public int Seed => seed;
        public bool Breached => breached;
        public int RelayCount => relays.Count;

        /// <summary>Every power module in the world.</summary>
        internal static readonly List<HivePower> All = new List<HivePower>();

        void OnEnable() => All.Add(this);

        /// <summary>The nearest hive whose airlock is still sealed, as the far mouth of its intake tunnel.</summary>
        public static Vector3? NearestSealedAirlock(Vector3 from)
        {
            Vector3? best = null;
            foreach (var h in All)
            {
                // Breached hives and hives built without a tunnel have no sealed airlock to point
                // at.
                if (h == null || h.breached || h.breachPanel == null) continue;
                var mouth = HiveHull.TunnelMouth(h.transform);
                if (best == null || Vector3.Distance(from, mouth) < Vector3.Distance(from, best.Value)) best = mouth;
            }
            return best;
        }

        void OnDisable() => All.Remove(this);

        public static HivePower Add(GameObject root, HiveLayout layout, bool networked)
        {
            var hive = root.AddComponent<HivePower>();
            hive.seed = layout.Seed;
            hive.networked = networked;
            var pieces = root.transform.Find("Pieces");
            if (layout.CorePlacement >= 0 && layout.CorePlacement < pieces.childCount)
                hive.coreDoor = pieces.GetChild(layout.CorePlacement).GetComponentInChildren<HiveDoor>();
            foreach (var placement in layout.RelayPlacements)
            {
                // Placements past the built pieces are dropped, so relay indices follow only the
                // relays actually built.
                if (placement >= pieces.childCount) continue;
                hive.relays.Add(hive.BuildRelay(pieces.GetChild(placement), layout.Placements[placement].Piece));
            }
            // sealed until the last relay comes back
            if (hive.coreDoor != null) hive.coreDoor.Sealed = hive.relays.Count > 0;

            // Gravity is tied to a relay only when that relay index exists among those built.
            if (layout.ZeroGPlacements.Count > 0 && layout.ZeroGRelay >= 0 && layout.ZeroGRelay < hive.relays.Count)
            {
                hive.gravity = root.GetComponentInChildren<HiveGravity>();
                hive.gravityRelay = layout.ZeroGRelay;
            }

            foreach (var relay in hive.relays) hive.Show(relay);

            hive.airlock = HiveBuilder.FirstPiece(root).GetComponentInChildren<HiveDoor>();
            var tunnel = root.transform.Find("Hull/Tunnel");
            if (hive.airlock != null && tunnel != null)
            {
                // sealed, like the core, until it's breached
                hive.airlock.Sealed = true;
                hive.BuildBreachPanel(root.transform);
            }
            else hive.breached = true;     // no tunnel: nothing to seal
            return hive;
        }

        /// <summary>The breach target: a lit little terminal outside the tunnel mouth.</summary>
        void BuildBreachPanel(Transform root)
        {
            var panel = new GameObject("BreachPanel") { layer = root.gameObject.layer };
            panel.transform.SetParent(root, false);
            panel.transform.localPosition = new Vector3(2.05f, 0f, -6.2f);

            // the body: a dark little terminal box
            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Body";
            body.transform.SetParent(panel.transform, false);
            body.transform.localPosition = new Vector3(0f, 0.75f, 0f);
            body.transform.localScale = new Vector3(0.5f, 1.5f, 0.6f);
            body.GetComponent<Renderer>().sharedMaterial = KitCatalog.ShellMaterial();

            // its glowing face
            var face = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(face.GetComponent<Collider>());
            face.name = "Core";
            face.transform.SetParent(panel.transform, false);
            face.transform.localPosition = new Vector3(-0.26f, 1.1f, 0f);
            face.transform.localScale = new Vector3(0.04f, 0.5f, 0.4f);
            breachCore = face.GetComponent<Renderer>();
            breachCore.sharedMaterial = KitCatalog.GlowMaterial(Dead);

            // and a light to find it by in the dark tunnel
            var lightObject = new GameObject("Glow");
            lightObject.transform.SetParent(panel.transform, false);
            lightObject.transform.localPosition = new Vector3(-0.6f, 1.6f, 0f);
            HiveLight.Add(lightObject, Dead, 5f, 500f);
            breachPanel = panel.transform;
        }

        Relay BuildRelay(Transform room, KitCatalog.PieceDef def)
        {
            // the outermost cell of the room
            var cell = def.cells[0];
            foreach (var c in def.cells)
                if (c[0] * c[0] + c[1] * c[1] > cell[0] * cell[0] + cell[1] * cell[1]) cell = c;

            var point = new GameObject("PowerRelay") { layer = room.gameObject.layer };
            point.transform.SetParent(room, false);
            point.transform.localPosition = new Vector3(cell[0] * KitCatalog.Grid, 0f,
                cell[1] * KitCatalog.Grid + (def.cells.Count == 1 ? -1.5f : 0f));

            var pillar = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pillar.name = "Pillar";
            pillar.layer = point.layer;
            pillar.transform.SetParent(point.transform, false);
            pillar.transform.localPosition = new Vector3(0f, 1.1f, 0f);
            pillar.transform.localScale = new Vector3(0.8f, 2.2f, 0.8f);
            pillar.GetComponent<Renderer>().sharedMaterial = KitCatalog.ShellMaterial();

            // the glowing face on the pillar
            var core = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(core.GetComponent<Collider>());
            core.name = "Core";
            core.transform.SetParent(point.transform, false);
            core.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            core.transform.localScale = new Vector3(0.84f, 1.5f, 0.2f);

            // and a light above it
            var lightObject = new GameObject("Glow");
            lightObject.transform.SetParent(point.transform, false);
            lightObject.transform.localPosition = new Vector3(0f, 2.6f, 0f);

            return new Relay { Point = point.transform, Room = room, Core = core.GetComponent<Renderer>(), Glow = HiveLight.Add(lightObject, Dead, 7f, 800f) };
        }

        void Show(Relay relay)
        {
            var color = relay.On ? Plugin.GlowColor.Value : Dead;
            relay.Core.sharedMaterial = KitCatalog.GlowMaterial(color);
            if (relay.Glow != null) relay.Glow.color = color;

            // the room's own lights stop being dark as well
            var lit = relay.On ? Color.Lerp(Plugin.GlowColor.Value, Color.white, 0.35f) : DimRoom;
            foreach (var light in relay.Room.GetComponentsInChildren<Light>())
                if (light.gameObject.name == "Light")
                {
                    light.color = lit;
                    // An unpowered room keeps a third of the configured lumens rather than going
                    // fully dark.
                    HiveLight.Set(light, relay.On ? Plugin.LightLumens.Value : Plugin.LightLumens.Value / 3f);
                }
        }

        public int OnCount
        {
            get { int n = 0; foreach (var r in relays) n += r.On ? 1 : 0; return n; }
        }

        /// <summary>The bits of the relays that are on, and the airlock's, for sending it around.</summary>
        public int Mask
        {
            get
            {
                int m = breached ? (1 << BreachBit) : 0;
                for (int i = 0; i < relays.Count; i++) m |= relays[i].On ? (1 << i) : 0;
                return m;
            }
        }

        public void Apply(int mask)
        {
            // Only turns the airlock on: a mask without the bit never reseals it.
            if ((mask & (1 << BreachBit)) != 0 && !breached)
            {
                breached = true;
                if (airlock != null) airlock.Sealed = false;
                if (breachCore != null) breachCore.sharedMaterial = KitCatalog.GlowMaterial(Plugin.GlowColor.Value);
                Notice("AIRLOCK BREACHED");
                Plugin.Log.LogInfo($"Void Breach: hive {seed}: the airlock is breached");
            }

            // Taken before the loop so the "core is open" notice fires only on the change from
            // sealed to open.
            bool core = relays.Count > 0 && OnCount == relays.Count;
            for (int i = 0; i < relays.Count && i < BreachBit; i++)      // bit 30 is the airlock's, so relays stop short of it
            {
                bool on = (mask & (1 << i)) != 0;
                // Unchanged bits are skipped, so a repeated mask raises no second wave or notice.
                if (on == relays[i].On) continue;
                relays[i].On = on;
                Show(relays[i]);
                if (on)
                {
                    Notice($"POWER RELAY RESTORED  {OnCount}/{relays.Count}");
                    // the hive's enemies answer it
                    GetComponent<HiveEnemies>()?.Wave(relays[i].Point.position);
                    // the gravity relay brings the gravity back as it does
                    if (i == gravityRelay && gravity != null && !gravity.On)
                    {
                        gravity.Restore();
                        // Replaces the plain relay notice set just above, since only the latest
                        // notice is shown.
                        Notice($"POWER RELAY RESTORED  {OnCount}/{relays.Count}:  GRAVITY RESTORED");
                    }
                }
            }

            bool now = OnCount == relays.Count;
            // Recomputed every Apply, so a mask with a relay off reseals the core.
            if (coreDoor != null) coreDoor.Sealed = !now;
            if (now && !core && relays.Count > 0)
            {
                Notice("ALL RELAYS ONLINE: THE CORE IS OPEN");
                Plugin.Log.LogInfo($"Void Breach: hive {seed}: every relay restored, the core is unsealed");
            }
        }

        void Notice(string text)
        {
            notice = text;
            noticeUntil = Time.time + 5f;
        }

        /// <summary>Turns on the airlock's or a relay's bit: directly when this is the host or alone, else by asking the host.</summary>
        void Restore(int index)
        {
            // Without a room or as host the change is applied here; a client only asks and waits
            // for the host's mask.
            if (!networked || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
            {
                Apply(Mask | (1 << index));
                // Sent after Apply so the others receive the mask that includes the new bit.
                if (networked) HivePowerMessage.State(seed, Mask);
            }
            else HivePowerMessage.Ask(seed, index);
        }

        /// <summary>Keeps track of whether this is the current hive, finds the airlock or relay in reach, and restores it
        /// once the key has been held long enough.</summary>
        void Update()
        {
            var me = CG.Game.Player.LocalPlayer.Instance;
            bool ours = me != null && me.ZonedPlatform != null && me.ZonedPlatform.transform.IsChildOf(transform);
            bool near = me != null && breachPanel != null && Vector3.Distance(me.transform.position, breachPanel.position) < BreachNear;
            // Whichever hive updates last while in or near it wins when several qualify.
            if (ours || near) Current = this;
            else if (Current == this) Current = null;

            holding = -1;
            if (me == null || me.IsDead) { hold = 0f; return; }

            // the airlock is outside the hive: nobody has to be inside it to reach the panel
            if (!breached && breachPanel != null && Vector3.Distance(me.transform.position, breachPanel.position) < ReachRange)
                holding = BreachBit;

            // Relays need the player zoned inside this hive; the airlock panel, if in reach, takes
            // priority.
            for (int i = 0; i < relays.Count && ours && holding < 0; i++)
            {
                if (relays[i].On) continue;
                if (Vector3.Distance(me.transform.position, relays[i].Point.position) < ReachRange) holding = i;
            }

            var key = Keyboard.current;
            if (holding >= 0 && key != null && key[Plugin.RelayKey.Value].isPressed)
            {
                hold += Time.deltaTime;
                // Hold resets after restoring, so keeping the key down goes on to the next target
                // in reach only after another full hold.
                if (hold >= Plugin.RelayHoldTime.Value) { hold = 0f; Restore(holding); }
            }
            else hold = 0f;
        }

        void OnDestroy()
        {
            if (Current == this) Current = null;
        }

        /// <summary>Every hive's markers on the HUD, and the current hive's status, once per frame from OnGUI (the styles
        /// are built on the first pass, since GUI.skin is only there inside OnGUI).</summary>
        public static void Draw()
        {
            // Built on the first call because GUI.skin exists only inside OnGUI.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 18, fontStyle = FontStyle.Bold };
                style.normal.textColor = Color.white;
                small = new GUIStyle(style) { fontSize = 13 };
            }

            foreach (var hive in All) hive.DrawMarkers();

            var current = Current;
            if (current == null) return;
            if (!current.breached)
                Shadowed(new Rect(0f, 18f, Screen.width, 26f), "AIRLOCK SEALED", new Color(1f, 0.45f, 0.35f));
            else if (current.relays.Count > 0)
            {
                bool online = current.OnCount == current.relays.Count;
                string line = online ? "CORE UNSEALED" : $"POWER RELAYS  {current.OnCount}/{current.relays.Count}    CORE SEALED";
                Shadowed(new Rect(0f, 18f, Screen.width, 26f), line, online ? Plugin.GlowColor.Value : new Color(1f, 0.45f, 0.35f));
            }
            var local = CG.Game.Player.LocalPlayer.Instance;
            if (current.gravity != null && !current.gravity.On && local != null
                && local.ZonedPlatform != null && local.ZonedPlatform.transform == current.gravity.transform)
                Shadowed(new Rect(0f, 46f, Screen.width, 24f), "GRAVITY FAILURE:  RESTORE THE MARKED RELAY", new Color(1f, 0.45f, 0.35f), small);
            if (current.notice != null && Time.time < current.noticeUntil)
                Shadowed(new Rect(0f, Screen.height * 0.28f, Screen.width, 30f), current.notice, Color.white);

            if (current.holding >= 0)
            {
                const float barW = 260f, barH = 12f;
                float bx = (Screen.width - barW) / 2f, by = Screen.height * 0.62f;
                string what = current.holding == BreachBit ? "BREACH THE AIRLOCK" : "RESTORE POWER";
                Shadowed(new Rect(0f, by - 30f, Screen.width, 26f), $"HOLD {Plugin.RelayKey.Value.ToString().ToUpperInvariant()} TO {what}", Color.white);
                GUI.color = new Color(0f, 0f, 0f, 0.6f);
                GUI.DrawTexture(new Rect(bx, by, barW, barH), Texture2D.whiteTexture);
                GUI.color = Plugin.GlowColor.Value;
                // Clamped so a hold time changed mid-hold never overfills the bar.
                GUI.DrawTexture(new Rect(bx, by, barW * Mathf.Clamp01(current.hold / Plugin.RelayHoldTime.Value), barH), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
        }

        static void Shadowed(Rect r, string text, Color color, GUIStyle with = null)
        {
            var s = with ?? style;
            // Changes the shared style's color each call, so every caller must pass its color.
            s.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, s);
            s.normal.textColor = color;
            GUI.Label(r, text, s);
        }

        void DrawMarkers()
        {
            var camera = Camera.main;
            if (camera == null) return;

            // The airlock marker ignores MarkerRange, so a sealed hive can be found from any
            // distance.
            if (!breached && breachPanel != null) Marker(camera, breachPanel.position + Vector3.up * 2.2f, "AIRLOCK", Color.white);
            if (Vector3.Distance(camera.transform.position, transform.position) > MarkerRange) return;

            for (int i = 0; i < relays.Count; i++)
                if (!relays[i].On)
                {
                    bool gravityRelay = i == this.gravityRelay && gravity != null && !gravity.On;
                    Marker(camera, relays[i].Point.position + Vector3.up * 2.9f, gravityRelay ? "RELAY (GRAVITY)" : "RELAY", Dead);
                }
            if (coreDoor != null)
            {
                bool isSealed = coreDoor.Sealed;
                Marker(camera, coreDoor.transform.position + Vector3.up * 3.5f, isSealed ? "CORE (SEALED)" : "CORE",
                    isSealed ? new Color(1f, 0.45f, 0.35f) : Plugin.GlowColor.Value);
            }
        }

        /// <summary>A little diamond at {world} on the screen, kept at the edge of the view when it's off screen or behind
        /// the camera, so the marker is a direction and not only something you're already looking at.</summary>
        static void Marker(Camera camera, Vector3 world, string label, Color color)
        {
            var screen = camera.WorldToScreenPoint(world);
            bool behind = screen.z < 0f;
            var p = new Vector2(screen.x, Screen.height - screen.y);

            const float margin = 40f;
            if (behind || p.x < margin || p.x > Screen.width - margin || p.y < margin || p.y > Screen.height - margin)
            {
                var centre = new Vector2(Screen.width / 2f, Screen.height / 2f);
                var v = p - centre;
                // Flipped so the edge marker points towards the target, not away from it.
                if (behind) v = -v;                        // a point behind the camera projects mirrored
                // A target exactly at the centre (or behind it) would give no direction; straight
                // down is used instead.
                if (v.sqrMagnitude < 1f) v = Vector2.down;
                // where the line from the centre to the target leaves the usable area
                float k = Mathf.Min((Screen.width / 2f - margin) / Mathf.Max(Mathf.Abs(v.x), 0.001f),
                                    (Screen.height / 2f - margin) / Mathf.Max(Mathf.Abs(v.y), 0.001f));
                p = centre + v * k;
            }

            const float size = 6f;
            var matrix = GUI.matrix;
            // The rotation turns the squares into diamonds; the matrix is put back afterwards so
            // later GUI is not rotated.
            GUIUtility.RotateAroundPivot(45f, p);
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            GUI.DrawTexture(new Rect(p.x - size * 1.5f, p.y - size * 1.5f, size * 3f, size * 3f), Texture2D.whiteTexture);
            GUI.color = color;
            GUI.DrawTexture(new Rect(p.x - size, p.y - size, size * 2f, size * 2f), Texture2D.whiteTexture);
            GUI.matrix = matrix;
            GUI.color = Color.white;

            float distance = Vector3.Distance(camera.transform.position, world);
            Shadowed(new Rect(p.x - 100f, p.y + 12f, 200f, 18f), $"{label}  {distance:0} m", color, small);
        }
    }

    // ----- the radio ---------------------------------------------------------------------------------------

    public class HivePowerMessage : VoidManager.ModMessages.ModMessage
    {
        /// <summary>Kind 1 asks the host for a bit (30 for the airlock, else a relay's index); kind 2 is the host's resulting mask.</summary>
        internal static void Ask(int seed, int index)
        {
            Send(MyPluginInfo.GUID, GetIdentifier(typeof(HivePowerMessage)), PhotonNetwork.MasterClient, new object[] { 1, seed, index }, true);
        }

        internal static void State(int seed, int mask)
        {
            if (PhotonNetwork.InRoom) Send(MyPluginInfo.GUID, GetIdentifier(typeof(HivePowerMessage)), Photon.Realtime.ReceiverGroup.Others, new object[] { 2, seed, mask }, true);
        }

        public override void Handle(object[] arguments, Photon.Realtime.Player sender)
        {
            if (arguments == null || arguments.Length < 3 || !(arguments[0] is int) || !(arguments[1] is int) || !(arguments[2] is int)) return;
            var power = Mission.HiveSector.Power;
            // Only the hive of the current sector answers; messages for another seed are dropped.
            if (power == null || power.Seed != (int)arguments[1]) return;       // not this hive

            int kind = (int)arguments[0], data = (int)arguments[2];
            if (kind == 1 && PhotonNetwork.IsMasterClient)
            {
                // Index 30 is the airlock's, and anything above it would shift past the int's
                // usable bits.
                if (data < 0 || data > HivePower.BreachBit) return;
                power.Apply(power.Mask | (1 << data));
                // The host answers with its whole mask, so clients converge even if an earlier
                // message was lost.
                State((int)arguments[1], power.Mask);
            }
            else if (kind == 2 && sender != null && sender.IsMasterClient)
                power.Apply(data);
        }
    }
}
