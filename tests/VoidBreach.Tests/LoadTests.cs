/*
 * Checks that the plugin loads cleanly, that its settings come up with the expected values and are
 * written to the config file, and that turning test commands off limits the chat command to its
 * info and mission subcommands. Each test starts from a fresh session through the constructor.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace VoidBreach.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one.
        /// </summary>
        public LoadTests() => Session.Reset();

        [Fact]
        public void LoadsWithEveryPatchApplied()
        {
            // Only types that carry the patch attribute directly are counted, because inheritance
            // is off, and the load line must report exactly that number.
            int patches = typeof(Plugin).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyLib.HarmonyPatch), false));
            // The load line and any failure are read back from the captured logger lines, so a
            // patch that fails to apply shows up as "FAILED" here.
            string log = string.Join("\n", BepInEx.Logging.Logger.Lines);
            Assert.Contains($"Void Breach 0.1.1 loaded ({patches} patches)", log);
            Assert.DoesNotContain("FAILED", log);
        }

        [Fact]
        public void EarlierDefaultsLoadAsTheNewOnes()
        {
            Assert.Equal(8f, Plugin.ShaftSwimSpeed.Value);
            Assert.Equal(4f, Plugin.SwimSpeed.Value);
            Assert.Equal(0.48f, Plugin.MusicAmbientVolume.Value);
            Assert.Equal(0.6f, Plugin.MusicActionVolume.Value);
            Assert.Equal(150f, Plugin.TestDistance.Value);
            Assert.Equal(1.2f, Plugin.ScreenGlow.Value);
            // Checking the saved file as well shows the values were written out, not just held in
            // memory.
            string[] saved = File.ReadAllLines(Plugin.Instance.Config.ConfigFilePath);
            // Contains on a string array compares whole lines, so each key must appear with
            // exactly this spacing and value.
            foreach (string line in new[] { "ShaftSwimSpeed = 8", "SwimSpeed = 4", "AmbientVolume = 0.48",
                         "ActionVolume = 0.6", "TestDistance = 150", "ScreenGlow = 1.2" })
                Assert.Contains(line, saved);
        }

        [Fact]
        public void WithTestCommandsOffOnlyInfoAndMissionRun()
        {
            // The setting is restored in the finally block, so an assertion failure cannot leave
            // test commands off for other tests.
            bool was = Plugin.TestCommands.Value;
            Plugin.TestCommands.Value = false;
            try
            {
                foreach (string sub in new[] { "test", "tp", "warden", "clear" })
                    Assert.Equal($"/breach {sub}: test commands are off ([Debug] TestCommands); use info or mission",
                        Session.Chat("/breach " + sub));
                Assert.StartsWith("/breach info: in room Bridge", Session.Chat("/breach info"));
                Assert.StartsWith("/breach mission: the hive mission", Session.Chat("/breach mission"));
            }
            finally
            {
                Plugin.TestCommands.Value = was;
            }
        }
    }
}
