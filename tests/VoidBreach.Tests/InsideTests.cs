/*
 * These xUnit tests drive a built hive through chat commands, simulated frames and a held relay
 * key, then check HUD text, log lines, lamps, door colliders, spawned enemies and the containment
 * and routing answers. The constructor resets the session for every test. Settings change only
 * through Set, so Dispose can restore them. Most tests call Build first, because root and the
 * helpers that read it (Piece, P, Power) only point at a hive after it. Dispose releases the key,
 * clears the hive sector, runs the recorded undo actions newest first and resets the session
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Example;
using Gameplay.Atmosphere;
using Gameplay.SpacePlatforms;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using VoidBreach.Hive;
using VoidBreach.Mission;
using VoidGuns;
using VoidManager.ModMessages;
using Xunit;
using NetPlayer = Photon.Realtime.Player;

namespace VoidBreach.Tests
{
    // Inside a built hive: the airlock, the relays, the damaged section, doors, enemies, containment and air.
    // Seed 28's hive (150 m ahead): placement 4 is a 3x3 room (relay 1), 7 an L room (relay 0, the gravity's),
    // 27 the core, 1 a hall of the damaged section; "P(x, deck, z)" is a grid cell of it.
    public class InsideTests : IDisposable
    {
        /// <summary>
        /// Every built hive uses this seed, and the log lines the tests expect embed it; the power
        /// message test uses Seed + 1 as a hive that must be ignored.
        /// </summary>
        const int Seed = 28;
        /// <summary>
        /// Base colour of the sealed panel face; the test expects it multiplied by 1.5 in the
        /// material's _UnlitColor, and the glow colour times 1.5 once breached.
        /// </summary>
        static readonly Color Dead = new Color(1f, 0.12f, 0.06f);
        /// <summary>
        /// Restore actions added by Set and by the tests themselves; Dispose runs them last to
        /// first, so a setting changed twice ends at its value from before the test.
        /// </summary>
        readonly List<Action> undo = new List<Action>();
        /// <summary>
        /// Assigned only by Build; Piece, P and Power dereference it, so a test must build before
        /// using them.
        /// </summary>
        Transform root;

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts from a freshly reset
        /// session.
        /// </summary>
        public InsideTests() => Session.Reset();

        public void Dispose()
        {
            // Releasing the key first means a test that failed mid-hold leaves no key held for the
            // next one.
            Keyboard.current.Hold(Plugin.RelayKey.Value, false);
            HiveSector.Clear();
            // Newest first, so a later undo never overwrites the older value restored by an
            // earlier one.
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            Session.Reset();
        }

        /// <summary>
        /// The old value is captured before assignment, so the undo restores what the entry held
        /// when the test began.
        /// </summary>
        void Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            undo.Add(() => entry.Value = old);
            entry.Value = value;
        }

        Transform Build()
        {
            // Clearing and running one frame before the build lets Single fail the test unless
            // exactly one HivePower exists afterwards.
            Session.Chat("/breach clear");
            Host.Frame();
            Session.Chat("/breach test " + Seed);
            return root = HivePower.All.Single().transform;
        }

        /// <summary>
        /// Children of Pieces are indexed in placement order, which is what the placement numbers
        /// 1, 4, 7 and 27 refer to.
        /// </summary>
        Transform Piece(int i) => root.Find("Pieces").GetChild(i);
        /// <summary>
        /// Cells and decks are 8 m apart and h is the height above the deck floor: P(-2, 0, 2) is
        /// local (-16, 1, 16) and P(0, 1, 4, 0.2f) is local (0, 8.2, 32).
        /// </summary>
        Vector3 P(float x, int deck, float z, float h = 1f) => root.Find("Pieces").TransformPoint(new Vector3(x * 8f, deck * 8f + h, z * 8f));
        HivePower Power => root.GetComponent<HivePower>();

        /// <summary>
        /// The key goes up only after Host.Run, so a hold shorter than RelayHoldTime ends without
        /// completing.
        /// </summary>
        static void Hold(float seconds)
        {
            Keyboard.current.Hold(Plugin.RelayKey.Value, true);
            Host.Run(seconds);
            Keyboard.current.Hold(Plugin.RelayKey.Value, false);
        }

        // The hold bar's fill, as drawn last frame.
        static float Bar() => GUI.Textures.Last(t => t.rect.height == 12f && t.rect.y == Screen.height * 0.62f).rect.width;

        /// <summary>
        /// A spot 1 m along world x and 0.3 m up from a relay, where the tests stand to hold the
        /// key at it.
        /// </summary>
        static Vector3 Beside(Transform t) => t.position + new Vector3(1f, 0.3f, 0f);

        /// <summary>
        /// Horizontal distance only: (0, 5, 0) to (3, 0, 4) gives 5.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        /// <summary>
        /// A prefix match, because marker lines end with a distance that changes as the player
        /// moves.
        /// </summary>
        static bool Has(IEnumerable<string> hud, string start) => hud.Any(t => t.StartsWith(start));

        /// <summary>
        /// Only lights on objects named "Light" count, so any other light inside the piece is
        /// ignored.
        /// </summary>
        static List<Light> Lamps(Transform piece) => piece.GetComponentsInChildren<Light>().Where(l => l.gameObject.name == "Light").ToList();

        // Living enemies (not turrets) standing on the piece's cells.
        static List<Enemy> In(Transform piece) => VoidGunsApi.Spawned.Where(e => e.Kind != "turret" && KitCatalog.Get(piece.name).cells.Any(c =>
        {
            // Working in the piece's local space lets the cell offsets (cell index × 8 m) be
            // compared directly.
            Vector3 l = piece.InverseTransformPoint(e.Position);
            // An enemy counts within 2.9 m of a cell centre on x and z, between 1 m below and 3 m
            // above the floor: for cell (1, 0), local x 10.5 counts and x 11 does not.
            return Mathf.Abs(l.x - c[0] * 8f) < 2.9f && Mathf.Abs(l.z - c[1] * 8f) < 2.9f && l.y > -1f && l.y < 3f;
        })).ToList();

        [Fact]
        public void HoldingTheKeyAtThePanelBreachesTheAirlock()
        {
            Build();
            Transform panel = root.Find("BreachPanel");
            HiveDoor airlock = HiveBuilder.FirstPiece(root.gameObject).GetComponentInChildren<HiveDoor>();
            Material Face() => panel.Find("Core").GetComponent<Renderer>().sharedMaterial;
            // Before any hold, the airlock is sealed and the face shows the sealed colour.
            Assert.True(airlock.Sealed);
            Assert.Equal(Dead * 1.5f, Face().GetColor("_UnlitColor"));
            // The teleport and one frame put the player at the hive so the HUD lists the airlock
            // state.
            Session.Chat("/breach tp");
            Host.Frame();
            Assert.Contains("AIRLOCK SEALED", Session.Hud());

            World.MoveTo(panel.position - panel.right);
            Keyboard.current.Hold(Plugin.RelayKey.Value, true);
            // Half the hold time: the bar is expected between 125 and 135 px wide while the
            // airlock is still sealed.
            Host.Run(Plugin.RelayHoldTime.Value / 2f);
            List<string> hud = Session.Hud();
            Assert.Contains("AIRLOCK SEALED", hud);
            Assert.Contains("HOLD G TO BREACH THE AIRLOCK", hud);
            // The marker gives the distance from the camera to a point 2.2 m above the panel,
            // rounded to whole metres.
            Assert.Contains($"AIRLOCK  {Vector3.Distance(Camera.main.transform.position, panel.position + Vector3.up * 2.2f):0} m", hud);
            Assert.InRange(Bar(), 125f, 135f);
            // Letting go early empties the bar on the next frame and keeps no progress towards the
            // breach.
            Keyboard.current.Hold(Plugin.RelayKey.Value, false);
            Host.Frame();
            Assert.Equal(0f, Bar());
            Assert.True(airlock.Sealed);

            // Holding 0.1 s past the full time completes the breach; Logged captures what the hold
            // writes to the log.
            string log = Session.Logged(() => Hold(Plugin.RelayHoldTime.Value + 0.1f));
            Assert.Contains($"hive {Seed}: the airlock is breached", log);
            Assert.False(airlock.Sealed);
            Assert.Equal(Plugin.GlowColor.Value * 1.5f, Face().GetColor("_UnlitColor"));
            hud = Session.Hud();
            Assert.Contains("AIRLOCK BREACHED", hud);
            Assert.DoesNotContain("AIRLOCK SEALED", hud);
            // Once breached, the airlock's distance marker is gone from the HUD.
            Assert.False(Has(hud, "AIRLOCK  "));
        }

        [Fact]
        public void RestoringEveryRelayWakesTheRoomsAndOpensTheCore()
        {
            // A 0.5 s hold time lets each Hold(0.6f) below complete a relay.
            Set(Plugin.RelayHoldTime, 0.5f);
            Build();
            World.MoveTo(root.Find("BreachPanel").position - root.Find("BreachPanel").right);
            // The airlock is breached first; the relays are restored only after it.
            Hold(0.6f);
            Transform room = Piece(4), relay = room.Find("PowerRelay");
            World.MoveTo(Beside(relay));
            // A second beside relay 1 lets the room and the HUD markers update before they are
            // read.
            Host.Run(1f);
            List<string> hud = Session.Hud();
            Assert.Contains("POWER RELAYS  0/2    CORE SEALED", hud);
            Assert.True(Has(hud, "RELAY  ") && Has(hud, "RELAY (GRAVITY)  ") && Has(hud, "CORE (SEALED)  "));
            // Unpowered lamps are dim red at a third of their powered intensity: lumens / 300 here
            // against lumens / 100 once restored.
            Assert.All(Lamps(room), l => Assert.Equal(new Color(0.55f, 0.08f, 0.06f), l.color));
            Assert.All(Lamps(room), l => Assert.Equal(Plugin.LightLumens.Value / 300f, l.intensity, 3));

            // Ids are taken before the hold, so the wave is exactly the enemies spawned by it.
            var before = VoidGunsApi.Spawned.Select(e => e.Id).ToList();
            string log = Session.Logged(() => Hold(0.6f));
            hud = Session.Hud();
            Assert.Contains("POWER RELAY RESTORED  1/2", hud);
            Assert.Contains("POWER RELAYS  1/2    CORE SEALED", hud);
            Assert.All(Lamps(room), l => Assert.Equal(Color.Lerp(Plugin.GlowColor.Value, Color.white, 0.35f), l.color));
            Assert.All(Lamps(room), l => Assert.Equal(Plugin.LightLumens.Value / 100f, l.intensity, 3));
            var wave = VoidGunsApi.Spawned.Where(e => !before.Contains(e.Id)).ToList();
            Assert.Contains($"a wave of {wave.Count} answers the restored relay", log);
            Assert.InRange(wave.Count, 2, 3);
            // Each wave enemy stands 14 to 30 m from the relay, with 4.1 m of slack on both
            // bounds.
            Assert.All(wave, e => Assert.InRange(Vector3.Distance(e.Position, relay.position), 14f - 4.1f, 30f + 4.1f));

            // The second relay, in placement 7; restoring it completes 2/2.
            World.MoveTo(Beside(Piece(7).Find("PowerRelay")));
            Host.Frame();
            log = Session.Logged(() => Hold(0.6f));
            Assert.Contains($"hive {Seed}: every relay restored, the core is unsealed", log);
            Assert.False(Piece(27).GetComponentInChildren<HiveDoor>().Sealed);
            hud = Session.Hud();
            Assert.Contains("ALL RELAYS ONLINE: THE CORE IS OPEN", hud);
            Assert.Contains("CORE UNSEALED", hud);
            // With the core open, only the CORE marker is left and every RELAY marker is gone.
            Assert.True(Has(hud, "CORE  ") && !Has(hud, "RELAY"));
        }

        [Fact]
        public void TheDamagedSectionFloatsUntilItsRelayIsRestored()
        {
            Set(Plugin.RelayHoldTime, 0.5f);
            Build();
            Transform damaged = root.Find("Damaged");
            // Standing in the damaged hall, 0.3 m above its origin.
            World.MoveTo(Piece(1).position + Vector3.up * 0.3f);
            var flicker = new List<Color>();
            var seen = new HashSet<float>();
            // 600 frames give the flicker time to show several intensities, which are sampled
            // every frame.
            for (int i = 0; i < 600; i++)
            {
                Host.Frame();
                foreach (Light l in Lamps(Piece(1))) { flicker.Add(l.color); seen.Add(l.intensity); }
            }
            // While unpowered, the player is zoned to the Damaged section's platform and moves
            // without gravity.
            Assert.Same(damaged.GetComponent<SpacePlatform>(), World.Player.ZonedPlatform);
            Assert.False(World.Player.Locomotion.UseGravity);
            Assert.Contains("GRAVITY FAILURE:  RESTORE THE MARKED RELAY", Session.Hud());

            // Relay 0, in placement 7, is the one tied to the section's gravity.
            World.MoveTo(Beside(Piece(7).Find("PowerRelay")));
            Host.Frame();
            string log = Session.Logged(() => Hold(0.6f));
            Assert.Contains("the damaged section's gravity is back on", log);
            Assert.Contains("POWER RELAY RESTORED  1/2:  GRAVITY RESTORED", Session.Hud());
            World.MoveTo(Piece(1).position + Vector3.up * 0.3f);
            // Half a second back in the section is enough for gravity to apply again.
            Host.Run(0.5f);
            Assert.True(World.Player.Locomotion.UseGravity);
            Assert.DoesNotContain("GRAVITY FAILURE:  RESTORE THE MARKED RELAY", Session.Hud());

            // the section's lamps: failing red at 90%, 0 or 25% of their lumens, then warm and full
            float lumens = Plugin.LightLumens.Value / 100f;
            // The colour never changes during the flicker; only the intensity does.
            Assert.Equal(new[] { new Color(0.7f, 0.12f, 0.08f) }, flicker.Distinct());
            // More than one intensity was seen, and each is 0, 25 % or 90 % of the powered
            // intensity, within 0.001.
            Assert.True(seen.Count > 1 && seen.All(v => v == 0f || Math.Abs(v - lumens * 0.25f) < 1e-3 || Math.Abs(v - lumens * 0.9f) < 1e-3));
            Assert.All(Lamps(Piece(1)), l => Assert.Equal(Color.Lerp(Plugin.GlowColor.Value, Color.white, 0.35f), l.color));
            Assert.All(Lamps(Piece(1)), l => Assert.Equal(lumens, l.intensity, 3));
        }

        [Fact]
        public void PowerGoesThroughTheHostInARoom()
        {
            // The master client is put back after the test, since the test replaces it.
            NetPlayer oldMaster = PhotonNetwork.MasterClient;
            undo.Add(() => PhotonNetwork.MasterClient = oldMaster);
            NetPlayer master = new NetPlayer(1, true), client = new NetPlayer(2, false);
            // The identifier routes delivered arguments to HivePowerMessage.
            string id = ModMessage.GetIdentifier(typeof(HivePowerMessage));
            // Built directly in the ship's sector, 150 m ahead with no rotation, so no chat
            // command runs.
            HiveSector.Build(World.Ship.Sector.Id, new Vector3(0f, 0f, 150f), 0f, Seed);
            HivePower power = HiveSector.Power;
            // In a room and not the master, so a hold can only ask the master.
            PhotonNetwork.InRoom = true;
            PhotonNetwork.MasterClient = master;

            // The count before the hold isolates the message the hold sends.
            int sent = ModMessage.Sent.Count;
            World.MoveTo(HiveSector.Root.Find("BreachPanel").position - HiveSector.Root.Find("BreachPanel").right);
            Hold(Plugin.RelayHoldTime.Value + 0.1f);
            // A completed hold sends one request to the master with kind 1, the seed and the bit
            // index, not a mask; nothing changes locally until the master answers.
            SentMessage ask = ModMessage.Sent.Skip(sent).Single();
            Assert.Same(master, ask.Target);
            Assert.Equal(new object[] { 1, Seed, HivePower.BreachBit }, ask.Arguments);
            Assert.False(power.Breached);

            // The breach bit as a mask value; breach | 1 also sets relay 0.
            int breach = 1 << HivePower.BreachBit;
            // State messages (kind 2) from a non-master client, or with another seed, leave the
            // mask at 0; only the master's state for this seed applies.
            ModMessage.Deliver(id, new object[] { 2, Seed, breach | 1 }, client);
            ModMessage.Deliver(id, new object[] { 2, Seed + 1, breach | 1 }, master);
            Assert.Equal(0, power.Mask);
            ModMessage.Deliver(id, new object[] { 2, Seed, breach | 1 }, master);
            Assert.Equal(breach | 1, power.Mask);

            // This side now acts as master and handles requests.
            PhotonNetwork.IsMasterClient = true;
            sent = ModMessage.Sent.Count;
            // A bit index past BreachBit, or a request for another seed, is dropped: the mask
            // stays the same and nothing is sent.
            ModMessage.Deliver(id, new object[] { 1, Seed, HivePower.BreachBit + 1 }, client);
            ModMessage.Deliver(id, new object[] { 1, Seed + 1, 1 }, client);
            Assert.Equal(breach | 1, power.Mask);
            Assert.Equal(sent, ModMessage.Sent.Count);
            // A valid request for bit 1 adds mask value 2, so breach | 1 becomes breach | 3, and
            // the master sends the new state to others as kind 2.
            ModMessage.Deliver(id, new object[] { 1, Seed, 1 }, client);
            SentMessage state = ModMessage.Sent.Skip(sent).Single();
            Assert.Equal(Photon.Realtime.ReceiverGroup.Others, state.Group);
            Assert.Equal(new object[] { 2, Seed, breach | 3 }, state.Arguments);
            Assert.Equal(breach | 3, power.Mask);
        }

        [Fact]
        public void ADoorOpensForAPlayerNearAndClosesWhenNobodyIs()
        {
            // With no enemies spawned, only the player can open the door.
            Set(Plugin.EnemiesEnabled, false);
            Build();
            HiveDoor door = Piece(4).GetComponentInChildren<HiveDoor>();
            Transform top = door.transform.Find("Top");
            // Two metres along the door's forward axis is close enough to open it.
            World.MoveTo(door.transform.position + door.transform.forward * 2f);
            Host.Run(1f);
            // Open means the collider is off and Top is scaled down to 0.03 of its height.
            Assert.False(door.GetComponent<BoxCollider>().enabled);
            Assert.Equal(0.03f, top.localScale.y, 3);
            // The far corner cell takes the player out of range, so the door closes within the
            // second.
            World.MoveTo(P(0, 0, 0));
            Host.Run(1f);
            Assert.True(door.GetComponent<BoxCollider>().enabled);
            Assert.Equal(1f, top.localScale.y, 3);
        }

        [Fact]
        public void ADoorOpensOnlyForWhoMayPassAndBlocksUntilMostlyOpen()
        {
            Set(Plugin.EnemiesEnabled, false);
            Build();
            HiveDoor door = Piece(4).GetComponentInChildren<HiveDoor>();
            Vector3 at = door.transform.position;
            // Each check first closes the door from afar, then moves the player, applies the
            // change and waits 1.2 s; the door counts as open when its collider is off.
            bool Open(Vector3 player, Action change = null)
            {
                World.MoveTo(P(0, 0, 0));
                Host.Run(1f);
                World.MoveTo(player);
                change?.Invoke();
                Host.Run(1.2f);
                return !door.GetComponent<BoxCollider>().enabled;
            }

            // The player's reach is bounded in height and distance: 4.8 m up with 4.3 m out opens,
            // 5.2 m straight up or 4.7 m out alone does not.
            Assert.True(Open(at + new Vector3(0f, 4.8f, 4.3f)));
            Assert.False(Open(at + new Vector3(0f, 5.2f, 0f)));
            Assert.False(Open(at + new Vector3(0f, 0f, 4.7f)));
            // A sealed door, a locked door or a dead player at the door keeps it shut.
            Assert.False(Open(at + door.transform.forward, () => door.Sealed = true));
            door.Sealed = false;
            Assert.False(Open(at + door.transform.forward, () => door.Locked = true));
            door.Locked = false;
            Assert.False(Open(at + door.transform.forward, () => World.Player.Health.HealthValue = 0f));
            World.Player.Health.HealthValue = World.Player.Health.MaxHealth;

            // An enemy at the door opens it with the player far away, unless the door is set
            // PlayersOnly.
            VoidGunsApi.Spawn("leaper", at + door.transform.forward, Quaternion.identity);
            Assert.True(Open(P(0, 0, 0)));
            Assert.False(Open(P(0, 0, 0), () => door.PlayersOnly = true));
            VoidGunsApi.Clear();
            door.PlayersOnly = false;

            Open(P(0, 0, 0));
            World.MoveTo(at + door.transform.forward);
            // From closed, the collider still blocks for 18 frames after the player arrives and
            // turns off on the 19th.
            for (int i = 0; i < 18; i++) Host.Frame();
            Assert.True(door.GetComponent<BoxCollider>().enabled);
            Host.Frame();
            Assert.False(door.GetComponent<BoxCollider>().enabled);
        }

        [Fact]
        public void DefendersWakeNearPlayersAndGoWithTheHive()
        {
            // Two defenders in each room, a patrol in every hall, at amount 1.
            Set(Plugin.RoomMin, 2);
            Set(Plugin.RoomMax, 2);
            Set(Plugin.HallChance, 1f);
            Set(Plugin.Amount, 1f);
            Build();
            Host.Run(1f);
            HiveTurretSpots spots = root.GetComponentInChildren<HiveTurretSpots>();
            // Before anyone is near, the only spawns are turrets, at the positions HiveTurretSpots
            // lists.
            Assert.Equal(spots.Local.Select(s => spots.transform.TransformPoint(s.pos)),
                VoidGunsApi.Spawned.Where(e => e.Kind == "turret").Select(e => e.Position));
            Assert.Equal(Plugin.Turrets.Value, VoidGunsApi.Spawned.Count);

            // Inside room placement 4, close to the floor.
            Vector3 at = P(-2, 0, 2, 0.3f);
            World.MoveTo(at);
            Host.Run(1f);
            Transform room = Piece(4);
            List<Enemy> defenders = In(room);
            Assert.Equal(2, defenders.Count);
            // The two defenders stand at least 2.6 m apart and at least 1.6 m horizontally from
            // the relay.
            Assert.True(Vector3.Distance(defenders[0].Position, defenders[1].Position) >= 2.6f);
            Vector3 relay = room.Find("PowerRelay").position;
            Assert.All(defenders, e => Assert.True(Flat(e.Position, relay) >= 1.6f));
            // Room placement 7 has not woken.
            Assert.Empty(In(Piece(7)));
            int patrols = 0;
            // Index 0, rooms and ladder pieces are skipped; each other hall holds one leaper or
            // sentry if it is on the player's deck with a cell within WakeRange horizontally, and
            // none otherwise.
            for (int i = 1; i < root.Find("Pieces").childCount; i++)
            {
                Transform hall = Piece(i);
                if (hall.name.StartsWith("Room_") || hall.name.Contains("Ladder")) continue;
                bool near = Mathf.Abs(hall.position.y - at.y) < 2f && KitCatalog.Get(hall.name).cells.Any(c =>
                    Flat(hall.TransformPoint(new Vector3(c[0] * 8f, 0f, c[1] * 8f)), at) < Plugin.WakeRange.Value);
                List<Enemy> here = In(hall);
                Assert.Equal(near ? 1 : 0, here.Count);
                Assert.All(here, e => Assert.Contains(e.Kind, new[] { "leaper", "sentry" }));
                patrols += here.Count;
            }
            Assert.True(patrols > 0);
            // No warden exists before anyone reaches the core.
            Assert.Equal(-1, VoidGunsApi.Find("warden"));

            Session.Chat("/breach tp core");
            Host.Run(1f);
            Transform core = Piece(27);
            var cells = KitCatalog.Get(core.name).cells;
            // The warden stands at the mean of the core's cell centres, 0.3 m up: cells (0,0) and
            // (1,0) give local (4, 0.3, 0).
            Vector3 centre = new Vector3(cells.Average(c => c[0] * 8f), 0.3f, cells.Average(c => c[1] * 8f));
            Enemy warden = VoidGunsApi.Spawned.Single(e => e.Kind == "warden");
            Assert.True(Vector3.Distance(core.TransformPoint(centre), warden.Position) < 0.01f);
            Assert.Equal(Plugin.Turrets.Value, VoidGunsApi.Spawned.Count(e => e.Kind == "turret"));

            // An enemy spawned outside the hive survives the clear, while every hive spawn,
            // turrets included, is removed.
            int foreign = VoidGunsApi.Spawn("leaper", Vector3.zero, Quaternion.identity);
            Session.Chat("/breach clear");
            Host.Frame();
            Assert.Equal(new[] { foreign }, VoidGunsApi.Spawned.Select(e => e.Id));
        }

        [Fact]
        public void RoomMinAboveRoomMaxPlansRoomMinInEveryRoom()
        {
            // With RoomMin above RoomMax, RoomMin is used; a hall chance of 0 plans no patrols.
            Set(Plugin.RoomMin, 5);
            Set(Plugin.RoomMax, 1);
            Set(Plugin.HallChance, 0f);
            Set(Plugin.Amount, 1f);
            string log = Session.Logged(() => Build());
            Assert.Contains($"hive {Seed}: 11 defenders in 3 zones", log);     // two combat rooms of 5 and the Warden
            World.MoveTo(P(-2, 0, 2, 0.3f));
            Host.Run(1f);
            Assert.Equal(5, In(Piece(4)).Count);
        }

        [Fact]
        public void EnemiesScaleWithLivingPlayersAndAmount()
        {
            Set(Plugin.RoomMin, 1);
            Set(Plugin.RoomMax, 1);
            Set(Plugin.HallChance, 0f);
            Set(Plugin.PerExtraPlayer, 1f);
            Set(Plugin.Amount, 1.5f);
            Set(Plugin.WaveSize, 2);
            // A second player object raises the player count used for scaling.
            var other = new GameObject("OtherPlayer").AddComponent<CG.Game.Player.Player>();
            undo.Add(() => UnityEngine.Object.Destroy(other.gameObject));
            Build();
            Host.Run(0.6f);
            World.MoveTo(P(-2, 0, 2, 0.3f));
            Host.Run(1f);
            Assert.Equal(3, In(Piece(4)).Count);                        // 1 × (1 + 1 × 1) × 1.5
            Assert.Contains("a wave of 6 answers", Session.Logged(() => Power.Apply(2)));   // 2 × 2 × 1.5

            // Killing that player and doubling Amount leaves one living player for the next room's
            // count.
            other.Health.HealthValue = 0f;
            Set(Plugin.Amount, 2f);
            Host.Run(0.6f);
            // The cell at P(2, 0, 2) belongs to room placement 7, which has not woken yet.
            World.MoveTo(P(2, 0, 2, 0.3f));
            Host.Run(1f);
            Assert.Equal(2, In(Piece(7)).Count);                        // one living player: 1 × 1 × 2
        }

        [Fact]
        public void TheRelayMaskChangesOnlyWhatItChanges()
        {
            Build();
            Host.Run(1f);
            HiveDoor core = Piece(27).GetComponentInChildren<HiveDoor>();
            HiveDoor airlock = HiveBuilder.FirstPiece(root.gameObject).GetComponentInChildren<HiveDoor>();
            // Every bit set: the breach and relays 0 and 1.
            int all = (1 << HivePower.BreachBit) | 3;
            string log = Session.Logged(() => Power.Apply(all));
            // Each newly set relay bit sends a wave, so this single call logs two.
            Assert.Equal(2, log.Split("answers the restored relay").Length - 1);
            Assert.Contains("the core is unsealed", log);
            Assert.False(core.Sealed);
            int enemies = VoidGunsApi.Spawned.Count;
            // Applying the same mask again logs nothing and spawns no one.
            Assert.Equal("", Session.Logged(() => Power.Apply(all)));
            Assert.Equal(enemies, VoidGunsApi.Spawned.Count);

            // Clearing relay 0 reseals the core and leaves one relay on.
            Power.Apply((1 << HivePower.BreachBit) | 2);
            Assert.True(core.Sealed);
            Assert.Equal(1, Power.OnCount);
            // Mask 0 clears the relays, but the hive still reports breached and the airlock stays
            // open.
            Power.Apply(0);
            Assert.True(Power.Breached);
            Assert.False(airlock.Sealed);
            Assert.Equal(0, Power.OnCount);
        }

        [Fact]
        public void ContainmentAndRoutingAnswerForTheHiveWhileItStands()
        {
            Build();
            // A cell of room placement 4 is inside and P(1, 0, 2) is not, while a point 201 m from
            // the centre gets no answer at all.
            Assert.True(VoidGunsApi.Inside(P(-2, 0, 2)));
            Assert.False(VoidGunsApi.Inside(P(1, 0, 2)));
            Assert.Null(VoidGunsApi.Inside(root.Find("Pieces").position + new Vector3(0f, 0f, 201f)));
            Vector3 from = P(-1, 0, 1), to = P(-3, 0, 1), inside = P(-2, 0, 2);
            // The next step from (-1, 0, 1) towards (-3, 0, 1) is the centre of cell (-2, 0, 1), 1
            // m above its floor.
            Vector3? step = VoidGunsApi.Route(from, to);
            Assert.True(step.HasValue && Vector3.Distance(step.Value, P(-2, 0, 1)) < 0.01f);

            Session.Chat("/breach clear");
            Host.Frame();
            // Once cleared, both queries return null, even for a point that was inside.
            Assert.Null(VoidGunsApi.Inside(inside));
            Assert.Null(VoidGunsApi.Route(from, to));
        }

        [Fact]
        public void ContainmentFollowsDecksWallsAndCorners()
        {
            Build();
            Vector3 centre = root.Find("Pieces").position;
            // Within 199 m the hive answers, here false.
            Assert.False(VoidGunsApi.Inside(centre + new Vector3(0f, 0f, 199f)));
            // 7 m up is still inside deck 0's cell, but the same cell on deck 1 is not.
            Assert.True(VoidGunsApi.Inside(P(-2, 0, 2, 7f)));
            Assert.False(VoidGunsApi.Inside(P(-2, 1, 2)));
            Assert.True(VoidGunsApi.Inside(P(0, 1, 4)));
            // a hall end with nothing either side: its wall is narrow at the floor, wide at mid height
            Assert.True(VoidGunsApi.Inside(P(0.31f, 0, 4, 0.2f)));
            // At 0.2 m height, 0.31 of a cell (2.48 m) past the hall end is inside and 0.44 (3.52
            // m) is not; at 3 m height 0.49 (3.92 m) is still inside.
            Assert.False(VoidGunsApi.Inside(P(0.44f, 0, 4, 0.2f)));
            Assert.True(VoidGunsApi.Inside(P(0.49f, 0, 4, 3f)));
            // past the wall towards a placed cell
            Assert.True(VoidGunsApi.Inside(P(0.44f, 0, 1, 0.2f)));
            // corners: inside only amid three cells of the same piece
            Assert.True(VoidGunsApi.Inside(P(-2f + 0.44f, 0, 2f + 0.44f, 0.2f)));
            // Cells (-1, 2), (0, 2) and their diagonals are not three cells of one piece, so this
            // corner point is outside.
            Assert.False(VoidGunsApi.Inside(P(-1f + 0.44f, 0, 2f + 0.44f, 0.2f)));
        }

        [Fact]
        public void RoutingStaysOnLinkedCellsOfOneDeck()
        {
            Build();
            Vector3? step = VoidGunsApi.Route(P(1, 0, 1), P(1, 0, 3, 2f));
            // Cell (1, 0, 2) is empty, so the step goes to (2, 0, 1).
            Assert.True(step.HasValue && Vector3.Distance(step.Value, P(2, 0, 1)) < 0.01f);   // round the empty cell between
            // The remaining pairs give null: another deck, a point in the start's own cell, and
            // two same-deck pairs the test expects to have no route.
            Assert.Null(VoidGunsApi.Route(P(0, 0, 3), P(0, 1, 3)));
            Assert.Null(VoidGunsApi.Route(P(-2, 0, 2), P(-2.2f, 0, 2.2f)));
            Assert.Null(VoidGunsApi.Route(P(-1, 0, 1), P(-2, 0, 1)));
            Assert.Null(VoidGunsApi.Route(P(0, 0, 0), P(-3, 0, 0)));
        }

        [Fact]
        public void HiveRoomsGetTheShipsBestAir()
        {
            Atmosphere ship = World.Ship.GetComponent<Atmosphere>();
            // The ship's room atmospheres are copied so the undo can restore them.
            var saved = Enumerable.Range(0, ship.RoomAtmospheres.Count).Select(i => (ship.RoomAtmospheres.GetKeyAt(i), ship.RoomAtmospheres.GetElementAt(i))).ToList();
            Room vacuum = new GameObject("Vacuum").AddComponent<Room>(), lab = new GameObject("Lab").AddComponent<Room>();
            // The vacuum room has more oxygen but zero pressure and is in space; it must not be
            // chosen.
            vacuum.InSpace = true;
            undo.Add(() =>
            {
                // The undo rebuilds the dictionary and clears InSpace on the saved rooms that the
                // test set in space.
                ship.RoomAtmospheres.Clear();
                foreach (var (room, air) in saved) { room.InSpace = false; ship.RoomAtmospheres.Add(room, air); }
                UnityEngine.Object.Destroy(vacuum.gameObject);
                UnityEngine.Object.Destroy(lab.gameObject);
            });
            ship.RoomAtmospheres.Add(vacuum, new AtmosphereValues { Oxygen = 1.5f, Pressure = 0f, Temperature = -100f });
            var best = new AtmosphereValues { Oxygen = 0.99f, Pressure = 1.02f, Temperature = 19f };
            ship.RoomAtmospheres.Add(lab, best);

            // Every RoomCollection in the hive must hold one atmosphere entry per room equal to
            // expected, or no Atmosphere at all when expected is null; the player's tracked oxygen
            // then reads expected's oxygen, or 0.
            void Check(AtmosphereValues? expected)
            {
                foreach (RoomCollection rooms in root.GetComponentsInChildren<RoomCollection>())
                {
                    Atmosphere air = rooms.GetComponent<Atmosphere>();
                    if (expected == null) { Assert.Null(air); continue; }
                    Assert.Equal(rooms.Rooms.Length, air.RoomAtmospheres.Count);
                    Assert.All(rooms.Rooms, r => Assert.True(air.RoomAtmospheres.TryGetValue(r, out var v) && v.Equals(expected.Value)));
                }
                Session.Chat("/breach tp");
                Host.Frame();
                Assert.Equal(expected?.Oxygen ?? 0f, World.Player.Locomotion.AtmosphereTracker.AtmosphereData.Oxygen);
            }

            Build();
            Check(best);
            // With every ship room in space, no room is left to copy, and the hive falls back to
            // the defaults of oxygen 1, pressure 1 and 20 degrees.
            foreach (var (room, _) in saved) room.InSpace = true;
            lab.InSpace = true;
            Assert.Contains("hive air from defaults", Session.Logged(() => Build()));
            Check(new AtmosphereValues { Oxygen = 1f, Pressure = 1f, Temperature = 20f });
            // With Breathable off, the hive gets no atmosphere.
            Set(Plugin.Breathable, false);
            Build();
            Check(null);
        }
    }
}
