/*
 * Sends a seed and arena state from the host to the other players, and on receipt applies that
 * state to the local arena only when the master client sent it and the seeds match.
 */
using Photon.Pun;
using Photon.Realtime;
using VoidBreach.Mission;
using VoidManager.ModMessages;

namespace VoidBreach.Hive
{
    /// <summary>Carries the host's arena state to the other players.</summary>
    public class HiveArenaMessage : ModMessage
    {
        internal static void State(int seed, int state)
        {
            if (PhotonNetwork.InRoom)
                Send(MyPluginInfo.GUID, GetIdentifier(typeof(HiveArenaMessage)), ReceiverGroup.Others, new object[] { seed, state }, true);
        }

        public override void Handle(object[] arguments, Player sender)
        {
            if (arguments == null || arguments.Length < 2 || !(arguments[0] is int seed) || !(arguments[1] is int state))
                return;
            // Only the host's state counts; any other sender is ignored.
            if (sender == null || !sender.IsMasterClient)
                return;

            HiveArena arena = HiveSector.Root != null ? HiveSector.Root.GetComponent<HiveArena>() : null;
            // A different seed means another arena, so the message is dropped. State 1 sets Show's
            // first flag, 2 its second, and any other value clears both.
            if (arena != null && arena.Seed == seed)
                arena.Show(state == 1, state == 2);
        }
    }
}
