// Stand-in for VoidManager's mod-to-mod network messages (VoidManager.ModMessages), written for this plug-in's own use.
using System;
using System.Collections.Generic;
using Photon.Realtime;

namespace VoidManager.ModMessages
{
    public sealed record SentMessage(string Identifier, ReceiverGroup? Group, Player Target, object[] Arguments);

    public abstract class ModMessage
    {
        public static readonly List<SentMessage> Sent = new List<SentMessage>();
        private static readonly Dictionary<string, ModMessage> handlers = new Dictionary<string, ModMessage>();

        public static string GetIdentifier(Type type) => type.FullName;

        /// <summary>
        /// The call is only recorded in Sent, and modGUID and reliable are ignored, while
        /// VoidManager itself sends the message over the network to the chosen receivers.
        /// </summary>
        protected static void Send(string modGUID, string messageHandlerIdentifier, ReceiverGroup receiverGroup, object[] arguments, bool reliable = false) =>
            Sent.Add(new SentMessage(messageHandlerIdentifier, receiverGroup, null, arguments));

        protected static void Send(string modGUID, string messageHandlerIdentifier, Player player, object[] arguments, bool reliable = false) =>
            Sent.Add(new SentMessage(messageHandlerIdentifier, null, player, arguments));

        internal static void Register(ModMessage handler) => handlers[GetIdentifier(handler.GetType())] = handler;

        public static bool Deliver(string identifier, object[] arguments, Player sender)
        {
            if (!handlers.TryGetValue(identifier, out var handler)) return false;
            handler.Handle(arguments, sender);
            return true;
        }

        public abstract void Handle(object[] arguments, Player sender);
    }
}
