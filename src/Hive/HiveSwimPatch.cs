using CG.Game.Player;
using HarmonyLib;
using Opsive.UltimateCharacterController.Character;
using UnityEngine;

namespace VoidBreach.Hive
{
    /// <summary>
    /// Faster zero-G swimming inside the hive. On top of vanilla's thrust, the local player gets extra force along
    /// the facing direction scaled by the swim speed setting, and along up/down scaled by the shaft speed setting.
    ///
    /// Only while swimming inside the hive, only for us, only while gravity is off.
    /// </summary>
    [HarmonyPatch(typeof(SwimZeroGrav), "UpdatePosition")]
    internal static class HiveSwimPatch
    {
        private static void Postfix(SwimZeroGrav __instance)
        {
            var shaft = Plugin.ShaftSwimSpeed.Value;
            var deck = Plugin.SwimSpeed.Value;
            var me = CG.Game.Player.LocalPlayer.Instance;
            if ((shaft <= 1f && deck <= 1f) || me == null || !HiveMarker.Is(me.ZonedPlatform))
            {
                return;
            }

            var traverse = Traverse.Create(__instance);
            // The postfix runs for every SwimZeroGrav, including ones that belong to other
            // players' characters.
            if (traverse.Field("localPlayer").GetValue<CG.Game.Player.LocalPlayer>() != me)
            {
                return;                                      // only swim our own body
            }

            var locomotion = traverse.Field("m_CharacterLocomotion").GetValue<UltimateCharacterLocomotion>();
            var transform = traverse.Field("m_Transform").GetValue<Transform>();
            var input = __instance.ThrustInput;
            // No extra force is added when grounded, when gravity is on, or when there is almost
            // no input.
            if (locomotion == null || transform == null || locomotion.Grounded || locomotion.UseGravity || input.sqrMagnitude < 0.0001f)
            {
                return;
            }

            // the facing pitch folded into the planar input, and one shared normalisation so a diagonal is no faster
            // than a straight line
            var world = transform.rotation * Quaternion.Euler(locomotion.LookSource.Pitch, 0f, 0f) * new Vector3(input.x, 0f, input.z);
            var up = transform.up * input.y;
            var total = (world + up).magnitude;
            if (total > 1f)
            {
                world /= total;
                up /= total;
            }

            var thrust = me.SwimmingZeroGravThrust.Value;
            // Only the extra above 1× is added, so a setting of 1 adds nothing and lower values
            // are treated as 1.
            locomotion.AddForce((world * Mathf.Max(0f, deck - 1f) + up * Mathf.Max(0f, shaft - 1f)) * thrust, 1, true);
        }
    }
}
