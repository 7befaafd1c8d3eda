// Stand-in for VoidManager's plug-in description and loader (VoidManager), written for this plug-in's own use.
using System;
using System.Collections.Generic;
using System.Reflection;
using VoidManager.Chat.Router;
using VoidManager.ModMessages;
using VoidManager.MPModChecks;

namespace VoidManager.MPModChecks
{
    [Flags]
    public enum MultiplayerType
    {
        Unspecified = 1,
        Client = 2,
        Host = 4,
        Session = 8
    }
}

namespace VoidManager
{
    public abstract class VoidPlugin
    {
        public virtual MultiplayerType MPType => MultiplayerType.Unspecified;
        public virtual string Author => "";
        public virtual string Description => "";
    }

    public static class PluginHandler
    {
        public static readonly List<VoidPlugin> Plugins = new List<VoidPlugin>();

        public static void Load(Assembly asm)
        {
            foreach (Type type in asm.GetTypes())
            {
                if (type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null) continue;
                if (typeof(ChatCommand).IsAssignableFrom(type))
                    CommandHandler.Register((ChatCommand)Activator.CreateInstance(type));
                else if (typeof(VoidPlugin).IsAssignableFrom(type))
                    Plugins.Add((VoidPlugin)Activator.CreateInstance(type));
                else if (typeof(ModMessage).IsAssignableFrom(type))
                    ModMessage.Register((ModMessage)Activator.CreateInstance(type));
            }
        }
    }
}
