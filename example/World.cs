// The host's part of a session, shared by the example and the tests: what the game and BepInEx
// have set up before the plug-in runs, and the player's and the game's moves after.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using CG;
using CG.Client.Audio;
using CG.Client.Ship.Interactions;
using CG.Game;
using CG.Game.Missions;
using CG.Game.Player;
using CG.Game.Scenarios;
using CG.Space;
using FMODUnity;
using Gameplay.Atmosphere;
using Gameplay.SpacePlatforms;
using ResourceAssets;
using UnityEngine;

namespace Example
{
    public static class World
    {
        public static PlayerShip Ship;
        public static LocalPlayer Player;
        private static int sectors;
        private static CampaignRun run;

        // A player ship in a sector, a ship room with air, a jetpack rack on the ship, the local
        // player aboard, a main camera, the audio snapshot, the game's sound bank (a siren and an
        // explosion, the sounds the plug-in looks up by keyword), and two main objectives on offer.
        public static void Build()
        {
            GameObject ship = new GameObject("PlayerShip");
            MovingSpacePlatform platform = ship.AddComponent<MovingSpacePlatform>();
            platform.GravityController = ship.AddComponent<GravityController>();
            GameObject bridge = new GameObject("Bridge");
            bridge.transform.SetParent(ship.transform, false);
            Room room = bridge.AddComponent<Room>();
            room.SetBox(new Vector3(0f, 2f, 0f), new Vector3(12f, 4f, 24f));
            ship.AddComponent<Atmosphere>().RoomAtmospheres.Add(room,
                new AtmosphereValues { Oxygen = 0.96f, Pressure = 1.01f, Temperature = 21f });
            ship.AddComponent<RoomCollection>().ConnectedSpacePlatform = platform;

            GameObject rack = new GameObject("JetpackRack");
            rack.transform.SetParent(ship.transform, false);
            rack.transform.localPosition = new Vector3(4f, 0f, 6f);
            GameObject frame = GameObject.CreatePrimitive(PrimitiveType.Cube);
            frame.transform.SetParent(rack.transform, false);
            frame.transform.localScale = new Vector3(1.2f, 2f, 0.6f);
            GameObject mount = new GameObject("Mount");
            mount.transform.SetParent(rack.transform, false);
            GameObject jetpack = GameObject.CreatePrimitive(PrimitiveType.Cube);
            jetpack.name = "Jetpack";
            jetpack.transform.SetParent(mount.transform, false);
            rack.AddComponent<JetpackEquipper>().JetpackMountPoint = mount.transform;
            rack.AddComponent<ClickerInteractable>();
            rack.AddComponent<Photon.Pun.PhotonView>();

            Ship = ship.AddComponent<PlayerShip>();
            Ship.Sector = NewSector();
            ClientGame.Current = new ClientGame { PlayerShip = Ship };

            GameObject body = new GameObject("LocalPlayer");
            body.transform.position = new Vector3(0f, 0.1f, 0f);
            Player = body.AddComponent<LocalPlayer>();
            GameObject eyes = new GameObject("Main Camera") { tag = "MainCamera" };
            eyes.AddComponent<Camera>();
            eyes.transform.SetParent(body.transform, false);
            eyes.transform.localPosition = new Vector3(0f, 1.7f, 0f);

            GameObject audio = new GameObject("Audio");
            audio.AddComponent<SnapshotController>().InSpaceParameterTrigger = audio.AddComponent<StudioGlobalParameterTrigger>();
            RuntimeManager.AddBank("Master", ("event:/Hive/Siren", false), ("event:/Hive/Explosion", true));

            Offer("Objective_Salvage", "Salvage Run", "1111111111111111aaaaaaaaaaaaaaaa");
            Offer("Objective_Bounty", "Bounty Hunt", "2222222222222222bbbbbbbbbbbbbbbb");
        }

        // A main objective whose calamity counts down 300 s on the threat panel once triggered.
        private static void Offer(string name, string shown, string guid)
        {
            ObjectiveAsset asset = ScriptableObject.CreateInstance<ObjectiveAsset>();
            asset.name = name;
            asset.DisplayName = shown;
            asset.ContainerGuid = new GUIDUnion(guid);
            Classifier countdown = new Classifier { Id = "OnAggro_StartCountdown" };
            countdown.Actions.Add(new WaitDuration { DurationSeconds = 300f, BehDisplayTypes = { ThreatPanelDisplay = true } });
            asset.Classifiers.Add(countdown);
            ObjectiveCatalog.Add(asset, "Objectives/" + name);
        }

        // Loads the plug-in from its DLL as BepInEx does, and lets VoidManager pick up its parts.
        public static void Load()
        {
            BaseUnityPlugin plugin = Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "VoidBreach.dll"));
            VoidManager.PluginHandler.Load(plugin.GetType().Assembly);
        }

        public static GameSessionSector NewSector()
        {
            sectors++;
            return new GameSessionSector { Id = 100 + sectors, Name = "Sector " + sectors };
        }

        // A new run is set up (the mission offer), and the ship arrives in a sector given one of its
        // objectives.
        public static Objective NewRun(int? index = null)
        {
            run = new CampaignRun(Environment.TickCount);
            run.Setup();
            GameSessionSector sector = NewSector();
            Objective given = index == null ? run.GiveObjective(sector) : run.GiveObjective(sector, index.Value);
            Ship.Sector = sector;
            return given;
        }

        public static CampaignRun Run => run;

        public static void MoveBy(Vector3 delta) =>
            Player.Locomotion.SetPositionAndRotation(Player.transform.position + delta, Player.transform.rotation);

        public static void MoveTo(Vector3 at) =>
            Player.Locomotion.SetPositionAndRotation(at, Player.transform.rotation);
    }
}
