// Stand-in for the game's sound snapshots (CG.Client.Audio), written for this plug-in.
using System.Runtime.CompilerServices;
using CG.Game.Player;
using FMODUnity;
using Gameplay.SpacePlatforms;
using UnityEngine;

namespace CG.Client.Audio
{
    public class SnapshotController : MonoBehaviour
    {
        [SerializeField] private StudioGlobalParameterTrigger inSpaceParameterTrigger;
        private SpacePlatform zoned;
        public SpacePlatform CurrentPlatform;

        public StudioGlobalParameterTrigger InSpaceParameterTrigger
        {
            get => inSpaceParameterTrigger;
            set => inSpaceParameterTrigger = value;
        }

        private void Update()
        {
            LocalPlayer me = LocalPlayer.Instance;
            SpacePlatform now = me != null ? me.ZonedPlatform : null;
            if (now != zoned)
            {
                zoned = now;
                OnPlatformSet(now);
            }
            UpdateInSpace();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPlatformSet(SpacePlatform newPlatform)
        {
            CurrentPlatform = newPlatform;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateInSpace()
        {
            if (inSpaceParameterTrigger == null) return;
            LocalPlayer me = LocalPlayer.Instance;
            inSpaceParameterTrigger.Value = me != null && me.ZonedPlatform == null ? 1f : 0f;
            inSpaceParameterTrigger.TriggerParameters();
        }
    }
}
