// Stand-in for Unity's rendering enums (UnityEngine, UnityEngine.Rendering), written for this plug-in's own use.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Point, Bilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum LightType { Point }

    public enum LightShadows { None }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public enum CullMode { Off }

    public enum ShadowCastingMode { Off, On }
}
