/*
 * Builds a bulkhead door on a piece's socket and animates it. Add places a child object pushed
 * outward from the socket cell by the doorway depth and turned to face outward, then gives it top
 * and bottom mesh halves, a blocking box collider, two glow strips and a red seal light. Every
 * frame, Update reapplies the strip material and light when Shut changes. While the door isn't
 * shut and someone is in range, it moves an open fraction towards 1, and otherwise back towards 0.
 * It then squashes both halves by an eased version of that fraction.
 */
using CG.Game.Player;
using UnityEngine;

namespace VoidBreach.Hive
{
    /// <summary>
    /// The kit's bulkhead door: two halves that shrink away when someone
    /// comes near, a collider that blocks the doorway while it's mostly shut,
    /// and two glowing strips plus a red seal light that show whether it's
    /// sealed or locked.
    /// </summary>
    internal class HiveDoor : MonoBehaviour
    {
        /// <summary>
        /// The open fraction moves by deltaTime / OpenTime each frame, so a full swing between shut
        /// and open takes 0.45 seconds.
        /// </summary>
        private const float OpenTime = 0.45f;
        private const float StripHeightBelowTop = 0.3f;

        public bool Sealed;
        private Transform top;
        private Transform bottom;
        private BoxCollider block;
        private Renderer[] strips;
        private Light sealLight;
        private float height;
        /// <summary>
        /// 0 is fully shut and 1 is fully open. It is eased before it drives the scales and the
        /// collider.
        /// </summary>
        private float open;
        /// <summary>
        /// Holds the Shut value last shown on the strips and light, so ShowState runs only when
        /// Shut changes.
        /// </summary>
        private bool shownSealed;

        public static HiveDoor Add(Transform piece, KitCatalog.SocketDef socket, int platformLayer)
        {
            var topDef = KitCatalog.Get("Door_Small_Top");
            var bottomDef = KitCatalog.Get("Door_Small_Bottom");
            var dw = socket.doorway;
            // No door without both halves and a doorway to fit them to.
            if (topDef == null || bottomDef == null || dw == null) return null;

            var dir = Placement.Step(socket.dir);
            var outward = new Vector3(dir.x, 0, dir.y);
            var go = new GameObject("Door") { layer = platformLayer };
            go.transform.SetParent(piece, false);
            go.transform.localPosition = new Vector3(socket.cell[0] * KitCatalog.Grid, 0, socket.cell[1] * KitCatalog.Grid) + outward * dw.depth;
            go.transform.localRotation = Quaternion.LookRotation(outward, Vector3.up);
            var door = go.AddComponent<HiveDoor>();
            door.height = dw.height;

            door.top = new GameObject("Top").transform;
            door.top.SetParent(go.transform, false);
            door.top.localPosition = new Vector3(0, dw.height, 0);
            // The top half's pivot sits at the doorway top and its mesh is offset down by the same
            // height. Scaling it on y shrinks it up towards the lintel, while the bottom half
            // shrinks down to the floor.
            AddMesh(door.top, topDef, new Vector3(0, -dw.height, 0));

            door.bottom = new GameObject("Bottom").transform;
            door.bottom.SetParent(go.transform, false);
            AddMesh(door.bottom, bottomDef, Vector3.zero);

            door.block = go.AddComponent<BoxCollider>();
            door.block.center = new Vector3(0, dw.height / 2, -0.09f);
            door.block.size = new Vector3(dw.width + 0.3f, dw.height, 0.3f);

            door.strips = new[]
            {
                Strip(go.transform, new Vector3(0, dw.height - StripHeightBelowTop, 0.2f), dw.width),
                Strip(go.transform, new Vector3(0, dw.height - StripHeightBelowTop, -0.35f), dw.width)
            };
            var lightGo = new GameObject("SealLight");
            lightGo.transform.SetParent(go.transform, false);
            lightGo.transform.localPosition = new Vector3(0, dw.height - 0.6f, 0);
            door.sealLight = HiveLight.Add(lightGo, new Color(1f, 0.12f, 0.08f), 6f, 900f);
            // The light starts off. ShowState, called next, turns it on only when the door is
            // already Sealed or Locked.
            if (door.sealLight != null) door.sealLight.enabled = false;
            door.ShowState();
            return door;
        }

        private static void AddMesh(Transform parent, KitCatalog.PieceDef def, Vector3 offset)
        {
            var go = new GameObject(def.name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = offset;
            go.AddComponent<MeshFilter>().sharedMesh = KitCatalog.MeshOf(def);
            go.AddComponent<MeshRenderer>().sharedMaterials = KitCatalog.MaterialsOf(def);
        }

        private static Renderer Strip(Transform parent, Vector3 at, float width)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Strips lose their cube collider so they never block the doorway themselves.
            Destroy(go.GetComponent<Collider>());
            go.name = "Strip";
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localScale = new Vector3(width * 0.85f, 0.08f, 0.05f);
            return go.GetComponent<Renderer>();
        }

        public bool Locked;
        // True: only players open this door, enemies don't.
        public bool PlayersOnly;
        /// <summary>
        /// A shut door never opens, whoever is near, and its strips and light show red.
        /// </summary>
        public bool Shut => Sealed || Locked;

        private void ShowState()
        {
            shownSealed = Shut;
            var glow = KitCatalog.GlowMaterial(Shut ? new Color(1f, 0.1f, 0.06f) : Plugin.GlowColor.Value);
            foreach (var s in strips) s.sharedMaterial = glow;
            if (sealLight != null) sealLight.enabled = Shut;
        }

        private void Update()
        {
            if (shownSealed != Shut) ShowState();
            var want = !Shut && SomeoneNear();
            open = Mathf.MoveTowards(open, want ? 1f : 0f, Time.deltaTime / OpenTime);
            // Smoothstep of open: 0.5 gives 0.5 and 0.25 gives 0.15625, so the halves start and
            // finish slowly.
            var e = open * open * (3f - 2f * open);
            top.localScale = new Vector3(1, Mathf.Lerp(1f, 0.03f, e), 1);
            bottom.localScale = new Vector3(1, Mathf.Lerp(1f, 0.05f, e), 1);
            // The doorway stays blocked until open passes 0.7 (eased about 0.784), and it blocks
            // again once open falls back below that.
            block.enabled = open < 0.7f;
        }

        private bool SomeoneNear()
        {
            var range = Plugin.DoorRange.Value;
            // Distance is taken from 1.5 m above the door's base.
            var here = transform.position + Vector3.up * 1.5f;
            foreach (var p in HivePlayers.Living)
            {
                if (p != null && Near(p.transform.position, here, range)) return true;
            }
            // Living players are checked first. PlayersOnly skips the enemy positions entirely.
            if (PlayersOnly) return false;
            foreach (var p in HivePlayers.Enemies)
            {
                if (Near(p, here, range)) return true;
            }
            return false;
        }

        private static bool Near(Vector3 at, Vector3 here, float range)
        {
            var d = at - here;
            // The test is a horizontal circle plus a 3.5 m vertical band. With range 4, an offset
            // of (3, 1, 3) gives 18, which is not under 16, so that point is not near.
            return Mathf.Abs(d.y) < 3.5f && new Vector2(d.x, d.z).sqrMagnitude < range * range;
        }
    }
}
