// The start: a stand-in session with the plug-in loaded, driven by lines from standard input.
using System;
using System.Globalization;
using System.Linq;
using CG.Game.Scenarios;
using UnityEngine;
using UnityEngine.InputSystem;
using VoidManager.Chat.Router;
using Log = BepInEx.Logging.Logger;
using Messaging = VoidManager.Utilities.Messaging;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Counts already printed; Print skips that many so each call shows only entries added
        /// since the last.
        /// </summary>
        private static int echoes, lines;

        public static void Main()
        {
            World.Build();
            World.Load();
            // One Host.Frame runs before the first Print, so the opening output holds what that
            // frame drew.
            Host.Frame();
            Print();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines are skipped unechoed; a kept line has at least one word, so words[0]
                // exists.
                if (line.Length == 0) continue;
                Console.WriteLine("> " + line);
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Invariant culture, so 0.5 parses on any locale; a missing word or a non-number
                // throws, and nothing here catches it.
                float F(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
                // A line starting with / goes whole, slash included, to the chat router; any other
                // line is chosen by its first word.
                switch (line.StartsWith("/") ? "/" : words[0])
                {
                    case "/":
                        if (!CommandHandler.Execute(line)) Console.WriteLine("no such command");
                        Host.Run(1f);
                        break;
                    case "wait": Host.Run(F(1)); break;
                    // Key names match ignoring case; the key stays held across later lines until
                    // release.
                    case "hold": Keyboard.current.Hold(Enum.Parse<Key>(words[1], true), true); Host.Run(1f); break;
                    case "release": Keyboard.current.Hold(Enum.Parse<Key>(words[1], true), false); Host.Run(1f); break;
                    case "move": World.MoveBy(new Vector3(F(1), F(2), F(3))); Host.Run(1f); break;
                    case "hit": Hit(words[1], F(2)); Host.Run(1f); break;
                    case "run":
                        // "run" passes null and "run 3" passes 3; a non-integer word throws.
                        Objective given = World.NewRun(words.Length > 1 ? int.Parse(words[1]) : null);
                        Console.WriteLine($"new run: {World.Run.MainObjectives.Count} main objectives; the ship is in {World.Ship.Sector.Name}: {given.Asset.name}");
                        Host.Run(1f);
                        break;
                    case "sector":
                        World.Ship.Sector = World.NewSector();
                        Console.WriteLine("the ship is in " + World.Ship.Sector.Name);
                        Host.Run(1f);
                        break;
                    // Unknown words print help and, unlike every other case, do not advance the
                    // host.
                    default: Console.WriteLine("chat lines start with /; else wait, hold, release, move, hit, run, sector"); break;
                }
                Print();
            }
        }

        // Void Guns' part of a player's shot: the spawned enemy of that kind nearest the player loses the damage.
        private static void Hit(string kind, float damage)
        {
            Vector3 at = World.Player.transform.position;
            // Nearest by straight distance; equal distances keep the order of Spawned, and no
            // enemy of that kind gives null and no hit.
            VoidGuns.Enemy target = VoidGuns.VoidGunsApi.Spawned.Where(e => e.Kind == kind)
                .OrderBy(e => Vector3.Distance(e.Position, at)).FirstOrDefault();
            // No clamping here: health 30 hit for 50 is set to -20 with max unchanged; a false
            // from Health skips the hit.
            if (target != null && VoidGuns.VoidGunsApi.Health(target.Id, out float health, out float max))
                VoidGuns.VoidGunsApi.SetHealth(target.Id, health - damage, max);
        }

        // What came back since the last line: the chat replies, the log, and the HUD drawn last frame.
        private static void Print()
        {
            foreach (string echo in Messaging.Echoes.Skip(echoes)) Console.WriteLine("chat: " + echo);
            echoes = Messaging.Echoes.Count;
            foreach (string entry in Log.Lines.Skip(lines)) Console.WriteLine("log:  " + entry);
            lines = Log.Lines.Count;
            // Each label is drawn twice, its shadow first; the shadow is left out.
            foreach (string label in GUI.Labels.Where(l => l.color != new Color(0f, 0f, 0f, 0.8f)).Select(l => l.text).Distinct())
                Console.WriteLine("hud:  " + label);
        }
    }
}
