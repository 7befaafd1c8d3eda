// Stand-in for the Void Drones mod's autopilot hooks (VoidDrones.Content), written for this plug-in's own use.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoidDrones.Content
{
    public static class AutopilotHooks
    {
        public static readonly List<(Func<Vector3?> probe, string label)> EvaPoints = new List<(Func<Vector3?>, string)>();

        public static void AddEvaPoint(Func<Vector3?> probe, string label) => EvaPoints.Add((probe, label));
    }
}
