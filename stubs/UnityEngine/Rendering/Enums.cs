// Stand-in for Unity's rendering enums (UnityEngine, UnityEngine.Rendering), written for this plug-in's own use.
namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum LightType { Spot, Directional, Point }

    public enum LightShadows { None, Hard, Soft }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public enum CullMode { Off, Front, Back }

    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
