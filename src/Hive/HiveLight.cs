using System;
using System.Reflection;
using UnityEngine;

namespace VoidBreach.Hive
{
    /// <summary>A light in HDRP is a light plus an HDAdditionalLightData, and the data is the part that says how much
    /// light the light makes: `light.intensity` alone is ignored by HDRP and the room stays pitch black.  The data is
    /// reached by reflection so a game that renders with a different pipeline still gets its light.</summary>
    internal static class HiveLight
    {
        /// <summary>
        /// Found once by Look(); stays null when no loaded assembly holds the HDRP light data type,
        /// and every later call then skips the HD path.
        /// </summary>
        static Type hdType;
        static MethodInfo setIntensity;
        static object lumen;
        static bool looked, warned;

        static void Look()
        {
            // Only the first call searches; a failed or empty search is not retried, so a pipeline
            // loaded later is never seen.
            if (looked) return;
            looked = true;
            try
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    hdType = assembly.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalLightData");
                    if (hdType == null) continue;

                    var unit = assembly.GetType("UnityEngine.Rendering.HighDefinition.LightUnit");
                    // Without the unit enum there is no way to say lumens, so the search ends with
                    // setIntensity still null.
                    if (unit == null) break;
                    lumen = Enum.Parse(unit, "Lumen");
                    // `IntensityUnit` is a property too, but `SetIntensity` is the setter HDRP itself uses to convert.
                    setIntensity = hdType.GetMethod("SetIntensity", new[] { typeof(float), unit });
                    break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Void Breach lights: HDRP light data not found ({e.Message})"); }
        }

        /// <summary>A point light at {lumens} lumens, without shadows.</summary>
        public static Light Add(GameObject on, Color color, float range, float lumens)
        {
            Look();
            try
            {
                var light = on.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = color;
                light.range = range;
                light.shadows = LightShadows.None;
                // Divided by 100 so the same lumens give a usable intensity outside HDRP, e.g. 800
                // lumens is 8.
                light.intensity = lumens / 100f;       // what a non-HDRP pipeline reads; HDRP takes the data below

                if (hdType != null)
                {
                    // if the object already has its own HD data, use that: a second one on the same GameObject is rejected
                    var hd = on.GetComponent(hdType) ?? on.AddComponent(hdType);
                    setIntensity?.Invoke(hd, new object[] { lumens, lumen });
                }
                return light;
            }
            catch (Exception e)
            {
                // Warned once per session only, so a per-relay failure doesn't flood the log.
                if (!warned) { warned = true; Plugin.Log.LogWarning($"Void Breach lights: couldn't add one ({e.Message}); the hive stays dark"); }
                return null;
            }
        }

        public static void Set(Light light, float lumens)
        {
            if (light == null) return;
            Look();
            light.intensity = lumens / 100f;
            if (hdType != null && setIntensity != null)
            {
                var hd = light.GetComponent(hdType);
                // A failing HD call leaves only the plain intensity set; the exception is
                // swallowed so one bad light doesn't stop a room update.
                if (hd != null) { try { setIntensity.Invoke(hd, new object[] { lumens, lumen }); } catch { } }
            }
        }
    }
}
