// Stand-in for Unity's Camera and Screen (UnityEngine): perspective projection to pixels; written for this plug-in.
namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// Screen size here defaults to 1920 by 1080 and can be set, unlike Unity, where width and
        /// height are read-only and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public static Camera main
        {
            get
            {
                foreach (var go in GameObject.live)
                {
                    if (go.tag != "MainCamera") continue;
                    foreach (var c in go.components)
                        if (c is Camera cam && cam.isActiveAndEnabled) return cam;
                }
                return null;
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var t = transform;
            var local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float depth = local.z;
            float w = depth;
            if (Mathf.Abs(w) < 1e-6f) w = w < 0f ? -1e-6f : 1e-6f;
            float f = (float)(1.0 / System.Math.Tan(fieldOfView * 0.5 * System.Math.PI / 180.0));
            float aspect = (float)Screen.width / Screen.height;
            float nx = local.x * f / aspect / w;
            float ny = local.y * f / w;
            return new Vector3((nx + 1f) * 0.5f * Screen.width, (ny + 1f) * 0.5f * Screen.height, depth);
        }
    }
}
