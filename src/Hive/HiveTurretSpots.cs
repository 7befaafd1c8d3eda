using System.Collections.Generic;
using UnityEngine;

namespace VoidBreach.Hive
{
    /// <summary>
    /// Mounting points for the hive's turrets. Positions are kept local to the hull, so the same list works
    /// wherever the hull was built.
    /// </summary>
    internal class HiveTurretSpots : MonoBehaviour
    {
        /// <summary>
        /// Each entry is a position and rotation in the hull's local space.
        /// </summary>
        public readonly List<(Vector3 pos, Quaternion rot)> Local = new List<(Vector3, Quaternion)>();
    }
}
