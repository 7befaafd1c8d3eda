/*
 * Sets the mod up when BepInEx loads it, then drives the hive systems every frame. Awake stores
 * the logger, instance and plugin folder for other classes, and binds every setting into static
 * ConfigEntry fields that the rest of the code reads through .Value. It also moves a few settings
 * off older defaults, hands the Warden model to Void Guns and applies each Harmony patch class on
 * its own. Update and OnGUI only forward to the hive, music, drone and drawing classes in a fixed
 * order.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using VoidBreach.Compat;
using VoidBreach.Hive;
using VoidBreach.Mission;

namespace VoidBreach
{
    // Generated HOLLOW hive ships to board and fight through, with Void Guns' enemies, turrets and Warden.
    [BepInPlugin(MyPluginInfo.GUID, MyPluginInfo.Name, MyPluginInfo.Version)]
    [BepInDependency("VoidCrewModdingTeam.VoidManager", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("VoidGuns", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the start of Awake and null until then.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;
        /// <summary>
        /// The folder holding the plugin DLL, since Info.Location is the DLL's path. SetWardenModel
        /// looks for its Warden folder here.
        /// </summary>
        internal static string PluginDir;

        /// <summary>
        /// All of these config entries are bound in Awake. Where an entry has an
        /// AcceptableValueRange, BepInEx clamps an out-of-range value from the file; entries
        /// without a range take any value.
        /// </summary>
        internal static ConfigEntry<bool> HollowStyle;
        internal static ConfigEntry<Color> HullTint;
        internal static ConfigEntry<Color> GlowColor;
        internal static ConfigEntry<float> ScreenGlow;
        internal static ConfigEntry<float> LightLumens;
        internal static ConfigEntry<float> TestDistance;
        internal static ConfigEntry<bool> Breathable;
        internal static ConfigEntry<float> RackYaw;
        internal static ConfigEntry<string> BaseObjective;
        internal static ConfigEntry<int> MissionWeight;
        internal static ConfigEntry<float> MissionDistance;
        internal static ConfigEntry<int> Decks;
        internal static ConfigEntry<int> CellsPerDeck;
        internal static ConfigEntry<int> HiveRadius;
        internal static ConfigEntry<float> ShaftSwimSpeed;
        internal static ConfigEntry<float> SwimSpeed;
        internal static ConfigEntry<int> ZeroGSize;
        internal static ConfigEntry<int> Relays;
        internal static ConfigEntry<Key> RelayKey;
        internal static ConfigEntry<float> RelayHoldTime;
        internal static ConfigEntry<float> DoorRange;

        /// <summary>
        /// Enemy settings. Turrets sits in this group but is bound under the Hull section.
        /// </summary>
        internal static ConfigEntry<bool> EnemiesEnabled;
        internal static ConfigEntry<int> RoomMin;
        internal static ConfigEntry<int> RoomMax;
        internal static ConfigEntry<float> HallChance;
        internal static ConfigEntry<int> WaveSize;
        internal static ConfigEntry<float> PerExtraPlayer;
        internal static ConfigEntry<float> WakeRange;
        internal static ConfigEntry<float> Amount;
        internal static ConfigEntry<int> Turrets;
        internal static ConfigEntry<float> WardenPerExtraPlayer;
        internal static ConfigEntry<float> WardenResetDelay;

        /// <summary>
        /// The three volumes run from 0 to 2; FadeTime has no range.
        /// </summary>
        internal static ConfigEntry<float> MusicVolume;
        internal static ConfigEntry<float> MusicAmbientVolume;
        internal static ConfigEntry<float> MusicActionVolume;
        internal static ConfigEntry<float> MusicFadeTime;

        /// <summary>
        /// TestCommands is bound under Debug, and BreachCommand reads it on every command.
        /// </summary>
        internal static ConfigEntry<float> SelfDestructTime;
        internal static ConfigEntry<float> CalamityBonus;
        internal static ConfigEntry<bool> TestCommands;
        internal static ConfigEntry<int> VaultAlloys;
        internal static ConfigEntry<int> VaultGuns;

        /// <summary>
        /// Runs every frame: the test hive first, then sector tracking, the drone layer and the
        /// music.
        /// </summary>
        private void Update()
        {
            TestHive.Update();
            HiveSector.Update();
            DronesCompat.Update();
            HiveMusic.Update();
        }

        /// <summary>
        /// Unity may call OnGUI several times a frame, once per GUI event, so each Draw runs that
        /// often. Later calls paint over earlier ones.
        /// </summary>
        private void OnGUI()
        {
            HivePower.Draw();
            HiveArena.Draw();
            HiveSelfDestruct.Draw();
        }

        private void Awake()
        {
            Log = Logger;
            Instance = this;
            PluginDir = Path.GetDirectoryName(Info.Location);

            // HollowStyle, Breathable, Turrets and RackYaw say they apply only to hives built
            // after a change; that is the note their descriptions carry.
            HollowStyle = Config.Bind("Look", "HollowStyle", true,
                "Hive interiors in the HOLLOW colours: dark walls, purple screens and lights (else the kit's " +
                "own colours). Applies to hives built after the change.");
            HullTint = Config.Bind("Look", "HullTint", new Color(0.32f, 0.30f, 0.36f, 1f),
                "Multiplies the walls' colours in the HOLLOW style (dark: black).");
            GlowColor = Config.Bind("Look", "GlowColor", new Color(0.62f, 0.16f, 1f, 1f), "The HOLLOW glow: screens and lights.");
            ScreenGlow = Config.Bind("Look", "ScreenGlow", 1.6f, "Brightness of the glowing screens and light strips.");
            LightLumens = Config.Bind("Look", "LightLumens", 2400f, "Brightness of each hall's light (lumens).");
            Breathable = Config.Bind("Hive", "Breathable", true,
                "Hive rooms have air like the ship's: your suit stops using its tank and refills it. Applies " +
                "to hives built after the change.");

            // Values in the file outside a range are clamped, so Decks 9 is read as 5 and Decks 0
            // as 1.
            Decks = Config.Bind("Hive", "Decks", 3, new ConfigDescription(
                "Decks in a generated hive (8 m apart, joined by zero-g ladder shafts). Everyone in a session needs the same value.",
                new AcceptableValueRange<int>(1, 5)));
            CellsPerDeck = Config.Bind("Hive", "CellsPerDeck", 20, new ConfigDescription(
                "About how many 8 m cells each deck grows to. Everyone in a session needs the same value.",
                new AcceptableValueRange<int>(6, 60)));
            HiveRadius = Config.Bind("Hive", "Radius", 4, new ConfigDescription(
                "How far a deck may spread, in 8 m cells to each side (and twice that forward). Everyone in a session needs the same value.",
                new AcceptableValueRange<int>(2, 10)));
            ShaftSwimSpeed = Config.Bind("Hive", "ShaftSwimSpeed", 8f, new ConfigDescription(
                "Inside a hive without a jetpack, floating up and down (the ladder shafts) is this many times the game's zero-g speed.",
                new AcceptableValueRange<float>(1f, 20f)));
            // Must come after the Bind. A file still holding the old default 4 is moved to 8,
            // while a chosen 5 stays as it is.
            ConfigUpgrade.Raise(ShaftSwimSpeed, 4f);
            ZeroGSize = Config.Bind("Hive", "ZeroGSize", 6, new ConfigDescription(
                "Pieces in the hive's damaged section, where the gravity is out until its relay is restored (0: none). Everyone in a session needs the same value.",
                new AcceptableValueRange<int>(0, 20)));
            SwimSpeed = Config.Bind("Hive", "SwimSpeed", 4f, new ConfigDescription(
                "Inside a hive without a jetpack, floating in every other direction (forward, back, sideways) is this many times the game's zero-g speed.",
                new AcceptableValueRange<float>(1f, 20f)));
            // SwimSpeed gets the same move, from an old 2 to 4.
            ConfigUpgrade.Raise(SwimSpeed, 2f);

            // Zero relays is within the range.
            Relays = Config.Bind("Power", "Relays", 2, new ConfigDescription(
                "Power relays in a hive: all of them must be restored before the core's door opens. Everyone in a session needs the same value.",
                new AcceptableValueRange<int>(0, 6)));
            // An Input System Key enum, which BepInEx writes to the file by name.
            RelayKey = Config.Bind("Power", "Key", Key.G, "Key held at a relay to restore its power.");
            RelayHoldTime = Config.Bind("Power", "HoldTime", 4f, "Seconds to hold the key at a relay.");

            EnemiesEnabled = Config.Bind("Enemies", "Enabled", true,
                "Hives are defended by Void Guns' HOLLOW enemies (the host's setting decides).");
            RoomMin = Config.Bind("Enemies", "RoomMin", 1, new ConfigDescription("Fewest defenders in a room (solo).", new AcceptableValueRange<int>(0, 6)));
            RoomMax = Config.Bind("Enemies", "RoomMax", 3, new ConfigDescription("Most defenders in a room (solo).", new AcceptableValueRange<int>(0, 8)));
            // A probability from 0 to 1 for each hall piece.
            HallChance = Config.Bind("Enemies", "HallChance", 0.2f,
                new ConfigDescription("Chance a hall piece has a patrol of one.", new AcceptableValueRange<float>(0f, 1f)));
            WaveSize = Config.Bind("Enemies", "WaveSize", 3,
                new ConfigDescription("Reinforcements when a relay is restored (solo).", new AcceptableValueRange<int>(0, 10)));

            // No range is set, so any float is accepted here.
            PerExtraPlayer = Config.Bind("Enemies", "PerExtraPlayer", 0.5f,
                "Extra share of enemies for each player after the first (0.5 = +50%).");
            Turrets = Config.Bind("Hull", "Turrets", 5, new ConfigDescription(
                "HOLLOW turrets round a hive's hull. They shoot players on EVA, the ship and drones, and can be destroyed (no drops). Their stats are Void Guns' [HOLLOW Turret] settings. Applies to hives built after the change.",
                new AcceptableValueRange<int>(0, 8)));
            Amount = Config.Bind("Enemies", "Amount", 0.85f, new ConfigDescription(
                "All hive enemies (rooms, halls, waves) times this; not the core's guards. 0.85 = 15% fewer (user, 2026-10-29).",
                new AcceptableValueRange<float>(0f, 3f)));

            WardenPerExtraPlayer = Config.Bind("Warden", "PerExtraPlayer", 0.5f,
                "The Warden's extra health for each player after the first (0.5 = +50%). Its base health is Void Guns' [HOLLOW Warden] Health.");
            // Neither Warden entry has a range.
            WardenResetDelay = Config.Bind("Warden", "ResetDelay", 5f,
                "With nobody alive left in the core this long (s), the fight resets: the door opens and the Warden heals.");

            // HiveCalamityPatch reads this whenever a countdown starts. At 0 it does nothing; at
            // 3, 60 s left become 240 s.
            CalamityBonus = Config.Bind("Mission", "CalamityBonus", 0.5f, new ConfigDescription(
                "In a HOLLOW Hive sector the calamity's countdown (the Void Sanction and the like) is this much longer (0.5 = +50%, user 2026-10-31).",
                new AcceptableValueRange<float>(0f, 3f)));

            // Off by default, which leaves only info and mission working in BreachCommand.
            TestCommands = Config.Bind("Debug", "TestCommands", false,
                "The /breach test, tp and warden commands (test hives, teleports, spawning and setting the Warden's health). " +
                "Off in release: only /breach info and /breach mission.");

            SelfDestructTime = Config.Bind("Mission", "SelfDestructTime", 120f,
                "Seconds from the Warden's death until the hive blows (user, 2026-10-31: 2 minutes). Anyone still inside dies; the mission is done either way.");
            VaultAlloys = Config.Bind("Mission", "VaultAlloys", 60, new ConfigDescription(
                "Alloys in the core's vault (solo; +[Enemies] PerExtraPlayer for each player after the first).",
                new AcceptableValueRange<int>(0, 1000)));
            VaultGuns = Config.Bind("Mission", "VaultGuns", 2, new ConfigDescription(
                "Guns in the core's vault (rifles and snipers).", new AcceptableValueRange<int>(0, 8)));

            MusicVolume = Config.Bind("Music", "Volume", 1f, new ConfigDescription(
                "All of the hive's music (0: none).", new AcceptableValueRange<float>(0f, 2f)));
            MusicAmbientVolume = Config.Bind("Music", "AmbientVolume", 0.48f,
                new ConfigDescription("The ambient theme inside a hive.", new AcceptableValueRange<float>(0f, 2f)));
            // Despite its name, Raise also lowers a value: an ambient volume still at the old 0.6
            // becomes 0.48.
            ConfigUpgrade.Raise(MusicAmbientVolume, 0.6f);
            MusicActionVolume = Config.Bind("Music", "ActionVolume", 0.6f,
                new ConfigDescription("The action theme during the Warden's fight.", new AcceptableValueRange<float>(0f, 2f)));
            // An action volume still at the old 1 becomes 0.6, while any other saved value is
            // kept.
            ConfigUpgrade.Raise(MusicActionVolume, 1f);
            MusicFadeTime = Config.Bind("Music", "FadeTime", 2f, "Seconds to fade between the themes.");

            // WakeRange and DoorRange are in metres and have no range limits.
            WakeRange = Config.Bind("Enemies", "WakeRange", 22f,
                "A room's defenders appear when a player comes this close (m), on its deck.");
            DoorRange = Config.Bind("Hive", "DoorRange", 4.5f, "A hive door opens when someone is this close (m).");
            RackYaw = Config.Bind("Hive", "RackYaw", 0f,
                "Extra turn (degrees) of the hive's jetpack rack, if it faces the wrong way. Applies to hives built after the change.");
            BaseObjective = Config.Bind("Mission", "BaseObjective", "",
                "The game objective the HOLLOW Hive mission copies its mission logic, rewards and encounters from " +
                "(any part of its asset or shown name; the log lists them all). Empty: the first main objective. " +
                "Applies on the next game start.");
            MissionWeight = Config.Bind("Mission", "Weight", 1, new ConfigDescription(
                "How often new runs offer the HOLLOW Hive: it's added this many times to the main objectives the game picks from (0: never). Applies to new runs.",
                new AcceptableValueRange<int>(0, 20)));
            // No range is set for the hive's distance.
            MissionDistance = Config.Bind("Mission", "Distance", 700f, "How far ahead of the arriving ship the hive is built (m).");

            TestDistance = Config.Bind("Debug", "TestDistance", 150f,
                "How far in front of you \"/breach test\" builds the test hive's entrance (m).");
            // The default used to be 60; raise an old config's 60 to the new one.
            ConfigUpgrade.Raise(TestDistance, 60f);

            // Both calls run before any Harmony patch is applied.
            GiveWardenModel();
            HiveSelfDestruct.Hook();

            // The plugin GUID serves as the Harmony id that tags every patch this instance makes.
            Harmony harmony = new Harmony(MyPluginInfo.GUID);
            int patched = 0;
            int failed = 0;
            // Patch classes are found by their HarmonyPatch attribute and applied one at a time. A
            // class that throws is logged and skipped while the others still apply; for example, 6
            // classes with one bad gives "5 patches, 1 FAILED".
            foreach (System.Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // inherit is false, so only attributes declared on the type itself count.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                    continue;
                try
                {
                    // The class processor applies all of that class's patch methods, so one
                    // failure counts against the whole class.
                    harmony.CreateClassProcessor(type).Patch();
                    patched++;
                }
                catch (System.Exception e)
                {
                    failed++;
                    Log.LogError("Void Breach: patch " + type.FullName + " failed and was skipped: " + e.GetBaseException().Message);
                }
            }

            // The FAILED part appears only when at least one class failed.
            Log.LogInfo(MyPluginInfo.Name + " " + MyPluginInfo.Version + " loaded (" + patched + " patches" +
                        (failed > 0 ? ", " + failed + " FAILED" : "") + ")");
        }

        // The Void Guns call is in its own method, so that an older Void Guns without it fails inside the try.
        private static void GiveWardenModel()
        {
            // Only a MissingMethodException is caught here. Other exceptions from Void Guns pass
            // on to Awake.
            try
            {
                SetWardenModel();
            }
            catch (System.MissingMethodException)
            {
                Log.LogError("Void Breach: this Void Guns is too old for the Warden (needs its API 3); update Void Guns");
            }
        }

        private static void SetWardenModel()
        {
            // The Warden folder inside PluginDir. A false result from Void Guns is only logged,
            // and loading carries on.
            string dir = Path.Combine(PluginDir, "Warden");
            if (!VoidGuns.VoidGunsApi.SetWardenModel(dir))
                Log.LogWarning("Void Breach: no Warden model in " + dir);
        }
    }

    /// <summary>
    /// Metadata for VoidManager, kept apart from the BepInEx plugin class.
    /// </summary>
    public class VoidManagerPlugin : VoidManager.VoidPlugin
    {
        /// <summary>
        /// Unspecified, Client, Host and Session are OR'd into one flags value.
        /// </summary>
        public override VoidManager.MPModChecks.MultiplayerType MPType =>
            VoidManager.MPModChecks.MultiplayerType.Unspecified | VoidManager.MPModChecks.MultiplayerType.Client |
            VoidManager.MPModChecks.MultiplayerType.Host | VoidManager.MPModChecks.MultiplayerType.Session;
        public override string Author => "NorteTra";
        public override string Description => "Board and fight through generated HOLLOW hive ships.";
    }
}
