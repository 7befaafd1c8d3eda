// Stand-in for Opsive's character locomotion (Opsive.UltimateCharacterController.Character), written for this plug-in.
using UnityEngine;

namespace Opsive.UltimateCharacterController.Character
{
    public class LookSource
    {
        public float Pitch;
    }

    public class UltimateCharacterLocomotion : MonoBehaviour
    {
        public bool Grounded { get; set; }
        public bool UseGravity { get; set; } = true;
        public LookSource LookSource { get; set; } = new LookSource();
        public float Mass = 1f;
        // Every force added so far; the host reads (and may zero) it.
        public Vector3 ExternalForce;
        public Transform MovingPlatform { get; private set; }

        /// <summary>
        /// frames is ignored and the whole force lands at once; Opsive spreads it over that many
        /// frames.
        /// </summary>
        public void AddForce(Vector3 force, int frames = 1, bool scaleByMass = true)
        {
            ExternalForce += scaleByMass ? force / Mass : force;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool snapAnimator = true, bool stopAllAbilities = true, bool resetVelocity = true)
        {
            transform.SetPositionAndRotation(position, rotation);
        }

        public void SetMovingPlatform(Transform platform, bool platformOverride = false)
        {
            MovingPlatform = platform;
        }
    }
}
