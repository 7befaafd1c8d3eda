using Photon.Realtime;
using UnityEngine;
using VoidManager.ModMessages;

namespace VoidBreach.Mission
{
    // The word that a sector's hive is built: everyone else in the room
    // builds the same one from its place, facing and seed.
    public class HiveSectorMessage : ModMessage
    {
        internal static void ToOthers(int sectorId, Vector3 at, float yaw, int seed)
        {
            // Outside a room there is nobody to tell.
            if (!Photon.Pun.PhotonNetwork.InRoom) return;

            // Kind 0 in slot 0 marks a build; Handle rejects anything else, so the order of these
            // seven values must match it.
            Send(MyPluginInfo.GUID, GetIdentifier(typeof(HiveSectorMessage)), ReceiverGroup.Others,
                new object[] { 0, sectorId, at.x, at.y, at.z, yaw, seed }, true);
        }

        public override void Handle(object[] arguments, Player sender)
        {
            if (arguments == null || arguments.Length < 7) return;
            // A message with another kind, or fewer than seven values, is dropped without a word.
            if (!(arguments[0] is int kind) || kind != 0) return;

            // only the master client decides where a hive is
            if (sender == null || !sender.IsMasterClient) return;

            // Any value of the wrong boxed type drops the whole message rather than building from
            // a partial place.
            if (!(arguments[1] is int sectorId) || !(arguments[2] is float x) ||
                !(arguments[3] is float y) || !(arguments[4] is float z) ||
                !(arguments[5] is float yaw) || !(arguments[6] is int seed))
                return;

            HiveSector.Build(sectorId, new Vector3(x, y, z), yaw, seed);
        }
    }
}
