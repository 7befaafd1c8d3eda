/*
 * Checks how the plugin's hive fits into the game's own systems: the extra swimming force in zero
 * g, the audio snapshot's idea of space, the jetpack rack copied from the ship, the Void Drones
 * hand-off, and HDRP light units. Each test builds a hive through the /breach test chat command,
 * drives the player with World.MoveTo and Host frames, and reads game state directly or through
 * reflection. Anything changed on the ship, the config or static fields is restored in a finally
 * block, since Session.Reset runs only at the start of the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CG.Client.Audio;
using CG.Client.Ship.Interactions;
using CG.Game;
using CG.Game.Player;
using Example;
using Gameplay.SpacePlatforms;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using VoidBreach.Compat;
using VoidBreach.Hive;
using Xunit;
using Object = UnityEngine.Object;

namespace VoidBreach.Tests
{
    public class GameTests
    {
        private static readonly Vector3 Aboard = new Vector3(0f, 0.1f, 0f);

        /// <summary>
        /// xUnit constructs the class once per test, so every test starts from a reset session.
        /// </summary>
        public GameTests() => Session.Reset();

        private static Transform TestHive(string arg = "1234")
        {
            Assert.Contains("built", Session.Chat("/breach test " + arg));
            // Returns the last HivePower in HivePower.All, or null if the list is empty.
            return HivePower.All.Count > 0 ? HivePower.All.Last().transform : null;
        }

        /// <summary>
        /// Tolerance of 0.001, ten times tighter than HiveTests' own Near.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 0.001f, $"expected {expected}, got {actual}");

        [Fact]
        public void SwimmingInTheHiveGetsTheExtraZeroGForceOnlyForTheLocalPlayer()
        {
            var hive = TestHive();
            // The first box collider under Shafts, inactive ones included; its centre in world
            // space puts the player inside a shaft.
            var shaft = hive.Find("Shafts").GetComponentInChildren<BoxCollider>(true);
            World.MoveTo(shaft.transform.TransformPoint(shaft.center));
            Host.Frame();
            Assert.True(HiveMarker.Is(World.Player.ZonedPlatform));
            var locomotion = World.Player.Locomotion;
            var me = World.Player.transform;
            Vector3 Push(CustomCharacterLocomotion l, Vector3 input, bool frame = true)
            {
                l.SwimZeroGrav.ThrustInput = input;
                // Zeroing the force first means the returned value is only what this one push
                // added.
                l.ExternalForce = Vector3.zero;
                // With frame false only SwimZeroGrav.UpdatePosition runs, not the plugin's
                // per-frame extra force.
                if (frame) Host.Frame(); else l.SwimZeroGrav.UpdatePosition();
                l.SwimZeroGrav.ThrustInput = Vector3.zero;
                return l.ExternalForce;
            }

            // the game's 5 plus 5 × (SwimSpeed 4 − 1) ahead, 5 × (ShaftSwimSpeed 8 − 1) up, one normalisation
            Near(me.forward * 20f, Push(locomotion, new Vector3(0f, 0f, 1f)));
            // Input (0, 1, 1) has length √2 and is scaled to length 1, so both parts of (20 ahead,
            // 40 up) are divided by √2.
            Near((me.forward * 20f + me.up * 40f) / Mathf.Sqrt(2f), Push(locomotion, new Vector3(0f, 1f, 1f)));
            Near(Vector3.zero, Push(locomotion, Vector3.zero));

            // a jetpack wearer in the zero-g section flies and doesn't swim
            var damaged = hive.Find("Damaged").GetComponentInChildren<BoxCollider>(true);
            World.MoveTo(damaged.transform.TransformPoint(damaged.center));
            World.Player.HasJetpack = true;
            // With a jetpack in the zero-g section the push adds nothing; without one it is back
            // to 20.
            Near(Vector3.zero, Push(locomotion, new Vector3(0f, 0f, 1f)));
            World.Player.HasJetpack = false;
            Near(me.forward * 20f, Push(locomotion, new Vector3(0f, 0f, 1f)));

            var other = new GameObject("Crewmate").AddComponent<Player>();
            try
            {
                other.transform.position = me.position;
                other.Locomotion.UseGravity = false;
                // Another Player at the same spot without gravity gets nothing: the extra force is
                // only for the local player.
                Near(Vector3.zero, Push(other.Locomotion, new Vector3(0f, 0f, 1f)));
            }
            finally
            {
                Object.Destroy(other.gameObject);
            }

            Session.Chat("/breach tp");
            Host.Frame();
            Assert.True(locomotion.UseGravity);
            // Inside the entrance, gravity is on, and without a frame only the game's own 5
            // remains.
            Near(me.forward * 5f, Push(locomotion, new Vector3(0f, 0f, 1f), frame: false));

            var gravity = World.Ship.GetComponent<GravityController>();
            try
            {
                // Turning off the ship's gravity puts the player in zero g aboard. There it still
                // gets just the game's 5, since the extra force is only for the hive.
                gravity.SetGravityOverride(() => false);
                World.MoveTo(Aboard);
                Host.Frame();
                Near(me.forward * 5f, Push(locomotion, new Vector3(0f, 0f, 1f)));
            }
            finally
            {
                // Passing null removes the override again; the following frame applies that.
                gravity.SetGravityOverride(null);
                Host.Frame();
            }
        }

        [Fact]
        public void TheAudioSnapshotTakesAHivePlatformForNoneAndNotSpace()
        {
            var snapshot = Object.FindObjectOfType<SnapshotController>();
            var inSpace = snapshot.InSpaceParameterTrigger;
            var ship = World.Ship.GetComponent<MovingSpacePlatform>();
            var hive = TestHive();
            Session.Chat("/breach tp");
            Host.Frame();
            Assert.True(HiveMarker.Is(World.Player.ZonedPlatform));
            // Zoned in the hive, the snapshot has no current platform, yet the in-space parameter
            // stays 0.
            Assert.Null(snapshot.CurrentPlatform);
            Assert.Equal(0f, inSpace.Applied);

            // out on the hive's hull: standing on it, zoned on nothing
            World.MoveTo(new Vector3(-300f, 0.1f, 0f));
            Host.Frame();
            // Out on the hull, standing on the hive with no zoned platform still does not count as
            // space.
            World.Player.Locomotion.SetMovingPlatform(hive, true);
            Host.Frame();
            Assert.Equal(0f, inSpace.Applied);

            World.Player.Locomotion.SetMovingPlatform(null);
            Host.Frame();
            // Only with no moving platform at all does the parameter become 1.
            Assert.Equal(1f, inSpace.Applied);
            World.MoveTo(Aboard);
            Host.Frame();
            Assert.Same(ship, snapshot.CurrentPlatform);
            Assert.Equal(0f, inSpace.Applied);
        }

        [Fact]
        public void TheHiveRackIsAStrippedCopyOfTheShipsAndTogglesIt()
        {
            float yaw = Plugin.RackYaw.Value;
            var shipRack = World.Ship.transform.Find("JetpackRack");
            // Raising the ship rack's first child by 1 m checks that the copy is still placed by
            // where its renderers end up, not by the ship's layout.
            var frame = shipRack.GetChild(0);
            try
            {
                Plugin.RackYaw.Value = 90f;
                frame.localPosition = new Vector3(0f, 1f, 0f);
                TestHive("basic");
                var copy = Object.FindObjectsOfType<HiveRack>().Single().gameObject;
                // The copy has no JetpackEquipper and no PhotonView, so it is not networked and
                // does not drive the ship's rack.
                Assert.Empty(copy.GetComponentsInChildren<JetpackEquipper>(true));
                Assert.Empty(copy.GetComponentsInChildren<Photon.Pun.PhotonView>(true));
                var model = copy.transform.Find("Mount/Jetpack").gameObject;
                var shipModel = shipRack.Find("Mount/Jetpack").gameObject;
                // The copy has its own jetpack model; the ship's is a different object.
                Assert.NotSame(shipModel, model);

                // The copy sits under the JetpackRack holder of its piece (see HiveTests), so its
                // grandparent is the piece.
                var piece = copy.transform.parent.parent;
                var renderers = copy.GetComponentsInChildren<Renderer>();
                // The box starts from the first renderer and grows to hold them all.
                var bounds = renderers[0].bounds;
                foreach (var r in renderers) bounds.Encapsulate(r.bounds);
                Near(piece.TransformPoint(new Vector3(0f, 1.3f, -3.3f)), bounds.center);
                // Faces local +x, then turns by RackYaw, here 90°.
                Assert.True(Quaternion.Angle(Quaternion.LookRotation(Vector3.right) * Quaternion.Euler(0f, 90f, 0f),
                    copy.transform.localRotation) < 0.1f);

                var clicker = copy.GetComponent<ClickerInteractable>();
                clicker.Click();
                Host.Frame();
                Assert.True(World.Player.HasJetpack);
                // Taking a jetpack hides the copy's model and leaves the ship's shown; a second
                // click returns it.
                Assert.False(model.activeSelf);
                Assert.True(shipModel.activeSelf);
                clicker.Click();
                Host.Frame();
                Assert.False(World.Player.HasJetpack);
                Assert.True(model.activeSelf);

                shipRack.gameObject.SetActive(false);
                string log = Session.Logged(() => TestHive("basic"));
                Assert.Contains("no jetpack rack on the ship to copy; the hive has none", log);
                // The earlier hive's rack goes once the frame ends, and the rebuilt hive has none.
                Host.Frame();
                Assert.Empty(Object.FindObjectsOfType<HiveRack>());
            }
            finally
            {
                shipRack.gameObject.SetActive(true);
                frame.localPosition = Vector3.zero;
                Plugin.RackYaw.Value = yaw;
            }
        }

        /// <summary>
        /// Resets DronesCompat's private retry state: whether it finished, how often it tried and
        /// when it next tries.
        /// </summary>
        private static void SetDrones(bool done, int tries, float nextTry)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            typeof(DronesCompat).GetField("done", flags).SetValue(null, done);
            typeof(DronesCompat).GetField("tries", flags).SetValue(null, tries);
            typeof(DronesCompat).GetField("nextTry", flags).SetValue(null, nextTry);
        }

        // Kept out of the test's own body so that compiling it doesn't load Void Drones.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<(Func<Vector3?> probe, string label)> DronesHooks() =>
            VoidDrones.Content.AutopilotHooks.EvaPoints;

        [Fact]
        public void VoidDronesIsGivenUpOnWithoutItsHooksAndHandedTheAirlockProbeWithThem()
        {
            // Void Drones must not be loaded yet, or the give-up path below could not happen.
            Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "VoidDrones");
            SetDrones(false, 0, 0f);
            // No give-up message within the first 54 s, and exactly one within the next 30 s.
            string log = Session.Logged(() => Host.Run(54f, 0.5f));
            Assert.DoesNotContain("autopilot hooks not found", log);
            log = Session.Logged(() => Host.Run(30f, 0.5f));
            Assert.Single(Regex.Matches(log, "Void Drones' autopilot hooks not found"));

            // This call loads Void Drones, so the hooks now exist.
            var hooks = DronesHooks();
            int before = hooks.Count;
            var game = ClientGame.Current;
            try
            {
                // With the retry state cleared, the next attempt finds the hooks, logs once and
                // adds exactly one entry, labelled for the hive airlock.
                SetDrones(false, 0, 0f);
                log = Session.Logged(() => Host.Run(15f, 0.5f));
                Assert.Single(Regex.Matches(log, "will park at sealed hive airlocks"));
                var (probe, label) = Assert.Single(hooks.Skip(before));
                Assert.Equal("Breach the HOLLOW hive's airlock", label);

                World.Ship.Sector = World.NewSector();
                World.NewRun(2);
                Host.Run(6.5f);
                var far = Mission.HiveSector.Root;
                var near = TestHive();
                // A sector hive farther off and a test hive nearer the ship: the probe must point
                // at the nearer hive's tunnel.
                Assert.True(Vector3.Distance(far.position, World.Ship.transform.position) >
                            Vector3.Distance(near.position, World.Ship.transform.position));
                Near(near.Find("Hull/Tunnel").TransformPoint(new Vector3(0f, 1f, -1f)), probe().Value);

                game.PlayerShip = null;
                // Without a player ship the probe gives null.
                Assert.Null(probe());
                game.PlayerShip = World.Ship;

                Session.Chat("/breach clear");
                World.Ship.Sector = World.NewSector();
                Host.Frame();
                // With the test hive cleared and the sector left, no hive remains and the probe
                // gives null.
                Assert.Null(probe());
            }
            finally
            {
                game.PlayerShip = World.Ship;
                // Removes only the entries this test added to Void Drones' shared list.
                hooks.RemoveRange(before, hooks.Count - before);
            }
        }

        [Fact]
        public void HiveLightsShineInLumensThroughHdrpsLightData()
        {
            var hive = TestHive();
            var lights = hive.GetComponentsInChildren<Light>(true);
            Assert.NotEmpty(lights);
            foreach (var light in lights)
            {
                var hd = light.GetComponent<HDAdditionalLightData>();
                Assert.Equal(LightUnit.Lumen, hd.lightUnit);
                // Every hive light is set in lumens; its Light.intensity is expected to be the
                // HDRP value divided by 100.
                Assert.Equal(hd.intensity / 100f, light.intensity, 3);
            }
            // the lamps: LightLumens, and a third of it where Set dims an unpowered relay's room
            float lumens = Plugin.LightLumens.Value;
            var lamps = lights.Where(l => l.name == "Light").Select(l => l.GetComponent<HDAdditionalLightData>().intensity).ToList();
            Assert.Contains(lumens, lamps);
            // A full-power lamp and a dimmed lamp (a third of LightLumens) must both appear.
            Assert.Contains(lumens / 3f, lamps);

            // the damaged section's failing lamps flicker through Set
            Host.Run(1f);
            // After a second the failing lamps are at 0.9, 0 or 0.25 of LightLumens.
            var failing = hive.GetComponentInChildren<HiveGravity>().Lights.Where(l => l.name == "Light").ToList();
            Assert.NotEmpty(failing);
            Assert.All(failing, l => Assert.Contains(l.GetComponent<HDAdditionalLightData>().intensity,
                new[] { lumens * 0.9f, 0f, lumens * 0.25f }));
        }
    }
}
