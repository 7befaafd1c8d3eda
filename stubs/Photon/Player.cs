// Stand-in for Photon Realtime's player and receiver groups (Photon.Realtime), written for this plug-in's own use.
namespace Photon.Realtime
{
    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    public class Player
    {
        public Player(int actorNumber, bool isMasterClient)
        {
            ActorNumber = actorNumber;
            IsMasterClient = isMasterClient;
        }

        public int ActorNumber { get; }
        public bool IsMasterClient { get; }
    }
}
