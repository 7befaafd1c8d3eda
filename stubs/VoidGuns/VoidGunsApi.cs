// Stand-in for Void Guns' public API (VoidGuns): a registry of spawned HOLLOW enemies with health, written for this plug-in's own use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace VoidGuns
{
    public class Enemy
    {
        public int Id { get; internal set; }
        public string Kind { get; internal set; }
        public Vector3 Position { get; internal set; }
        public float Health { get; internal set; }
        public float Max { get; internal set; }
    }

    public sealed record Drop(string Kind, string Item, int Amount, Vector3 Position);

    public static class VoidGunsApi
    {
        private static readonly Dictionary<string, float> maxHealth = new Dictionary<string, float>
        {
            { "leaper", 60f }, { "trooper", 120f }, { "sentry", 90f }, { "titan", 600f }, { "warden", 3000f }, { "turret", 400f }
        };

        private static readonly SortedDictionary<int, Enemy> enemies = new SortedDictionary<int, Enemy>();
        private static readonly List<Func<Vector3, bool?>> containments = new List<Func<Vector3, bool?>>();
        private static readonly List<Func<Vector3, Vector3, Vector3?>> routers = new List<Func<Vector3, Vector3, Vector3?>>();
        private static int nextId;

        public static readonly List<Drop> Loot = new List<Drop>();
        public static int Refills;
        public static string WardenModel;

        public static IReadOnlyCollection<Enemy> Spawned => enemies.Values;

        public static bool IsHost => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        public static int Spawn(string kind, Vector3 position, Quaternion rotation)
        {
            if (!IsHost || kind == null || !maxHealth.TryGetValue(kind, out float max)) return -1;
            int id = nextId++;
            enemies[id] = new Enemy { Id = id, Kind = kind, Position = position, Health = max, Max = max };
            return id;
        }

        public static int Find(string kind) => enemies.Values.FirstOrDefault(e => e.Kind == kind)?.Id ?? -1;

        public static bool IsAlive(int id) => enemies.ContainsKey(id);

        public static bool Position(int id, out Vector3 position)
        {
            position = enemies.TryGetValue(id, out var e) ? e.Position : Vector3.zero;
            return e != null;
        }

        // Living enemies that move about; hull turrets are fixed guns, not counted.
        public static void Positions(List<Vector3> into)
        {
            into.Clear();
            foreach (var e in enemies.Values)
                if (e.Kind != "turret") into.Add(e.Position);
        }

        public static bool Health(int id, out float health, out float max)
        {
            enemies.TryGetValue(id, out var e);
            health = e != null ? e.Health : 0f;
            max = e != null ? e.Max : 0f;
            return e != null;
        }

        public static bool SetHealth(int id, float health, float max)
        {
            if (!enemies.TryGetValue(id, out var e)) return false;
            e.Max = max;
            e.Health = Math.Min(health, max);
            if (e.Health <= 0f) enemies.Remove(id);
            return true;
        }

        public static void Remove(int id) => enemies.Remove(id);

        public static void RefillPlayer() => Refills++;

        public static void SpawnAlloys(Vector3 position, int amount) => Loot.Add(new Drop("alloys", null, amount, position));

        public static void SpawnGun(string gun, Vector3 position) => Loot.Add(new Drop("gun", gun, 1, position));

        public static void SpawnShieldCell(Vector3 position, int size) => Loot.Add(new Drop("shieldcell", null, size, position));

        public static void AddContainment(Func<Vector3, bool?> check) => containments.Add(check);

        public static void RemoveContainment(Func<Vector3, bool?> check) => containments.Remove(check);

        public static void AddRouter(Func<Vector3, Vector3, Vector3?> router) => routers.Add(router);

        public static void RemoveRouter(Func<Vector3, Vector3, Vector3?> router) => routers.Remove(router);

        public static bool? Inside(Vector3 position)
        {
            foreach (var check in containments)
            {
                bool? answer = check(position);
                if (answer.HasValue) return answer;
            }
            return null;
        }

        public static Vector3? Route(Vector3 from, Vector3 to)
        {
            foreach (var router in routers)
            {
                Vector3? answer = router(from, to);
                if (answer.HasValue) return answer;
            }
            return null;
        }

        public static bool SetWardenModel(string dir)
        {
            if (!Directory.Exists(dir) || !Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any()) return false;
            WardenModel = dir;
            return true;
        }

        public static void Clear()
        {
            enemies.Clear();
            Loot.Clear();
            Refills = 0;
        }
    }
}
