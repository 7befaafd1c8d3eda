/*
 * Copies the ship's jetpack rack into the hive and makes the copy act as a remote switch for the
 * ship's real rack. Add clones the rack inside an inactive holder and strips the copy's
 * JetpackEquipper and Photon components. It then attaches a HiveRack with its clicker and jetpack
 * model already set, turns the copy, activates the holder, and shifts the copy so its visible
 * centre sits on the requested point. Once active, the copy's click event runs Toggle, and Update
 * keeps the copied jetpack model in step with the local player.
 */
using CG.Client.Ship.Interactions;
using CG.Game.Player;
using UnityEngine;

namespace VoidBreach.Hive
{
    /// <summary>
    /// A copy of the ship's jetpack rack for the hive. Its equippers and network components are stripped. Clicking
    /// the copy toggles the jetpack through the ship's own rack, which is looked up again every time it is used.
    /// </summary>
    internal class HiveRack : MonoBehaviour
    {
        /// <summary>
        /// The copy's ClickerInteractable, set by Add before the holder is activated so that
        /// OnEnable can subscribe to it; if the ship's rack has none, the copy ignores clicks.
        /// </summary>
        private ClickerInteractable clicker;
        /// <summary>
        /// The jetpack model under the copy's mount point, or null, in which case Update does
        /// nothing.
        /// </summary>
        private GameObject jetpack;

        /// <summary>
        /// Turns a direction a quarter turn about world up; for example, (0, 0, 1) becomes (1, 0,
        /// 0).
        /// </summary>
        public static Vector3 FacingFor(Vector3 front)
        {
            return Quaternion.Euler(0f, 90f, 0f) * front;
        }

        public static GameObject Add(Transform parent, Vector3 localPoint, Vector3 localForward)
        {
            var shipRack = ShipRack();
            if (shipRack == null)
            {
                Plugin.Log.LogWarning("Void Breach: no jetpack rack on the ship to copy; the hive has none");
                return null;
            }

            var holder = new GameObject("JetpackRack");
            holder.SetActive(false);                         // every Awake in here must see the parts already wired, not the ship's
            holder.transform.SetParent(parent, false);

            var copy = Object.Instantiate(shipRack.gameObject, holder.transform);
            copy.name = "JetpackRack_Copy";

            // The mount point is read before the equippers are destroyed, because it is only
            // reachable through them. The copy's root always carries one, since shipRack is that
            // component on the copied object.
            var mount = copy.GetComponent<JetpackEquipper>().JetpackMountPoint;
            foreach (var equipper in copy.GetComponentsInChildren<JetpackEquipper>(true))
            {
                // DestroyImmediate is used rather than Destroy so that the components are gone in
                // this same frame, before the holder is activated below.
                Object.DestroyImmediate(equipper);
            }

            foreach (var network in copy.GetComponentsInChildren<Photon.Pun.MonoBehaviourPun>(true))
            {
                Object.DestroyImmediate(network);
            }

            foreach (var view in copy.GetComponentsInChildren<Photon.Pun.PhotonView>(true))
            {
                Object.DestroyImmediate(view);
            }

            var rack = copy.AddComponent<HiveRack>();
            rack.clicker = copy.GetComponent<ClickerInteractable>();
            // The first child of the mount is taken as the jetpack model; an empty or missing
            // mount leaves it null.
            rack.jetpack = mount != null && mount.childCount > 0 ? mount.GetChild(0).gameObject : null;

            // The copy looks along localForward with world up, then gets an extra yaw of RackYaw
            // degrees from the settings.
            copy.transform.localRotation = Quaternion.LookRotation(localForward, Vector3.up)
                                           * Quaternion.Euler(0f, Plugin.RackYaw.Value, 0f);
            copy.transform.localPosition = Vector3.zero;

            // Activation runs OnEnable on the new HiveRack, which subscribes Toggle to the
            // clicker.
            holder.SetActive(true);

            // This must come after activation: RendererBounds skips inactive renderers, so
            // measuring earlier would find none.
            var bounds = RendererBounds(copy);
            // Moves the copy so its bounds centre lands on the target. For example, a centre at
            // (1, 2, 0) and a target at (0, 0, 0) move the copy by (-1, -2, 0).
            copy.transform.position += parent.TransformPoint(localPoint) - bounds.center;

            Plugin.Log.LogInfo($"Void Breach: jetpack rack copied from the ship ({bounds.size.x:0.0} x {bounds.size.y:0.0} x {bounds.size.z:0.0} m," +
                               $" clicker {(rack.clicker != null ? "found" : "missing")})");
            return holder;
        }

        private static JetpackEquipper ShipRack()
        {
            var ship = CG.Game.ClientGame.Current?.PlayerShip?.GameObject;
            // The scene-wide fallback can't pick up a hive copy, because every copy has had its
            // equippers removed.
            return ship != null ? ship.GetComponentInChildren<JetpackEquipper>() : FindObjectOfType<JetpackEquipper>();
        }

        private static Bounds RendererBounds(GameObject go)
        {
            var renderers = go.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                // With no renderers the size is zero and the centre is the pivot, so Add places
                // the pivot itself on the point.
                return new Bounds(go.transform.position, Vector3.zero);
            }

            // The bounds start from the first renderer rather than a default Bounds, which would
            // wrongly include the world origin.
            var b = renderers[0].bounds;
            foreach (var r in renderers)
            {
                b.Encapsulate(r.bounds);
            }

            return b;
        }

        private void OnEnable()
        {
            if (clicker != null)
            {
                // Subscribing here and unsubscribing in OnDisable keeps a disabled or destroyed
                // copy from handling clicks.
                clicker.ClickStarted += Toggle;
            }
        }

        private void OnDisable()
        {
            if (clicker != null)
            {
                clicker.ClickStarted -= Toggle;
            }
        }

        private void Toggle()
        {
            var shipRack = ShipRack();
            if (shipRack == null)
            {
                Plugin.Log.LogWarning("Void Breach: the ship's jetpack rack is gone; the hive rack can't work");
                return;
            }

            shipRack.ToggleEquippedItem();
        }

        // The copy has no equipper of its own, so it shows its jetpack only while the local player isn't wearing one.
        private void Update()
        {
            var me = CG.Game.Player.LocalPlayer.Instance;
            // Equal values mean a mismatch. For example, a player wearing a jetpack (true) while
            // the model is shown (true) causes the model to be hidden, and SetActive is called
            // only then.
            if (jetpack != null && me != null && jetpack.activeSelf == me.HasJetpack)
            {
                jetpack.SetActive(!me.HasJetpack);
            }
        }
    }
}
