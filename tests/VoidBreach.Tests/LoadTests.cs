using System.Linq;
using Xunit;

namespace VoidBreach.Tests
{
    public class LoadTests
    {
        public LoadTests() => Session.Reset();

        [Fact]
        public void LoadsWithEveryPatchApplied()
        {
            int patches = typeof(Plugin).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyLib.HarmonyPatch), false));
            string log = string.Join("\n", BepInEx.Logging.Logger.Lines);
            Assert.Contains($"Void Breach 0.1.1 loaded ({patches} patches)", log);
            Assert.DoesNotContain("FAILED", log);
        }
    }
}
