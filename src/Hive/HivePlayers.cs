using System.Collections.Generic;
using UnityEngine;
using VoidGuns;

namespace VoidBreach.Hive
{
    /// <summary>What's alive in the game right now, cached for a moment at a time: things iterated per-frame for many hives
    /// all want the same answer, and finding it per caller would allocate for nothing.</summary>
    internal static class HivePlayers
    {
        static readonly List<CG.Game.Player.Player> living = new List<CG.Game.Player.Player>();
        static readonly List<Vector3> enemies = new List<Vector3>();
        /// <summary>
        /// Starting at -10 makes the first read refresh, since Time.time starts near zero.
        /// </summary>
        static float playersAt = -10f, enemiesAt = -10f;

        /// <summary>Everyone alive, wherever they are.</summary>
        public static List<CG.Game.Player.Player> Living
        {
            get
            {
                // Refreshed at most every half second; callers share the same list and must not
                // keep or change it.
                if (Time.time - playersAt > 0.5f)
                {
                    playersAt = Time.time;
                    living.Clear();
                    foreach (var p in Object.FindObjectsOfType<CG.Game.Player.Player>())
                        if (p != null && !p.IsDead) living.Add(p);
                }
                return living;
            }
        }

        /// <summary>Every living enemy of VoidGuns, once every few frames is plenty for picking what to shoot at.</summary>
        public static List<Vector3> Enemies
        {
            get
            {
                // Refreshed every quarter second into the same list, so a caller sees it change
                // under it on the next refresh.
                if (Time.time - enemiesAt > 0.25f)
                {
                    enemiesAt = Time.time;
                    VoidGunsApi.Positions(enemies);
                }
                return enemies;
            }
        }
    }
}
