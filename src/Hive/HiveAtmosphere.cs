using System;
using Gameplay.Atmosphere;
using HarmonyLib;
using UnityEngine;

namespace VoidBreach.Hive
{
    /// <summary>
    /// The air in the hive, copied from the player's ship.
    /// 
    /// Every room of a hive platform is given the same values, taken from the ship's
    /// rooms when they can be read and from the defaults below otherwise.
    /// </summary>
    internal static class HiveAtmosphere
    {
        private const float Oxygen = 1.00f;
        private const float Pressure = 1.00f;
        private const float Temperature = 20f;

        public static Atmosphere Add(GameObject root)
        {
            // With breathable air off no Atmosphere is added, and Fill does nothing.
            if (!Plugin.Breathable.Value) return null;
            return root.AddComponent<Atmosphere>();
        }

        public static void Fill(Atmosphere atmosphere, RoomCollection rooms)
        {
            if (atmosphere == null) return;
            AtmosphereValues air = ShipAir(out string source);
            // Cleared first so a repeated fill leaves no stale rooms.
            atmosphere.RoomAtmospheres.Clear();
            // Every room shares one set of values, read once per fill.
            foreach (Room room in rooms.Rooms)
                atmosphere.RoomAtmospheres.Add(room, air);
            Plugin.Log.LogInfo($"Void Breach: hive air {source}: oxygen {air.Oxygen:0.##}, pressure {air.Pressure:0.##}, temperature {air.Temperature:0.#} in {rooms.Rooms.Length} rooms");
        }

        /// <summary>The air in the game's ship right now, or defaults if there isn't one.</summary>
        private static AtmosphereValues ShipAir(out string source)
        {
            try
            {
                // Any failure reading the ship is logged and falls through to the defaults.
                GameObject shipObject = CG.Game.ClientGame.Current?.PlayerShip?.GameObject;
                Atmosphere ship = shipObject != null ? shipObject.GetComponentInChildren<Atmosphere>() : null;
                if (ship != null)
                {
                    // The room with the most oxygen among the ship's rooms that aren't open to space.
                    AtmosphereValues best = default;
                    bool found = false;
                    for (int i = 0; i < ship.RoomAtmospheres.Count; i++)
                    {
                        Room room = ship.RoomAtmospheres.GetKeyAt(i);
                        AtmosphereValues air = ship.RoomAtmospheres.GetElementAt(i);
                        // Rooms open to space are skipped so vacuum values are never copied.
                        if (room == null || room.InSpace) continue;
                        if (!found || air.Oxygen > best.Oxygen)
                        {
                            best = air;
                            found = true;
                        }
                    }
                    // A best room with no oxygen is treated as unreadable, so the hive never gets
                    // unbreathable air from the ship.
                    if (found && best.Oxygen > 0f)
                    {
                        source = "copied from the ship";
                        return new AtmosphereValues { Oxygen = best.Oxygen, Pressure = best.Pressure, Temperature = best.Temperature };
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Void Breach: couldn't read the ship's air ({e.Message})");
            }
            source = "from defaults (the ship's couldn't be read)";
            return new AtmosphereValues { Oxygen = Oxygen, Pressure = Pressure, Temperature = Temperature };
        }

    }
}
