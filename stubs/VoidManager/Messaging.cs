// Stand-in for VoidManager's chat output (VoidManager.Utilities), written for this plug-in's own use.
using System.Collections.Generic;

namespace VoidManager.Utilities
{
    public static class Messaging
    {
        public static readonly List<string> Echoes = new List<string>();

        public static void Echo(string message, bool local = true) => Echoes.Add(message);
    }
}
