// Stand-in for Photon Realtime's player and receiver groups (Photon.Realtime), written for this plug-in's own use.
namespace Photon.Realtime
{
    public enum ReceiverGroup : byte
    {
        Others = 0
    }

    public class Player
    {
        public Player(int actorNumber, bool isMasterClient)
        {
            IsMasterClient = isMasterClient;
        }

        public bool IsMasterClient { get; }
    }
}
