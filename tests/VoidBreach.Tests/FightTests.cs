/*
 * Exercises the hive's Warden fight end to end through chat commands, simulated frames and mod
 * messages: the core locking and resetting, a client applying only the master's state, the vault
 * loot and self-destruct after the Warden dies, explosion effects, and the hive music. Each test
 * starts from Session.Reset in the constructor and puts back, in its finally block, every static
 * it changed: config values, Photon flags, event handlers, reflected fields and the ship's sector.
 * That matters because the hive, the arena event, the loot lists and the self-destruct timer are
 * all static and shared between tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CG.Game.Player;
using Example;
using FMOD.Studio;
using FMODUnity;
using Gameplay.SpacePlatforms;
using Photon.Pun;
using UnityEngine;
using VoidBreach.Hive;
using VoidBreach.Mission;
using VoidGuns;
using VoidManager.ModMessages;
using Xunit;
using Object = UnityEngine.Object;

namespace VoidBreach.Tests
{
    public class FightTests
    {
        /// <summary>
        /// Where World.MoveTo puts the player back on the ship; leaving the core this way is how
        /// the tests empty the arena.
        /// </summary>
        private static readonly Vector3 Aboard = new Vector3(0f, 0.1f, 0f);
        /// <summary>
        /// Counts how often HiveArena.WardenKilled was raised. xUnit builds a new instance for each
        /// test, so it starts at 0 every time.
        /// </summary>
        private int killed;

        /// <summary>
        /// Runs before every test, because xUnit constructs the class once per test.
        /// </summary>
        public FightTests() => Session.Reset();

        /// <summary>
        /// Handler for the static WardenKilled event. Every test that adds it removes it in its
        /// finally block, so counts never leak into another test.
        /// </summary>
        private void Killed(HiveArena arena) => killed++;

        // The ship arrives in a new sector holding the hive mission; the hive is built a while later.
        private static Transform SectorHive()
        {
            World.Ship.Sector = World.NewSector();
            World.NewRun(2);
            // 6.5 s of frames is long enough for the delayed build in the new sector to finish, so
            // HiveSector.Root must be set by now.
            Host.Run(6.5f);
            Assert.NotNull(HiveSector.Root);
            return HiveSector.Root;
        }

        private static void LeaveSector()
        {
            // Moving the ship to a fresh sector and running one frame removes the hive, so the
            // next test starts without one.
            World.Ship.Sector = World.NewSector();
            Host.Frame();
        }

        /// <summary>
        /// A Transform enumerates its children untyped, hence the Cast. First throws if no piece is
        /// called Room_Big_Round.
        /// </summary>
        private static Transform Core(Transform root) =>
            root.Find("Pieces").Cast<Transform>().First(p => p.name == "Room_Big_Round");

        private static HiveDoor Door(Transform root) => Core(root).GetComponentInChildren<HiveDoor>();

        /// <summary>
        /// Includes inactive lights but skips any under a HiveDoor, so the colour checks only see
        /// the room's own lights.
        /// </summary>
        private static List<Light> CoreLights(Transform root) =>
            Core(root).GetComponentsInChildren<Light>(true).Where(l => l.GetComponentInParent<HiveDoor>() == null).ToList();

        /// <summary>
        /// Hands a message straight to ModMessage.Deliver as if it came from sender, keyed by the
        /// identifier registered for T; no network is involved.
        /// </summary>
        private static void Deliver<T>(Photon.Realtime.Player sender, params object[] args) =>
            ModMessage.Deliver(ModMessage.GetIdentifier(typeof(T)), args, sender);

        private static Player Crewmate(bool aboard)
        {
            var p = new GameObject("Crewmate").AddComponent<Player>();
            // Only an aboard crewmate is zoned onto the ship's MovingSpacePlatform; otherwise it
            // belongs to no platform. Callers destroy it in their finally block.
            if (aboard) p.Locomotion.SetZonedSpacePlatform(World.Ship.GetComponent<MovingSpacePlatform>());
            return p;
        }

        /// <summary>
        /// Reads ExplosionFx's private static found field on every access, as a plain IDictionary
        /// so its key and value types need not be named.
        /// </summary>
        private static IDictionary Found =>
            (IDictionary)typeof(ExplosionFx).GetField("found", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private static List<DictionaryEntry> FreshLookups()
        {
            // ToList copies the entries before the Clear below. A lazy query would instead
            // enumerate the dictionary after it had been emptied.
            var saved = Found.Keys.Cast<object>().Select(k => new DictionaryEntry(k, Found[k])).ToList();
            Found.Clear();
            return saved;
        }

        private static void PutBack(List<DictionaryEntry> saved)
        {
            // Clearing first drops anything the test itself cached, then the saved entries go back
            // as they were.
            Found.Clear();
            foreach (var e in saved) Found[e.Key] = e.Value;
        }

        [Fact]
        public void TheWardensFightLocksTheCoreResetsAndIsWonOnTheHost()
        {
            // The old delay is kept for the finally block. 1 s makes the reset happen within the
            // few seconds this test runs.
            float delay = Plugin.WardenResetDelay.Value;
            Plugin.WardenResetDelay.Value = 1f;
            var other = Crewmate(true);
            HiveArena.WardenKilled += Killed;
            // Number of messages already sent; Skip(sent) below looks only at messages from this
            // test.
            int sent = ModMessage.Sent.Count;
            try
            {
                // Acting as master client in a room, so the arena runs the fight itself and
                // broadcasts its state.
                PhotonNetwork.InRoom = true;
                PhotonNetwork.IsMasterClient = true;
                var root = SectorHive();
                Assert.Contains("the Warden is in the core", Session.Chat("/breach warden"));
                Session.Chat("/breach tp core");
                Host.Run(0.5f);
                var warden = VoidGunsApi.Spawned.Single(e => e.Kind == "warden");
                // The sector hive's Warden starts at 4500 of 4500, unlike the 3000 of the test
                // hive's Warden in HiveTests.
                Assert.Equal((4500f, 4500f), (warden.Health, warden.Max));
                Assert.True(Door(root).Locked);
                Assert.All(CoreLights(root), l => Assert.Equal(new Color(1f, 0.08f, 0.05f), l.color));
                // One refill per lock of the core; it becomes 2 after the second lock below.
                Assert.Equal(1, VoidGunsApi.Refills);
                Assert.Contains("THE CORE IS LOCKED:  DESTROY THE WARDEN", Session.Hud());
                // At half health the HUD shows the Warden's name and a bar 360 wide drawn in
                // GlowColor.
                VoidGunsApi.SetHealth(warden.Id, 2250f, 4500f);
                Host.Frame();
                Assert.Contains("HOLLOW WARDEN", Session.Hud());
                Assert.Contains(GUI.Textures, t => t.rect.width == 360f && t.color == Plugin.GlowColor.Value);

                // nobody inside: the clock starts, and the fight resets a ResetDelay later
                World.MoveTo(Aboard);
                // 0.9 s is still short of the 1 s reset delay, so the door stays locked, but the
                // name and bar already leave the HUD once nobody is inside.
                Host.Run(0.9f);
                Assert.True(Door(root).Locked);
                Assert.DoesNotContain("HOLLOW WARDEN", Session.Hud());
                // 0.9 + 0.7 = 1.6 s passes the 1 s delay: the door opens and the Warden is healed
                // back to 4500 of 4500.
                Host.Run(0.7f);
                Assert.False(Door(root).Locked);
                Assert.Equal((4500f, 4500f), (warden.Health, warden.Max));

                Session.Chat("/breach tp core");
                Host.Run(0.5f);
                Assert.True(Door(root).Locked);
                // Re-entering locks the core again and refills a second time, and the Warden's
                // maximum stays 4500.
                Assert.Equal(2, VoidGunsApi.Refills);
                Assert.Equal(4500f, warden.Max);

                // Removing the enemy counts as its death. Half a second later the HUD reports it
                // and the door is open.
                VoidGunsApi.Remove(warden.Id);
                Host.Run(0.5f);
                Assert.Contains("THE WARDEN IS DESTROYED", Session.Hud());
                Assert.False(Door(root).Locked);
                Host.Run(1f);
                // After another second the event has still been raised exactly once.
                Assert.Equal(1, killed);

                int seed = root.GetComponent<HiveArena>().Seed;
                // Only this test's HiveArenaMessages: each goes to Others and carries the arena's
                // seed as its first argument.
                var states = ModMessage.Sent.Skip(sent).Where(m => m.Identifier == ModMessage.GetIdentifier(typeof(HiveArenaMessage))).ToList();
                Assert.All(states, m => Assert.Equal((Photon.Realtime.ReceiverGroup?)Photon.Realtime.ReceiverGroup.Others, m.Group));
                Assert.All(states, m => Assert.Equal(seed, m.Arguments[0]));
                // The second argument follows the fight: 1 at the first lock, 0 at the reset, 1 at
                // the second lock, then 0 and 2 after the kill.
                Assert.Equal(new object[] { 1, 0, 1, 0, 2 }, states.Select(m => m.Arguments[1]));
            }
            finally
            {
                HiveArena.WardenKilled -= Killed;
                Plugin.WardenResetDelay.Value = delay;
                Object.Destroy(other.gameObject);
                // Both Photon flags go back to false in one chained assignment.
                PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false;
                LeaveSector();
            }
        }

        [Fact]
        public void AClientTakesOnlyTheMastersStateForItsOwnHiveAndRaisesTheWinOnce()
        {
            // Two remote senders: a master (actor 2) and a peer who is not master (actor 3).
            // IsMasterClient is left false here, so this process acts as a client.
            var master = new Photon.Realtime.Player(2, true);
            var peer = new Photon.Realtime.Player(3, false);
            HiveArena.WardenKilled += Killed;
            try
            {
                PhotonNetwork.InRoom = true;
                // The master announces the sector hive; its last argument, 4321, is the seed the
                // arena messages below must name.
                Deliver<HiveSectorMessage>(master, 0, World.Ship.Sector.Id, 0f, 0.1f, 700f, 0f, 4321);
                Host.Frame();
                var door = Door(HiveSector.Root);

                // Ignored: two from the peer, and one from the master naming another seed (4322).
                // The door stays open and nothing is counted.
                Deliver<HiveArenaMessage>(peer, 4321, 1);
                Deliver<HiveArenaMessage>(peer, 4321, 2);
                Deliver<HiveArenaMessage>(master, 4322, 1);
                Assert.False(door.Locked);
                Assert.Equal(0, killed);

                // The master's 1 for this seed locks the door.
                Deliver<HiveArenaMessage>(master, 4321, 1);
                Assert.True(door.Locked);
                Deliver<HiveArenaMessage>(master, 4321, 2);
                // A repeated 2 opens the door and raises WardenKilled only once.
                Deliver<HiveArenaMessage>(master, 4321, 2);
                Assert.False(door.Locked);
                Assert.Equal(1, killed);
                // No vault loot on a client; in the host test above, the same death drops it.
                Assert.Empty(VoidGunsApi.Loot);
            }
            finally
            {
                HiveArena.WardenKilled -= Killed;
                PhotonNetwork.InRoom = false;
                LeaveSector();
            }
        }

        [Fact]
        public void TheWardensDeathStartsTheSelfDestruct()
        {
            float time = Plugin.SelfDestructTime.Value;
            // 8 s keeps the countdown short enough for the escape and blast steps below.
            Plugin.SelfDestructTime.Value = 8f;
            // Two crewmates aboard plus the local player make the three living humans the vault is
            // sized for.
            var crew = new[] { Crewmate(true), Crewmate(true) };
            try
            {
                var root = SectorHive();
                Session.Chat("/breach warden");
                Session.Chat("/breach tp core");
                Host.Run(0.5f);
                // Sound events created before the death, so Skip(sounds) finds only the siren it
                // starts.
                int sounds = EventInstance.All.Count;
                VoidGunsApi.Remove(VoidGunsApi.Find("warden"));
                Host.Run(0.5f);

                // the vault, for three living humans: 60 alloys × (1 + 0.5 × 2) in 4 stacks
                var centre = root.GetComponent<HiveArena>().CoreCentre;
                var loot = VoidGunsApi.Loot.ToList();
                // 120 alloys in four equal stacks is 30 each.
                Assert.Equal(new[] { 30, 30, 30, 30 }, loot.Where(d => d.Kind == "alloys").Select(d => d.Amount));
                Assert.Equal(Plugin.VaultGuns.Value, loot.Count(d => d.Kind == "gun"));
                Assert.Equal(new[] { 2, 2, 2 }, loot.Where(d => d.Kind == "shieldcell").Select(d => d.Amount));
                // Every dropped item lies within 3.5 of the core's centre.
                Assert.All(loot, d => Assert.InRange(Vector3.Distance(d.Position, centre), 0f, 3.5f));

                var siren = EventInstance.All.Skip(sounds).Single(e => e.Path == "event:/Hive/Siren");
                Assert.True(siren.Started);
                // The siren plays at pitch 1.5 at the local player's position.
                Assert.Equal(1.5f, siren.Pitch);
                Assert.True(Vector3.Distance(siren.Position, World.Player.transform.position) < 0.01f);
                // With under 8 s left the HUD shows 0:07.
                Assert.Contains("HIVE SELF-DESTRUCT  0:07", Session.Hud());

                var lights = CoreLights(root);
                Assert.All(lights, l => Assert.Equal(new Color(1f, 0.06f, 0.04f), l.color));
                var lit = new HashSet<bool>();
                // Over 40 frames the first core light is seen both on and off, so the lights
                // flash.
                for (int i = 0; i < 40; i++) { Host.Frame(); lit.Add(lights[0].enabled); }
                Assert.Equal(2, lit.Count);

                // a second WardenKilled for this hive starts nothing
                float left = HiveSelfDestruct.SecondsLeft;
                // The event's private backing field is read by reflection and invoked directly,
                // raising it again with the same arena.
                var raise = (Delegate)typeof(HiveArena).GetField("WardenKilled", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                raise.DynamicInvoke(root.GetComponent<HiveArena>());
                Assert.Equal(loot.Count, VoidGunsApi.Loot.Count);
                Assert.Single(root.GetComponents<HiveSelfDestruct>());
                // The timer was not restarted: it is no higher than before the second raise.
                Assert.True(HiveSelfDestruct.SecondsLeft <= left);

                // escaped only once every living human is aboard, never with nobody alive
                Assert.False(HiveSelfDestruct.Escaped);
                // With every human dead, standing aboard does not count as an escape.
                foreach (var p in crew.Append(World.Player)) p.Health.HealthValue = 0f;
                Host.Run(0.6f);
                World.MoveTo(Aboard);
                Host.Run(1.1f);
                Assert.False(HiveSelfDestruct.Escaped);
                foreach (var p in crew.Append(World.Player)) p.Health.HealthValue = p.Health.MaxHealth;
                // One living crewmate is off the ship, which blocks the escape until it is zoned
                // aboard again.
                crew[1].Locomotion.SetZonedSpacePlatform(null);
                Host.Run(1.1f);
                Assert.False(HiveSelfDestruct.Escaped);
                crew[1].Locomotion.SetZonedSpacePlatform(World.Ship.GetComponent<MovingSpacePlatform>());
                Host.Run(1.1f);
                Assert.True(HiveSelfDestruct.Escaped);
                // the looping siren is stopped before it is let go
                Assert.True(siren.Stopped && siren.Released);

                // at zero: explosions, whoever is still inside dies, and the hive goes 2.5 s later
                Session.Chat("/breach tp core");
                // Teleporting into the core first means the local player is still inside when the
                // timer runs out, 0.1 s past zero.
                string log = Session.Logged(() => Host.Run(HiveSelfDestruct.SecondsLeft + 0.1f));
                Assert.Contains("still inside when the hive blew", log);
                Assert.True(World.Player.IsDead);
                Assert.True(Object.FindObjectsOfType<Light>().Count(l => l.name == "VoidBreach_Explosion") >= 6);
                // 0.1 + 2.2 = 2.3 s after zero is still short of 2.5, so the hive stands; the
                // further 0.5 s passes it.
                Host.Run(2.2f);
                Assert.NotNull(HiveSector.Root);
                log = Session.Logged(() => Host.Run(0.5f));
                Assert.Contains("the hive is destroyed", log);
                Assert.Null(HiveSector.Root);
            }
            finally
            {
                Plugin.SelfDestructTime.Value = time;
                foreach (var p in crew) Object.Destroy(p.gameObject);
                World.Player.Health.HealthValue = World.Player.Health.MaxHealth;
                LeaveSector();
                // Clears the static self-destruct state (Escaped, SecondsLeft) left behind by this
                // test.
                HiveSelfDestruct.Reset();
            }
        }

        [Fact]
        public void ExplosionsSwellAndPlayTheGamesSoundsByTheirKeys()
        {
            // Empties the explosion lookups so ExplosionFx resolves the test bank's events anew;
            // the finally block restores them.
            var lookups = FreshLookups();
            try
            {
                // A test bank holding four explosion events; the one played must be the …OneShot
                // one, not the Loop, the _Far or the plain Explosion event.
                RuntimeManager.AddBank("VoidBreachTests_Fx",
                    ("event:/Tests/EnemyExplosion_Large_Generic_Loop", false),
                    ("event:/Tests/EnemyExplosion_Large_Generic_OneShot_Far", true),
                    ("event:/Tests/EnemyExplosion_Large_Generic_OneShot", true),
                    ("event:/Tests/Explosion", true));
                int before = EventInstance.All.Count;
                var at = new Vector3(5f, 2f, -40f);
                ExplosionFx.Play(at, 1.5f);
                // Single: one Play makes exactly one event instance.
                var played = EventInstance.All.Skip(before).Single();
                Assert.Equal("event:/Tests/EnemyExplosion_Large_Generic_OneShot", played.Path);
                Assert.True(played.Started && played.Released);
                // The event's volume is the second argument given to Play.
                Assert.Equal(1.5f, played.Volume);
                Assert.Equal(at, played.Position);

                var glow = Object.FindObjectsOfType<Light>().Single(l => l.name == "VoidBreach_Explosion");
                var hd = glow.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
                Assert.Equal(at, glow.transform.position);
                // The glow starts at 80000 and, 0.4 s later, has dropped to between 40000 and
                // 60000 while its scale grows.
                Assert.Equal(80000f, hd.intensity);
                Host.Run(0.4f);
                Assert.Null(glow.GetComponent<Collider>());
                Assert.InRange(glow.transform.localScale.x, 1f, 9f);
                Assert.InRange(hd.intensity, 40000f, 60000f);
                Host.Run(0.9f);
                // Unity's overloaded == reports a destroyed object as null, which Assert.Null
                // would not see; 1.3 s after Play the glow is gone.
                Assert.True(glow == null);
            }
            finally
            {
                PutBack(lookups);
            }
        }

        /// <summary>
        /// The newest channel playing that file from the plugin's Music folder; Last throws if none
        /// is playing.
        /// </summary>
        private static FMOD.ChannelState Track(string file) =>
            FMOD.Channel.All.Last(c => c.SoundPath == Path.Combine(Plugin.PluginDir, "Music", file));

        [Fact]
        public void TheHivesMusicFadesInTakesOverInTheFightAndResumes()
        {
            float volume = Plugin.MusicVolume.Value;
            // 0.5 makes each expected volume a plain product: 0.5 × 0.48 = 0.24 for the ambient
            // track, 0.5 × 0.6 = 0.3 for the fight track.
            Plugin.MusicVolume.Value = 0.5f;
            try
            {
                // Waits out a full fade so music from earlier tests is silent before the hive is
                // entered.
                Host.Run(Plugin.MusicFadeTime.Value + 0.5f);
                Session.Chat("/breach test 1234");
                Session.Chat("/breach tp");
                Host.Run(1f);
                var ambient = Track("ScifiAmbient.wav");
                Assert.False(ambient.Paused);
                // One second after entering, the ambient track is still fading in, between 0.10
                // and 0.14.
                Assert.InRange(ambient.Volume, 0.10f, 0.14f);
                Host.Run(1.2f);
                Assert.Equal(0.5f * 0.48f, ambient.Volume, 3);

                Session.Chat("/breach warden");
                Session.Chat("/breach tp core");
                Host.Run(2.5f);
                var action = Track("01_aggressive_dark_synthwave_cyberpunk_boss.ogg");
                Assert.Equal(0.5f * 0.6f, action.Volume, 3);
                // In the fight the action track plays and the ambient one is paused, not stopped.
                Assert.True(ambient.Paused);

                World.MoveTo(Aboard);
                Host.Run(2.2f);
                // Back aboard, the action track is paused too.
                Assert.True(action.Paused);
                int channels = FMOD.Channel.All.Count;

                Session.Chat("/breach tp core");
                Host.Run(0.5f);
                // Returning to the core resumes the same channel instead of opening a new one.
                Assert.Equal(channels, FMOD.Channel.All.Count);
                Assert.False(action.Paused);
                Assert.True(action.Volume > 0f);
            }
            finally
            {
                Plugin.MusicVolume.Value = volume;
                Session.Reset();
                // Reset, then a full fade, so no hive music carries into the next test.
                Host.Run(Plugin.MusicFadeTime.Value + 0.5f);
            }
        }

        [Fact]
        public void WithoutItsTracksTheMusicSaysSoAndPlaysNothing()
        {
            // Lets any earlier hive music fade out first.
            Host.Run(Plugin.MusicFadeTime.Value + 0.5f);
            // HiveMusic keeps its loaded tracks and a failed-load flag in private statics; they
            // are saved here and put back in the finally block.
            var fields = new[] { "ambient", "action", "loadFailed" }
                .Select(n => typeof(HiveMusic).GetField(n, BindingFlags.NonPublic | BindingFlags.Static)).ToList();
            var saved = fields.Select(f => f.GetValue(null)).ToList();
            string dir = Plugin.PluginDir;
            // A temp path this test never creates, so no Music folder exists under it.
            string empty = Path.Combine(Path.GetTempPath(), "voidbreach-nomusic-" + Environment.ProcessId);
            try
            {
                Session.Chat("/breach test 1234");
                // Dropping the cached tracks and the failed flag makes the music try to load again
                // from the empty path.
                fields[0].SetValue(null, null);
                fields[1].SetValue(null, null);
                fields[2].SetValue(null, false);
                Plugin.PluginDir = empty;
                int channels = FMOD.Channel.All.Count;
                string log = Session.Logged(() => { Session.Chat("/breach tp"); Host.Run(1f); });
                // Each missing track is logged exactly once, even over a second of frames.
                Assert.Single(Regex.Matches(log, Regex.Escape($"music {Path.Combine(empty, "Music", "ScifiAmbient.wav")} not found")));
                Assert.Single(Regex.Matches(log, Regex.Escape($"music {Path.Combine(empty, "Music", "01_aggressive_dark_synthwave_cyberpunk_boss.ogg")} not found")));
                Assert.Equal(channels, FMOD.Channel.All.Count);
            }
            finally
            {
                Plugin.PluginDir = dir;
                for (int i = 0; i < fields.Count; i++) fields[i].SetValue(null, saved[i]);
            }
        }
    }
}
