/*
 * Tests the hive itself through the /breach chat commands and the layout and building code behind
 * them. /breach test builds the generated or hand-made hive 150 m ahead; tp, info, clear and
 * warden act on it, and HiveLayout.Generate, Placement.Validate and HiveBuilder.Build are checked
 * directly. Most tests read the built hive back after Host.Frame, because replaced hives are
 * destroyed only at the end of a frame. Config values, catalog entries, reflected statics and the
 * plugin folder are changed only inside try blocks that put them back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CG.Game.Player;
using Example;
using Gameplay.Atmosphere;
using Gameplay.SpacePlatforms;
using UnityEngine;
using VoidBreach.Hive;
using VoidGuns;
using Xunit;

namespace VoidBreach.Tests
{
    public class HiveTests
    {
        /// <summary>
        /// The reply tail for commands given while no hive exists.
        /// </summary>
        private const string NoHive = "no hive: \"/breach test\" first, or go to a HOLLOW Hive sector";

        public HiveTests() => Session.Reset();

        // The test hive standing once this frame's destroys are done, or null.
        private static Transform Hive()
        {
            // Unity destroys objects at the end of a frame, so a hive replaced or cleared this
            // frame would otherwise still be found.
            Host.Frame();
            // SingleOrDefault throws if two test hives stand at once.
            return Object.FindObjectsOfType<Transform>().SingleOrDefault(t => t.name == "VoidBreach_TestHive");
        }

        /// <summary>
        /// One string per piece (name, local position, rotation), so two builds can be compared in
        /// order.
        /// </summary>
        private static List<string> Pieces(Transform hive) =>
            hive.Find("Pieces").Cast<Transform>().Select(p => $"{p.name} {p.localPosition} {p.localRotation.eulerAngles}").ToList();

        /// <summary>
        /// Includes inactive children.
        /// </summary>
        private static int Count(Transform under, string name) =>
            under.GetComponentsInChildren<Transform>(true).Count(t => t.name == name);

        private static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"expected {expected}, got {actual}");

        /// <summary>
        /// int.Parse throws if the reply has no "hive seed N:" part.
        /// </summary>
        private static int Seed(string reply) => int.Parse(Regex.Match(reply, @"hive seed (\d+):").Groups[1].Value);

        [Fact]
        public void TestBuildsTheGeneratedHiveAheadFurnished()
        {
            string reply = Session.Chat("/breach test 42");
            // Generating again with the same seed gives the layout the build used, for comparison.
            HiveLayout layout = HiveLayout.Generate(42);
            Assert.Equal($"/breach test: hive {layout.Summary()}, built 150 m ahead; \"/breach tp\" to go inside, " +
                         "\"/breach tp out\" to the airlock tunnel", reply);
            Transform hive = Hive();
            Near(World.Player.transform.position + Vector3.forward * 150f, hive.position);
            // Pieces are built in the order of the layout's placements.
            Assert.Equal(layout.Placements.Select(p => p.Piece.name), hive.Find("Pieces").Cast<Transform>().Select(p => p.name));
            Assert.NotNull(hive.Find("Hull/Tunnel"));
            Assert.Equal(Plugin.Turrets.Value, hive.GetComponentInChildren<HiveTurretSpots>().Local.Count);
            Assert.Equal(Plugin.Turrets.Value, Count(hive, "TurretPylon"));
            Assert.Equal(layout.RelayPlacements.Count, Count(hive, "PowerRelay"));
            Assert.NotNull(hive.Find("BreachPanel"));
            // VoidGunsApi reports the point one metre above the hive's origin as inside it.
            Assert.True(VoidGunsApi.Inside(hive.TransformPoint(new Vector3(0f, 1f, 0f))));
            Assert.NotNull(hive.GetComponent<HiveEnemies>());
            Assert.NotNull(hive.GetComponent<HiveArena>());
            Transform rack = HiveBuilder.FirstPiece(hive.gameObject).Find("JetpackRack/JetpackRack_Copy");
            Assert.NotNull(rack.GetComponent<HiveRack>());

            List<string> first = Pieces(hive);
            // Building seed 42 again replaces the hive (Hive uses Single) with the same reply and
            // the same pieces.
            Assert.Equal(reply, Session.Chat("/breach test 42"));
            Assert.Equal(first, Pieces(Hive()));

            // A non-numeric argument picks a random seed from 1 to 99999; the two calls here must
            // get different ones.
            int a = Seed(Session.Chat("/breach test abc")), b = Seed(Session.Chat("/breach test abc"));
            Assert.InRange(a, 1, 99999);
            Assert.NotEqual(a, b);

            int decks = Plugin.Decks.Value, relays = Plugin.Relays.Value, zeroG = Plugin.ZeroGSize.Value;
            try
            {
                Plugin.Decks.Value = 2;
                Plugin.Relays.Value = 1;
                Plugin.ZeroGSize.Value = 0;
                reply = Session.Chat("/breach test 42");
                // Two decks, one relay and a zero-g size of 0 show up in the summary, and only one
                // relay is built.
                Assert.Matches(@"cells per deck \d+/\d+, .*relays on decks \d, no zero-g section", reply);
                Assert.Equal(1, Count(Hive(), "PowerRelay"));
                // the middle lighting band of two decks breaks for the doorway too
                Transform wall = Hive().Find("Hull/Wall");
                // Adding the wall's local x measures each vertex from the hive's centre line: no
                // band vertex may lie within the tunnel's half width on the front side below 8.5.
                Assert.DoesNotContain(wall.Find("Bands").GetComponent<MeshFilter>().sharedMesh.vertices,
                    v => Mathf.Abs(v.x + wall.localPosition.x) < HiveHull.TunnelHalfWidth && v.z < 0f && v.y < 8.5f);
            }
            finally
            {
                Plugin.Decks.Value = decks;
                Plugin.Relays.Value = relays;
                Plugin.ZeroGSize.Value = zeroG;
            }
        }

        [Fact]
        public void TestBasicBuildsTheHandMadeHiveWithItsRack()
        {
            string reply = Session.Chat("/breach test basic");
            Assert.StartsWith("/breach test: the basic test hive, built 150 m ahead", reply);
            Transform hive = Hive();
            Assert.Equal(TestHive.Layout().Select(p => p.Piece.name), hive.Find("Pieces").Cast<Transform>().Select(p => p.name));
            // The hand-made hive has no hull.
            Assert.Null(hive.Find("Hull"));
            Transform rack = HiveBuilder.FirstPiece(hive.gameObject).Find("JetpackRack/JetpackRack_Copy");
            Assert.NotNull(rack.GetComponent<HiveRack>());

            // a piece listed without cells is built without its room, shell and lights
            KitCatalog.PieceDef end = KitCatalog.Get("Hall_End");
            List<int[]> cells = end.cells;
            end.cells = null;
            // The catalog entry is shared, so its cells go back even if the build throws.
            try { Assert.StartsWith("/breach test: the basic test hive", Session.Chat("/breach test basic")); }
            finally { end.cells = cells; }
        }

        [Fact]
        public void TpMovesThePlayerIntoTheHiveOutToTheTunnelAndIntoTheCore()
        {
            var ship = World.Ship.GetComponent<MovingSpacePlatform>();
            Vector3 start = World.Player.transform.position;
            Assert.Equal("/breach tp: " + NoHive, Session.Chat("/breach tp"));
            // Without a hive, tp moves no one and the player stays among the ship's characters.
            Near(start, World.Player.transform.position);
            Assert.Contains((Player)World.Player, ship.Characters);

            Session.Chat("/breach test 42");
            Transform hive = Hive();
            Assert.Equal("/breach tp: inside the entrance", Session.Chat("/breach tp"));
            // Inside the entrance, 0.3 up and 1 back from the hive's origin, and no longer counted
            // on the ship.
            Near(hive.TransformPoint(new Vector3(0f, 0.3f, -1f)), World.Player.transform.position);
            Assert.DoesNotContain((Player)World.Player, ship.Characters);
            Assert.Equal("/breach tp: at the airlock tunnel", Session.Chat("/breach tp out"));
            Near(HiveHull.TunnelMouth(hive), World.Player.transform.position);
            Assert.Equal("/breach tp: inside the core's door", Session.Chat("/breach tp core"));
            // The core is the piece at the layout's CorePlacement index for the same seed.
            Transform core = hive.Find("Pieces").GetChild(HiveLayout.Generate(42).CorePlacement);
            Near(core.TransformPoint(new Vector3(0f, 0.3f, 0f)), World.Player.transform.position);

            Session.Chat("/breach test basic");
            // Lets the generated hive's destroy finish before the basic hive is checked.
            Host.Frame();
            Vector3 there = World.Player.transform.position;
            Assert.Equal("/breach tp: this hive has no airlock tunnel", Session.Chat("/breach tp out"));
            Assert.Equal("/breach tp: this hive has no core", Session.Chat("/breach tp core"));
            // With no tunnel or core, tp replies so and leaves the player where it was.
            Near(there, World.Player.transform.position);
        }

        [Fact]
        public void InfoTellsWhereThePlayerIsAndEachChangeIsLogged()
        {
            // The exact info line aboard the ship.
            Assert.Equal("/breach info: in room Bridge, platform PlayerShip, gravity on, oxygen 0.96, 21°", Session.Chat("/breach info"));
            Session.Chat("/breach test 42");
            Host.Frame();
            const string inside = "in hive room in Rooms, platform the hive, gravity on, oxygen 0.96, 21°";
            string log = Session.Logged(() => { Session.Chat("/breach tp"); Host.Run(0.5f); });
            // Entering the hive logs exactly one "you are" line.
            Assert.Equal("[Info   : Void Breach] Void Breach: you are " + inside, Assert.Single(log.Split('\n'), l => l.Contains("you are")));
            Assert.Equal("/breach info: " + inside, Session.Chat("/breach info"));
            log = Session.Logged(() => { Session.Chat("/breach tp out"); Host.Run(0.5f); });
            // In the tunnel the player is in no room and has no platform or gravity.
            Assert.Contains("Void Breach: you are in no room, platform none, gravity off", log);

            bool breathable = Plugin.Breathable.Value;
            try
            {
                Plugin.Breathable.Value = false;
                Session.Chat("/breach test 42");
                Host.Frame();
                Session.Chat("/breach tp");
                Host.Frame();
                // With Breathable off, a rebuilt hive has no oxygen and 0°.
                Assert.Equal("/breach info: in hive room in Rooms, platform the hive, gravity on, oxygen 0, 0°", Session.Chat("/breach info"));
            }
            finally { Plugin.Breathable.Value = breathable; }
        }

        [Fact]
        public void ClearRemovesTheHiveAndLeavingTheSectorDoesToo()
        {
            Session.Chat("/breach test 42");
            // A second of frames lets the hive spawn its enemies.
            Host.Run(1f);
            Vector3 entrance = Hive().TransformPoint(new Vector3(0f, 1f, 0f));
            Assert.True(VoidGunsApi.Inside(entrance));
            Assert.NotEmpty(VoidGunsApi.Spawned);
            Assert.Equal("/breach clear: test hive removed", Session.Chat("/breach clear"));
            Assert.Null(Hive());
            Assert.Empty(VoidGunsApi.Spawned);
            // Clearing removes the enemies and the hive's interior, so the entrance no longer
            // counts as inside.
            Assert.Null(VoidGunsApi.Inside(entrance));
            Assert.Equal("/breach clear: no test hive", Session.Chat("/breach clear"));

            Session.Chat("/breach test 42");
            Host.Frame();
            World.Ship.Sector = World.NewSector();
            // Leaving the sector removes the test hive on the next frame and logs it.
            Assert.Contains("Void Breach: the test hive was removed (left its sector)", Session.Logged(() => Host.Frame()));
            Assert.Null(Hive());
            Assert.Equal("/breach tp: " + NoHive, Session.Chat("/breach tp"));
        }

        [Fact]
        public void WardenSpawnsInTheCoreAndItsHealthIsSetByTheHostOnly()
        {
            // Asking for the Warden without a generated hive fails.
            Assert.Equal("/breach warden: no generated hive: \"/breach test\" first, or go to a HOLLOW Hive sector", Session.Chat("/breach warden"));
            Session.Chat("/breach test 42");
            Transform hive = Hive();
            // Setting health before the Warden exists fails.
            Assert.Equal("/breach warden: no Warden: \"/breach warden\" first", Session.Chat("/breach warden hp 20"));
            Assert.Equal("/breach warden: the Warden is in the core (\"/breach tp core\" to go there)", Session.Chat("/breach warden"));
            Enemy warden = Assert.Single(VoidGunsApi.Spawned, e => e.Kind == "warden");
            Transform core = hive.Find("Pieces").GetChild(HiveLayout.Generate(42).CorePlacement);
            // The Warden stands 8 back from the core's origin, 0.3 up.
            Near(core.TransformPoint(new Vector3(0f, 0.3f, -8f)), warden.Position);

            Assert.Equal("/breach warden: the Warden is at 20% (600 of 3000)", Session.Chat("/breach warden hp 20"));
            Assert.Equal(600f, warden.Health);
            // 0% is raised to 1% (30 of 3000); 150% is capped at 100%.
            Assert.Equal("/breach warden: the Warden is at 1% (30 of 3000)", Session.Chat("/breach warden hp 0"));
            Assert.Equal("/breach warden: the Warden is at 100% (3000 of 3000)", Session.Chat("/breach warden hp 150%"));

            try
            {
                Photon.Pun.PhotonNetwork.InRoom = true;
                Photon.Pun.PhotonNetwork.IsMasterClient = false;
                // A client in a room may neither set the health nor spawn a Warden: health stays
                // 3000 and one Warden remains.
                Assert.Equal("/breach warden: only the host can set the Warden's health", Session.Chat("/breach warden hp 20"));
                Assert.Equal(3000f, warden.Health);
                Assert.Equal("/breach warden: only the host can spawn the Warden", Session.Chat("/breach warden"));
                Assert.Single(VoidGunsApi.Spawned, e => e.Kind == "warden");
            }
            finally { Photon.Pun.PhotonNetwork.InRoom = false; }

            Session.Chat("/breach test basic");
            // The basic hive is not generated, so it has no Warden.
            Assert.StartsWith("/breach warden: no generated hive", Session.Chat("/breach warden"));
        }

        [Fact]
        public void WithoutTheKitNoHiveIsBuiltOrTouched()
        {
            Session.Chat("/breach test 42");
            Transform hive = Hive();
            int built = hive.Find("Pieces").childCount;
            // Nulling the cached manifest and pointing PluginDir at an empty folder makes the kit
            // load again and fail.
            FieldInfo manifest = typeof(KitCatalog).GetField("manifest", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = manifest.GetValue(null);
            string dir = Plugin.PluginDir, empty = Directory.CreateTempSubdirectory().FullName;
            try
            {
                manifest.SetValue(null, null);
                Plugin.PluginDir = empty;
                string reply = null;
                string log = Session.Logged(() => reply = Session.Chat("/breach test 7"));
                Assert.Equal("/breach test: the kit isn't installed (Kit\\kit.json next to the DLL)", reply);
                Assert.Contains("Void Breach: the kit isn't there", log);
                // The standing hive is kept untouched: same object, same piece count.
                Assert.Same(hive, Hive());
                Assert.Equal(built, hive.Find("Pieces").childCount);
            }
            finally
            {
                manifest.SetValue(null, saved);
                Plugin.PluginDir = dir;
                // The folder was left empty, so Delete without recursion succeeds.
                Directory.Delete(empty);
            }
        }

        [Fact]
        public void ValidateReportsDoorMismatchesDoubledCellsAndOpeningsIntoSpace()
        {
            // Strips carriage returns so the expected strings can use \n on any platform.
            string Check(params Placement[] layout) => Placement.Validate(layout.ToList()).Replace("\r", "");
            var facing = new[] { new Placement("Room_Small", 0, 0), new Placement("Room_Small", 0, 1, 2) };
            // Two matching facing pairs validate with no errors: the empty string.
            Assert.Equal("", Check(facing.Concat(new[] { new Placement("Room_Small", 0, 0, 0, 1), new Placement("Room_Small", 0, 1, 2, 1) }).ToArray()));
            // A mismatched join is reported once from each side.
            Assert.Equal("cell (0, 0, 0) +z: a door frame meets a plain opening\ncell (0, 0, 1) -z: a door frame meets a plain opening\n",
                Check(new Placement("Room_Small", 0, 0), new Placement("Hall_End", 0, 1, 2)));
            Assert.Equal("Hall_End and Room_Small both fill cell (0, 0, 0)\n",
                Check(facing.Append(new Placement("Hall_End", 0, 0)).ToArray()));
            // A lone room's open side is reported as opening into space.
            Assert.Equal("cell (0, 0, 0) opens +z into space\n", Check(new Placement("Room_Small", 0, 0)));
            Assert.Equal("cell (0, 0, 0) opens +z into a wall of Hall_End\ncell (0, 0, 1) opens +x into space\n",
                Check(new Placement("Room_Small", 0, 0), new Placement("Hall_End", 0, 1, 1)));

            var entrance = new List<Placement> { new Placement("Hall_Door_End", 0, 0), new Placement("Hall_End", 0, 1, 2) };
            Assert.Equal("cell (0, 0, 0) opens -z into space\n", Placement.Validate(entrance).Replace("\r", ""));
            // Passing HiveLayout.Exterior allows the entrance's outward opening, so the same list
            // then validates clean.
            Assert.Equal("", Placement.Validate(entrance, HiveLayout.Exterior));
        }

        [Fact]
        public void GenerateGivesACompleteValidLayoutForEachSeedAndTheSameOneAgain()
        {
            // Seeds 1 to 20 must each give a complete layout that validates against the exterior.
            for (int seed = 1; seed <= 20; seed++)
            {
                HiveLayout layout = HiveLayout.Generate(seed);
                Assert.True(layout.Complete, layout.Summary());
                Assert.Equal("", Placement.Validate(layout.Placements, HiveLayout.Exterior));
                Assert.Equal(Plugin.Relays.Value, layout.RelayPlacements.Count);
                Assert.InRange(layout.ZeroGPlacements.Count, 1, Plugin.ZeroGSize.Value);
                Assert.Equal(HiveLayout.EntranceName, layout.Placements[0].Piece.name);
                HiveLayout again = HiveLayout.Generate(seed);
                // Generating the same seed again gives identical placements, zero-g pieces and
                // relays.
                Assert.Equal(layout.Placements.Select(p => (p.Piece.name, p.Cell, p.Turns, p.Deck)),
                    again.Placements.Select(p => (p.Piece.name, p.Cell, p.Turns, p.Deck)));
                Assert.Equal(layout.ZeroGPlacements, again.ZeroGPlacements);
                Assert.Equal(layout.RelayPlacements, again.RelayPlacements);
            }
        }

        [Fact]
        public void BuildPutsRoomsShaftsAndZeroGPiecesOnTheirOwnPlatforms()
        {
            var layout = new List<Placement>
            {
                new Placement("Hall_NoLight", 0, 0), new Placement("Hall_Ladder_UP", 0, 1),
                new Placement("Hall_Ladder_Down", 0, 1, 0, 1), new Placement("Hall_Light", 0, 2)
            };
            // The last argument lists placement 3, the Hall_Light, as the zero-g section; the 90
            // turns the whole build a quarter.
            GameObject root = HiveBuilder.Build("BuilderTest", layout, new Vector3(400f, 0f, 0f), 90f, new[] { 3 });
            try
            {
                Transform pieces = root.transform.Find("Pieces");
                RoomCollection deck = root.GetComponent<RoomCollection>();
                Assert.Same(pieces, deck.RoomCollectionParent);
                Assert.Equal(9, deck.Rooms.Length);
                // No deck room lies in the zero-g piece.
                Assert.All(deck.Rooms, r => Assert.False(r.transform.IsChildOf(pieces.GetChild(3))));
                // the ship is turned a quarter, so each room's world bounds are too
                FieldInfo bounds = typeof(Room).GetField("_bounds", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.All(deck.Rooms, r =>
                {
                    Vector3 size = r.GetComponent<BoxCollider>().size;
                    // After the quarter turn, a room's world bounds are its collider size with x
                    // and z swapped.
                    Near(new Vector3(size.z, size.y, size.x), ((Bounds)bounds.GetValue(r)).size);
                });
                RoomCollection shafts = root.transform.Find("Shafts").GetComponent<RoomCollection>();
                Assert.Single(shafts.Rooms);
                RoomCollection damaged = root.transform.Find("Damaged").GetComponent<RoomCollection>();
                Assert.True(Assert.Single(damaged.Rooms).transform.IsChildOf(root.transform.Find("Damaged/Rooms_Hall_Light")));

                (SpacePlatform platform, bool gravity) At(Vector3 local)
                {
                    World.MoveTo(root.transform.TransformPoint(local));
                    Host.Frame();
                    return (World.Player.ZonedPlatform, World.Player.Locomotion.UseGravity);
                }
                Assert.Equal((deck.ConnectedSpacePlatform, true), At(new Vector3(0f, 1f, 0f)));
                Assert.Equal((deck.ConnectedSpacePlatform, true), At(new Vector3(0f, 9f, 11f)));
                // The shaft and the zero-g piece are separate platforms without gravity.
                Assert.Equal((shafts.ConnectedSpacePlatform, false), At(new Vector3(0f, 1f, 8f)));
                Assert.Equal((damaged.ConnectedSpacePlatform, false), At(new Vector3(0f, 1f, 16f)));
                root.GetComponentInChildren<HiveGravity>().Restore();
                // After Restore, the zero-g piece has gravity again.
                Assert.Equal((damaged.ConnectedSpacePlatform, true), At(new Vector3(0f, 1f, 16f)));
            }
            finally { Object.Destroy(root); }
        }

        [Fact]
        public void HollowStyleColoursTheWallsScreensGlassAndCapLights()
        {
            bool hollow = Plugin.HollowStyle.Value;
            try
            {
                // The style is applied while building, so the hive is rebuilt for each setting.
                foreach (bool on in new[] { false, true })
                {
                    Plugin.HollowStyle.Value = on;
                    Session.Chat("/breach test 42");
                    Transform hive = Hive();
                    Material[] room = hive.Find("Pieces").Cast<Transform>().First(p => p.name.StartsWith("Room_")).GetComponent<MeshRenderer>().sharedMaterials;
                    Material capLights = hive.Find("Hull/TopCap").GetComponent<MeshRenderer>().sharedMaterials[1];
                    Color glow = Plugin.GlowColor.Value;
                    // Material 0 is the wall, 1 the screens and 2 the glass. Each takes a HOLLOW
                    // colour when the style is on and a fixed colour when it is off.
                    Assert.Equal(on ? Plugin.HullTint.Value : Color.white, room[0].GetColor("_BaseColor"));
                    Assert.Equal(on ? glow * Plugin.ScreenGlow.Value : Color.white, room[1].GetColor("_UnlitColor"));
                    Assert.Equal(on ? glow * 0.08f : new Color(0.12f, 0.16f, 0.2f), room[2].GetColor("_UnlitColor"));
                    Assert.Equal((on ? glow : new Color(1f, 0.95f, 0.85f)) * 1.5f, capLights.GetColor("_UnlitColor"));
                }
            }
            finally
            {
                Plugin.HollowStyle.Value = hollow;
                // Clearing removes the last hive this test built.
                Session.Chat("/breach clear");
            }
        }
    }
}
