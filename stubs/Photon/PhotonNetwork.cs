// Stand-in for Photon PUN's network state and networked components (Photon.Pun), written for this plug-in's own use.
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static Player MasterClient { get; set; }
    }

    public class PhotonView : MonoBehaviour
    {
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
    }
}
