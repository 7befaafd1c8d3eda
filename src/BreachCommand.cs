/*
 * Handles the "/breach" chat command. The argument text is split into lowercase words, and the
 * first word picks a subcommand. Every subcommand except info and mission is refused unless
 * [Debug] TestCommands is on. Each accepted subcommand passes its remaining words to TestHive or
 * HiveMission, which return a reply text, and that reply is echoed with the subcommand in front.
 */
using VoidBreach.Hive;
using VoidManager.Utilities;

namespace VoidBreach
{
    // "/breach" commands, through VoidManager's chat router.
    public class BreachCommand : VoidManager.Chat.Router.ChatCommand
    {
        public override string[] CommandAliases() { return new[] { "breach" }; }
        public override string Description() => "Void Breach: test, tp, warden, info, clear, mission";
        public override string[] UsageExamples() => new[]
        {
            "/breach test", "/breach test 1234", "/breach test basic",
            "/breach tp", "/breach tp out", "/breach tp core", "/breach warden", "/breach warden hp 20", "/breach info",
            "/breach clear",
            "/breach mission",
        };

        public override void Execute(string arguments)
        {
            // A null argument string becomes empty. Lowercasing and dropping empty entries turn "
            // Warden  HP 20% " into warden, hp, 20%, so case and extra spaces don't matter.
            string[] words = (arguments ?? string.Empty).Trim().ToLowerInvariant()
                .Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            // With no words, sub is empty. It is refused while test commands are off, and it gets
            // the usage text while they are on.
            string sub = words.Length > 0 ? words[0] : string.Empty;
            // "/breach info" and "/breach mission" always work; the others need [Debug] TestCommands.
            if (!Plugin.TestCommands.Value && sub != "info" && sub != "mission")
            {
                Messaging.Echo("/breach " + sub + ": test commands are off ([Debug] TestCommands); use info or mission", true);
                return;
            }
            string response;
            switch (sub)
            {
                case "test":
                    // The second word, or null when there is none, is handed to TestHive.Build
                    // unparsed.
                    response = TestHive.Build(words.Length > 1 ? words[1] : null);
                    break;
                case "tp":
                    response = TestHive.Teleport(words.Length > 1 ? words[1] : null);
                    break;
                case "warden":
                    float hp;
                    // Health is set only by the form warden hp <number>. A trailing % is trimmed,
                    // so "hp 20%" passes 20, while "hp x" or a bare "hp" falls back to plain
                    // Warden().
                    response = words.Length > 2 && words[1] == "hp" &&
                               float.TryParse(words[2].TrimEnd('%'), out hp)
                        ? TestHive.WardenHealth(hp)
                        : TestHive.Warden();
                    break;
                case "info":
                    response = TestHive.Info();
                    break;
                case "clear":
                    response = TestHive.Clear();
                    break;
                case "mission":
                    response = Mission.HiveMission.Status();
                    break;
                default:
                    response = "use test, tp, warden, info, clear or mission";
                    break;
            }
            // Every branch, unknown words included, reaches this line, so each call echoes exactly
            // one reply.
            Messaging.Echo("/breach " + sub + ": " + response, true);
        }
    }
}
