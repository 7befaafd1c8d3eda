using System.Collections.Generic;
using CG.Game.Player;
using CG.Space;
using Gameplay.Damage;
using UnityEngine;
using VoidBreach.Mission;
using VoidGuns;

namespace VoidBreach.Hive
{
    /// <summary>
    /// The hive doesn't end when the warden falls — the warden starts the self-destruct, and whoever's in the
    /// hive at zero doesn't walk to a ship. The lights turn red and flash, and a siren plays at the local player
    /// while they are near the hive.
    ///
    /// "Escaped" means every living human standing on their own ship, and it's the host who finds that out.
    /// </summary>
    internal class HiveSelfDestruct : MonoBehaviour
    {
        /// <summary>
        /// These are the clocks that are currently enabled. Entries are added in OnEnable and
        /// removed in OnDisable.
        /// </summary>
        private static readonly List<HiveSelfDestruct> All = new List<HiveSelfDestruct>();

        private readonly List<Light> lights = new List<Light>();

        private float startedAt;
        private bool blown;
        private float blownAt;
        private float nextAlarm;
        private float nextCheck;
        private bool sector;

        public static float SecondsLeft
        {
            get
            {
                // If several hives are counting, this reports the first one that hasn't blown yet.
                // When none is counting it returns 0.
                foreach (var d in All)
                {
                    if (d != null && !d.blown)
                    {
                        return d.Left;
                    }
                }

                return 0f;
            }
        }

        /// <summary>True once every living human is back on their own ship while the sector's self-destruct runs.</summary>
        public static bool Escaped { get; private set; }

        /// <summary>
        /// The countdown starts at SelfDestructTime. If the setting is raised while the clock runs,
        /// the time left grows. The value is clamped at 0, so Update's check at or below zero will
        /// fire.
        /// </summary>
        private float Left => Mathf.Max(0f, Plugin.SelfDestructTime.Value - (Time.time - startedAt));

        static HiveSelfDestruct()
        {
            HiveArena.WardenKilled += OnWardenKilled;
        }

        /// <summary>Forces the type's static constructor to run. The clock subscribes there, and nothing references the
        /// type until the warden dies — too late for the one that was already counting.</summary>
        public static void Hook()
        {
        }

        public static void Reset()
        {
            Escaped = false;
        }

        private static void OnWardenKilled(HiveArena arena)
        {
            // A second WardenKilled for the same arena is ignored, so the clock never restarts.
            if (arena == null || arena.GetComponent<HiveSelfDestruct>() != null)
            {
                return;
            }

            var destruct = arena.gameObject.AddComponent<HiveSelfDestruct>();
            destruct.startedAt = Time.time;
            // Only the sector's root hive drives Escaped. Other hives only count down.
            destruct.sector = HiveSector.Root == arena.transform;
            if (destruct.sector)
            {
                Escaped = false;
            }

            destruct.OpenVault(arena);
            foreach (var light in arena.GetComponentsInChildren<Light>(true))
            {
                if (light.GetComponentInParent<HiveDoor>() == null)          // the doors keep their own lights
                {
                    light.color = new Color(1f, 0.06f, 0.04f);
                    destruct.lights.Add(light);
                }
            }

            Plugin.Log.LogInfo($"Void Breach: the hive's self-destruct is counting down ({Plugin.SelfDestructTime.Value:0} s)");
        }

        private void FlashLights()
        {
            // The flash goes from 2 Hz to 4 Hz with 20 s left. Lights are on for 55% of each
            // cycle.
            var rate = Left < 20f ? 4f : 2f;                   // faster when it actually matters
            var lit = Mathf.Repeat(Time.time * rate, 1f) < 0.55f;
            foreach (var light in lights)
            {
                if (light != null)
                {
                    light.enabled = lit;
                }
            }
        }

