/*
 * Drives the HOLLOW Hive mission through the test world. It covers how the mission is registered
 * and offered in runs, and how a hive is built when the ship reaches a hive sector and removed
 * when it leaves. It checks how the master sends the hive to clients and which messages clients
 * drop. It also checks how the first turret hit starts a calamity countdown that is 150 s longer
 * on the threat panel. Each test resets the session, and Dispose restores the two mission
 * settings, leaves the room and clears the hive and spawned enemies.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using CG.Game.Missions;
using CG.Game.Scenarios;
using Example;
using Photon.Pun;
using UnityEngine;
using VoidBreach.Hive;
using VoidBreach.Mission;
using VoidGuns;
using VoidManager.ModMessages;
using Xunit;
using Player = Photon.Realtime.Player;

namespace VoidBreach.Tests
{
    public class MissionTests : IDisposable
    {
        /// <summary>
        /// The settings captured at construction are put back in Dispose, because several tests
        /// change them.
        /// </summary>
        private readonly int weight;
        private readonly string baseObjective;
        /// <summary>
        /// Computed once from the message type; it is used both to filter sent messages and to
        /// deliver them by hand.
        /// </summary>
        private static readonly string Id = ModMessage.GetIdentifier(typeof(HiveSectorMessage));

        public MissionTests()
        {
            Session.Reset();
            weight = Plugin.MissionWeight.Value;
            baseObjective = Plugin.BaseObjective.Value;
        }

        public void Dispose()
        {
            Plugin.MissionWeight.Value = weight;
            Plugin.BaseObjective.Value = baseObjective;
            PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false;
            // Moving to a new sector and then running one frame removes any hive built during the
            // test, as the leaving test shows.
            World.Ship.Sector = World.NewSector();
            Host.Frame();
            VoidGunsApi.Clear();
        }

        // The ship arrives in a new sector given the run's first hive objective.
        private static Objective ArriveInHive()
        {
            World.Ship.Sector = World.NewSector();
            return World.NewRun(2);
        }

        private static ObjectiveAsset HiveAsset() => new ObjectiveReference(HiveMission.Guid).Load();

        /// <summary>
        /// Both fields are private, so they are read by reflection. A 300 s countdown gives 300000
        /// here.
        /// </summary>
        private static int Length(WaitDuration wait) =>
            (int)typeof(WaitDuration).GetField("CompleteTime", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wait) -
            (int)typeof(WaitDuration).GetField("startTime", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wait);

        /// <summary>
        /// Setting panel to false gives a countdown that is not shown on the threat panel, which
        /// the hive bonus skips.
        /// </summary>
        private static WaitDuration Countdown(float seconds, bool panel = true) =>
            new WaitDuration { DurationSeconds = seconds, BehDisplayTypes = { ThreatPanelDisplay = panel } };

        /// <summary>
        /// Returns the log captured while the first spawned turret loses 50 health and 0.6 s of
        /// game time passes, enough for the hit to be handled.
        /// </summary>
        private static string ShootTurret()
        {
            Enemy turret = VoidGunsApi.Spawned.First(e => e.Kind == "turret");
            return Session.Logged(() =>
            {
                VoidGunsApi.SetHealth(turret.Id, turret.Max - 50f, turret.Max);
                Host.Run(0.6f);
            });
        }

        [Fact]
        public void NewRunOffersTheHiveByWeight()
        {
            Plugin.MissionWeight.Value = 3;
            var run = new CampaignRun(1);
            run.Setup();
            // A weight of 3 puts three entries for the hive in the run's main objectives.
            Assert.Equal(3, run.MainObjectives.Count(r => r.AssetGuid == HiveMission.Guid));

            Objective given = World.NewRun(2);
            Assert.True(HiveSector.IsHiveSector(World.Ship.Sector));
            ObjectiveAsset hive = HiveAsset();
            Assert.Same(given.Asset, hive);
            Assert.Equal("HOLLOW Hive", hive.name);
            Assert.True(hive.ContainerGuid == HiveMission.Guid);
            var countdown = Assert.Single(hive.Classifiers);
            Assert.Equal("OnAggro_StartCountdown", countdown.Id);
            // The copied asset keeps a single aggro classifier whose countdown is 300 s before any
            // hive bonus.
            Assert.Equal(300f, Assert.Single(countdown.Actions).DurationSeconds);
        }

        [Fact]
        public void BaseObjectiveIsFoundByPartOfItsNameOrIsTheFirst()
        {
            // Clearing these two private statics makes the next Setup register the mission again.
            // They and the resource entry are saved and restored so later tests see the original
            // registration.
            FieldInfo[] statics = { typeof(HiveMission).GetField("asset", BindingFlags.NonPublic | BindingFlags.Static),
                typeof(HiveMission).GetField("baseName", BindingFlags.NonPublic | BindingFlags.Static) };
            var assets = (IDictionary)typeof(VirtualResources).GetField("Assets", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            const string path = "VoidBreach/HOLLOW Hive";
            object[] saved = statics.Select(f => f.GetValue(null)).ToArray();
            object savedAsset = assets[path];
            string Register(string wanted)
            {
                Plugin.BaseObjective.Value = wanted;
                foreach (FieldInfo f in statics) f.SetValue(null, null);
                return Session.Logged(() => new CampaignRun(1).Setup());
            }
            try
            {
                string log = Register("nothing like it");
                // When no main objective matches, the log names the fallback and the base it used.
                Assert.Contains("no main objective matches \"nothing like it\" ([Mission] BaseObjective); using Objective_Salvage", log);
                Assert.Contains("the HOLLOW Hive mission is registered, copied from Objective_Salvage", log);

                log = Register("HUNT");
                Assert.Contains("the HOLLOW Hive mission is registered, copied from Objective_Bounty", log);
                // The display name stays the same whichever base objective is copied.
                Assert.Equal("HOLLOW Hive", HiveAsset().DisplayName);
            }
            finally
            {
                for (int i = 0; i < statics.Length; i++) statics[i].SetValue(null, saved[i]);
                // If no asset was registered at this path before, the entry is removed rather than
                // set to null.
                if (savedAsset == null) assets.Remove(path); else assets[path] = savedAsset;
            }
        }

        [Fact]
        public void MissionCommandTellsRegistrationAndSector()
        {
            Plugin.MissionWeight.Value = 2;
            World.NewRun(1);
            // A run started with 1 lands in an ordinary sector whose objective is reported, and
            // the weight of 2 shows as "2x".
            Assert.Equal("/breach mission: the hive mission copies Objective_Salvage and is offered 2x in new runs; " +
                         "this sector's objective is Objective_Bounty", Session.Chat("/breach mission"));
            ArriveInHive();
            Assert.EndsWith("; this is a hive sector", Session.Chat("/breach mission"));
        }

        [Fact]
        public void HiveIsBuiltAheadOnArrivalAndRemovedOnLeaving()
        {
            ArriveInHive();
            // The hive is not built by 5.8 s after arrival but is built within the next 0.4 s.
            Host.Run(5.8f);
            Assert.Null(HiveSector.Root);
            string log = Session.Logged(() => Host.Run(0.4f));
            Assert.Contains("Void Breach: the sector's hive, seed", log);
            Transform root = HiveSector.Root;
            // The hive sits MissionDistance from the ship, compared to two decimal places; the
            // mission command reports this as 700 m.
            Assert.Equal(Plugin.MissionDistance.Value, Vector3.Distance(root.position, World.Ship.transform.position), 2);
            Assert.NotNull(root.GetComponent<HiveEnemies>());
            Assert.NotNull(root.GetComponent<HiveArena>());
            Assert.True((bool)typeof(HivePower).GetField("networked", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(root.GetComponent<HivePower>()));
            Assert.EndsWith("; this is a hive sector; the hive is 700 m away", Session.Chat("/breach mission"));
            // Outside a room no hive message is sent for this sector; argument 1 carries the
            // sector id.
            Assert.DoesNotContain(ModMessage.Sent, m => m.Identifier == Id && (int)m.Arguments[1] == World.Ship.Sector.Id);

            World.Ship.Sector = World.NewSector();
            log = Session.Logged(() => Host.Frame());
            Assert.Contains("the hive was removed (left its sector)", log);
            Assert.Null(HiveSector.Root);
        }

        [Fact]
        public void MasterSendsTheHiveAndClientBuildsTheSame()
        {
            PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true;
            ArriveInHive();
            var sector = World.Ship.Sector;
            // Only the build line is kept, so the client's line can be compared with it exactly,
            // seed included.
            string built = Session.Logged(() => Host.Run(6.2f)).Split('\n').Single(l => l.Contains("the sector's hive"));
            var message = ModMessage.Sent.Last(m => m.Identifier == Id);
            // The master sends only to others, so it does not receive its own hive.
            Assert.Equal(Photon.Realtime.ReceiverGroup.Others, message.Group);
            Assert.Equal(sector.Id, message.Arguments[1]);
            Vector3 at = HiveSector.Root.position;
            Quaternion facing = HiveSector.Root.rotation;

            World.Ship.Sector = World.NewSector();
            Host.Frame();
            // On coming back as a client, nothing is built even after 6.5 s; the client waits for
            // the master's message.
            PhotonNetwork.IsMasterClient = false;
            World.Ship.Sector = sector;
            Host.Run(6.5f);
            Assert.Null(HiveSector.Root);
            // Delivering the master's saved arguments rebuilds the same hive with the same seed,
            // position and rotation.
            string log = Session.Logged(() => ModMessage.Deliver(Id, message.Arguments, new Player(1, true)));
            Assert.Equal(built, log.Split('\n').Single(l => l.Contains("the sector's hive")));
            Assert.Equal(at, HiveSector.Root.position);
            Assert.Equal(facing, HiveSector.Root.rotation);
        }

        [Fact]
        public void HiveMessageFromOthersOrMalformedIsDropped()
        {
            PhotonNetwork.InRoom = true;
            ArriveInHive();
            Host.Run(6.5f);
            int sector = World.Ship.Sector.Id;
            var master = new Player(1, true);
            // These are dropped in turn: a sender that is not the master, a first argument of 1,
            // six arguments instead of seven, a double where a float is expected, and null
            // arguments.
            ModMessage.Deliver(Id, new object[] { 0, sector, 0f, 0f, 700f, 0f, 1234 }, new Player(2, false));
            ModMessage.Deliver(Id, new object[] { 1, sector, 0f, 0f, 700f, 0f, 1234 }, master);
            ModMessage.Deliver(Id, new object[] { 0, sector, 0f, 0f, 700f, 0f }, master);
            ModMessage.Deliver(Id, new object[] { 0, sector, 0.0, 0f, 700f, 0f, 1234 }, master);
            ModMessage.Deliver(Id, null, master);
            Assert.Null(HiveSector.Root);
            ModMessage.Deliver(Id, new object[] { 0, sector, 0f, 0f, 700f, 0f, 1234 }, master);
            // Arguments 2 to 4 give the hive's position, here (0, 0, 700).
            Assert.Equal(new Vector3(0f, 0f, 700f), HiveSector.Root.position);
        }

        [Fact]
        public void FirstTurretHitStartsTheCountdownLongerOncePerSector()
        {
            Objective obj = ArriveInHive();
            Host.Run(6.5f);
            // A copy is added after the original, and only the original fires on the hit.
            Classifier countdown = Assert.Single(obj.Classifiers), idle = countdown.Copy();
            obj.Classifiers.Add(idle);
            string log = ShootTurret();
            Assert.Contains("the turrets were shot: the calamity begins (OnAggro_StartCountdown)", log);
            Assert.Contains("the calamity countdown is 150 s longer in the hive's sector", log);
            Assert.True(countdown.HasBeenInvoked);
            Assert.False(idle.HasBeenInvoked);
            // 300 s from the asset plus the 150 s hive bonus gives 450 s, which is 450000.
            Assert.Equal(450000, Length(countdown.Actions[0]));

            var at = HiveSector.Root.position;
            // Rebuilding the hive in the same sector from a master message with a new seed does
            // not start the countdown again, so it fires once per sector.
            ModMessage.Deliver(Id, new object[] { 0, World.Ship.Sector.Id, at.x, at.y, at.z, 0f, 77 }, new Player(1, true));
            Host.Run(0.2f);
            Assert.DoesNotContain("the turrets were shot", ShootTurret());
        }

        [Fact]
        public void EachHiveObjectiveHasItsOwnCountdown()
        {
            Objective first = ArriveInHive();
            Host.Run(6.5f);
            ShootTurret();
            Assert.True(first.Classifiers[0].HasBeenInvoked);
            // The objective has its own classifier list, so firing it leaves the asset and every
            // catalog objective uninvoked, and the next hive objective can fire again.
            Assert.NotSame(HiveAsset().Classifiers, first.Classifiers);
            Assert.DoesNotContain(HiveAsset().Classifiers, c => c.HasBeenInvoked);
            Assert.DoesNotContain(ObjectiveCatalog.MainObjectives.SelectMany(r => r.Load().Classifiers), c => c.HasBeenInvoked);

            Objective second = ArriveInHive();
            Host.Run(6.5f);
            Assert.Contains("the calamity begins", ShootTurret());
            Assert.True(second.Classifiers[0].HasBeenInvoked);
        }

        [Fact]
        public void CountdownIsLongerOnlyOnTheThreatPanelOfAHiveSector()
        {
            // With no run started the ship is not in a hive sector, so a shown 300 s countdown
            // keeps 300000.
            WaitDuration elsewhere = Countdown(300f);
            elsewhere.Run();
            Assert.Equal(300000, Length(elsewhere));

            World.NewRun(2);
            WaitDuration zero = Countdown(0f), plain = Countdown(300f, false), shown = Countdown(300f);
            // A zero countdown and one not shown on the panel are left unchanged and log no bonus,
            // even in a hive sector.
            string log = Session.Logged(() => { zero.Run(); plain.Run(); });
            Assert.Equal(0, Length(zero));
            Assert.Equal(300000, Length(plain));
            Assert.DoesNotContain("longer", log);
            shown.Run();
            Assert.Equal(450000, Length(shown));
            // The bonus also shows in the seconds left: 300 + 150 = 450.
            Assert.Equal(450, shown.SecondsLeft);
        }
    }
}
