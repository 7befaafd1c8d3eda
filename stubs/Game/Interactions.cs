// Stand-in for the game's ship interactions (CG.Client.Ship.Interactions): the jetpack rack, written for this plug-in.
using System;
using CG.Game.Player;
using UnityEngine;

namespace CG.Client.Ship.Interactions
{
    public class ClickerInteractable : MonoBehaviour
    {
        public event Action ClickStarted;

        public void Click()
        {
            ClickStarted?.Invoke();
        }
    }

    public class JetpackEquipper : MonoBehaviour
    {
        public Transform JetpackMountPoint;

        public void ToggleEquippedItem()
        {
            LocalPlayer me = LocalPlayer.Instance;
            if (me != null) me.HasJetpack = !me.HasJetpack;
        }
    }
}