        private void OnEnable()
        {
            All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        /// <summary>
        /// The loot the warden guarded, out as a pile on the core — alloys, guns and a heavy shield cell per living
        /// human. Host-decided and synced through VoidGuns' pickups.
        /// </summary>
        private void OpenVault(HiveArena arena)
        {
            // Only the host spawns loot. Every client runs OpenVault, and VoidGuns syncs the
            // pickups.
            if (!VoidGuns.VoidGunsApi.IsHost)
            {
                return;
            }

            var spot = arena.CoreCentre + transform.up * 0.6f;
            // There is at least one of each item even when the Living list is empty.
            var humans = Mathf.Max(1, HivePlayers.Living.Count);
            // Example: with VaultAlloys 100, PerExtraPlayer 0.5 and 3 humans, the result is
            // round(100 × 2) = 200 alloys.
            var alloys = Mathf.RoundToInt(Plugin.VaultAlloys.Value * (1f + Plugin.PerExtraPlayer.Value * (humans - 1)));

            const int stacks = 4;
            for (var i = 0; i < stacks; i++)
            {
                // Each of the 4 stacks gets alloys / 4 using integer division, so up to 3 alloys
                // are lost. Each stack holds at least 1.
                VoidGunsApi.SpawnAlloys(spot + Ring(i, stacks, 1.2f), Mathf.Max(1, alloys / stacks));
            }

            var guns = new[] { "rifle", "sniper", "rifle-kinetic", "sniper-kinetic" };
            for (var i = 0; i < Plugin.VaultGuns.Value; i++)
            {
                VoidGunsApi.SpawnGun(guns[Random.Range(0, guns.Length)], spot + Ring(i, Mathf.Max(1, Plugin.VaultGuns.Value), 2.4f) + transform.up * 0.4f);
            }

            for (var i = 0; i < humans; i++)
            {
                VoidGunsApi.SpawnShieldCell(spot + Ring(i, humans, 0.6f) + transform.up * 0.3f, 2);
            }

            Plugin.Log.LogInfo($"Void Breach: the vault opens: {alloys} alloys, {Plugin.VaultGuns.Value} guns, {humans} heavy shield cell(s)");
        }

        private Vector3 Ring(int i, int count, float radius)
        {
            // The items are spread evenly around a circle in the hive's local plane. Count is
            // clamped so it never divides by zero.
            var angle = i * Mathf.PI * 2f / Mathf.Max(1, count);
            return (transform.right * Mathf.Cos(angle) + transform.forward * Mathf.Sin(angle)) * radius;
        }

        private void Update()
        {
            if (blown)
            {
                // The burst of explosions lasts 2.5 s, then the whole arena object is destroyed.
                // OnDisable takes it out of All.
                if (Time.time - blownAt > 2.5f)
                {
                    Plugin.Log.LogInfo("Void Breach: the hive is destroyed");
                    Destroy(gameObject);
                }
                else if (Random.value < 0.4f)
                {
                    Blast(1f);
                }

                return;
            }

            FlashLights();
            var me = CG.Game.Player.LocalPlayer.Instance;

            if (me != null && (Inside(me) || Vector3.Distance(me.transform.position, transform.position) < 150f) && Time.time >= nextAlarm)
            {
                // The siren repeats every 8 s, and every 4 s in the last 20 seconds.
                nextAlarm = Time.time + (Left < 20f ? 4f : 8f);
                ExplosionFx.Siren(me.transform.position);
            }

            // The host polls every 0.5 s, and stops polling once Escaped is set.
            if (sector && VoidGunsApi.IsHost && !Escaped && Time.time >= nextCheck)
            {
                nextCheck = Time.time + 0.5f;
                if (AllAboard())
                {
                    Escaped = true;
                    Plugin.Log.LogInfo("Void Breach: the crew escaped the hive");
                }
            }

            if (Left <= 0f)
            {
                Blow(me);
            }
        }

        private void Blow(CG.Game.Player.LocalPlayer me)
        {
            blown = true;
            blownAt = Time.time;
            if (sector)
            {
                // When the hive blows, the sector counts as escaped. Anyone still inside is killed
                // on their own client below.
                Escaped = true;
            }
            for (var i = 0; i < 6; i++)
            {
                Blast(1.5f);
            }

            // Each client kills only its own local player, using 999 default-type damage.
            if (me != null && !me.IsDead && Inside(me))
            {
                var health = me.GetComponentInChildren<CustomCharacterHealth>();
                if (health != null)
                {
                    var type = DataTable<DamageTypesTable>.Instance.defaultDamageType;
                    health.ApplyHitDamage(999f, (OrbitObject)null, type, me.transform.position, Quaternion.identity, false);
                }

                Plugin.Log.LogInfo("Void Breach: still inside when the hive blew");
            }
        }

        /// <summary>One explosion effect somewhere around the hive.</summary>
        private void Blast(float volume)
        {
            ExplosionFx.Play(transform.position + Random.insideUnitSphere * 45f, volume);
        }

        private static void Alarm(Vector3 at)
        {
            ExplosionFx.Alarm(at);
        }

        /// <summary>
        /// Inside: standing on a platform that belongs to the hive, or within 60 m of its centre.
        /// </summary>
        private bool Inside(CG.Game.Player.Player p)
        {
            var platform = p.ZonedPlatform != null ? p.ZonedPlatform.transform : null;
            // Operator precedence groups this as (platform check) || distance.
            return platform != null && platform.IsChildOf(transform) || Vector3.Distance(p.transform.position, transform.position) < 60f;
        }

        /// <summary>Every living human is standing on the crew's own ship.</summary>
        private static bool AllAboard()
        {
            var ship = CG.Game.ClientGame.Current?.PlayerShip != null ? CG.Game.ClientGame.Current.PlayerShip.transform : null;
            if (ship == null)
            {
                return false;
            }

            var counted = 0;
            foreach (var p in HivePlayers.Living)
            {
                if (p == null)
                {
                    continue;
                }

                counted++;
                var platform = p.ZonedPlatform != null ? p.ZonedPlatform.transform : null;
                // A player counts as aboard when their platform's root is the ship's root. A null
                // platform means that player is not aboard.
                if (platform == null || platform.root != ship.root)
                {
                    return false;
                }
            }

            // With no living humans counted, the result is false, so an empty crew never counts as
            // escaped.
            return counted > 0;
        }

        /// <summary>
        /// The countdown clock across the top of the screen, shown only to players near a running self-destruct.
        /// </summary>
        public static void Draw()
        {
            var left = SecondsLeft;
            var me = CG.Game.Player.LocalPlayer.Instance;
            if (left <= 0f || me == null)
            {
                return;
            }

            // The distance test uses the same first unblown clock that SecondsLeft reads.
            var clock = All.Find(x => x != null && !x.blown);
            if (clock == null || Vector3.Distance(me.transform.position, clock.transform.position) > 400f)
            {
                return;                                        // only for whoever's actually in it, or out there fighting
            }

            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 22, fontStyle = FontStyle.Bold };
            }

            var flash = left < 20f && Mathf.Repeat(Time.time, 0.6f) < 0.3f;
            var text = $"HIVE SELF-DESTRUCT  {(int)left / 60}:{(int)left % 60:00}";
            style.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            // A dark copy is drawn 2 px down and to the right first, as a drop shadow.
            GUI.Label(new Rect(2f, 102f, Screen.width, 30f), text, style);
            style.normal.textColor = flash ? Color.white : new Color(1f, 0.25f, 0.2f);
            GUI.Label(new Rect(0f, 100f, Screen.width, 30f), text, style);
        }

        private static GUIStyle style;
    }
}
