using System.Collections.Generic;
using UnityEngine;

namespace VoidBreach.Hive
{
    /// <summary>
    /// The damaged section's gravity: off, with failing red lights, until
    /// Restore turns it back on through the controller's override and warms
    /// the lights up again.
    /// </summary>
    internal class HiveGravity : MonoBehaviour
    {
        public readonly List<Light> Lights = new List<Light>();
        public bool On;
        public GravityController Controller;

        public void Restore()
        {
            // Restoring is one way. Calling it again does nothing.
            if (On) return;
            On = true;
            // The override reads On each time it is called, so it follows the field rather than a
            // captured value.
            Controller?.SetGravityOverride(() => On);
            var warm = Plugin.HollowStyle.Value ? Color.Lerp(Plugin.GlowColor.Value, Color.white, 0.35f) : new Color(1f, 0.95f, 0.85f);
            foreach (var l in Lights)
            {
                // Only lights whose GameObject is named "Light" are changed; other lights in the
                // list are left alone.
                if (l != null && l.gameObject.name == "Light")
                {
                    l.color = warm;
                    HiveLight.Set(l, Plugin.LightLumens.Value);
                }
            }
            Plugin.Log.LogInfo("Void Breach: the damaged section's gravity is back on");
        }

        private static readonly Color Failing = new Color(0.7f, 0.12f, 0.08f);
        private float nextFlicker;

        private void Update()
        {
            if (On || Time.time < nextFlicker) return;
            nextFlicker = Time.time + Random.Range(0.05f, 0.35f);
            foreach (var l in Lights)
            {
                if (l != null && l.gameObject.name == "Light")
                {
                    l.color = Failing;
                    // mostly a low red glow, now and then a bright flash or a drop to nothing
                    var roll = Random.value;
                    // Each flicker gives 10% at 90%, 15% off, and 75% at 25% of normal lumens.
                    HiveLight.Set(l, Plugin.LightLumens.Value * (roll < 0.1f ? 0.9f : roll < 0.25f ? 0f : 0.25f));
                }
            }
        }
    }
}
