// One stand-in session and one plug-in for every test, loaded once the way BepInEx loads it; each
// test starts from Session.Reset().
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoidBreach.Tests
{
    public static class Session
    {
        // Saved with the earlier defaults, and one other saved value (ScreenGlow) that must stay.
        public const string EarlierConfig =
            "[Hive]\nShaftSwimSpeed = 4\nSwimSpeed = 2\n[Music]\nAmbientVolume = 0.6\nActionVolume = 1\n" +
            "[Debug]\nTestDistance = 60\n[Look]\nScreenGlow = 1.2\n";

        static Session()
        {
            string dir = AppContext.BaseDirectory;
            BepInEx.Paths.ConfigPath = dir;
            File.WriteAllText(Path.Combine(dir, "VoidBreach.cfg"), EarlierConfig);
            World.Build();
            World.Load();
            Host.Frame();
        }

        // The player back aboard in the ship's sector, offline, no hive, nothing held, test commands on.
        public static void Reset()
        {
            Photon.Pun.PhotonNetwork.InRoom = false;
            Photon.Pun.PhotonNetwork.IsMasterClient = false;
            Plugin.TestCommands.Value = true;
            Chat("/breach clear");
            World.Ship.Sector = World.NewSector();
            Keyboard.current.Hold(Plugin.RelayKey.Value, false);
            World.Player.HasJetpack = false;
            World.Player.Health.HealthValue = World.Player.Health.MaxHealth;
            World.Player.Locomotion.SetPositionAndRotation(new Vector3(0f, 0.1f, 0f), Quaternion.identity);
            Host.Run(0.1f);
            VoidGuns.VoidGunsApi.Clear();
        }

        // A chat line through VoidManager's router; the reply it echoed.
        public static string Chat(string line)
        {
            int before = VoidManager.Utilities.Messaging.Echoes.Count;
            Assert.True(VoidManager.Chat.Router.CommandHandler.Execute(line));
            return string.Join("\n", VoidManager.Utilities.Messaging.Echoes.Skip(before));
        }

        // Log lines written while the action ran.
        public static string Logged(Action action)
        {
            int before = BepInEx.Logging.Logger.Lines.Count;
            action();
            return string.Join("\n", BepInEx.Logging.Logger.Lines.Skip(before));
        }

        // The HUD texts drawn in the last frame, shadows left out.
        public static List<string> Hud() =>
            GUI.Labels.Where(l => l.color != new Color(0f, 0f, 0f, 0.8f)).Select(l => l.text).ToList();
    }
}
