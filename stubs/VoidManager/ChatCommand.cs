// Stand-in for VoidManager's chat command router (VoidManager.Chat.Router), written for this plug-in's own use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VoidManager.Chat.Router
{
    public abstract class ChatCommand
    {
        public abstract string[] CommandAliases();
        public abstract string Description();
        public virtual string[] UsageExamples() => new[] { "/" + CommandAliases()[0] };
        public abstract void Execute(string arguments);
    }

    public static class CommandHandler
    {
        private static readonly List<ChatCommand> commands = new List<ChatCommand>();

        internal static void Register(ChatCommand command) => commands.Add(command);

        public static bool Execute(string line)
        {
            if (line == null || !line.StartsWith("/")) return false;
            string[] parts = line.Substring(1).Split(new[] { ' ' }, 2);
            var command = commands.FirstOrDefault(c =>
                c.CommandAliases().Any(a => string.Equals(a, parts[0], StringComparison.OrdinalIgnoreCase)));
            if (command == null) return false;
            command.Execute(parts.Length > 1 ? parts[1] : "");
            return true;
        }
    }
}
