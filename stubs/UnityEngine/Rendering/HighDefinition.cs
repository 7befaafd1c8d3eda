// Stand-in for HDRP's light data (UnityEngine.Rendering.HighDefinition), written for this plug-in's own use.
namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity { get; set; }
        public LightUnit lightUnit { get; set; }

        public void SetIntensity(float intensity, LightUnit unit)
        {
            lightUnit = unit;
            this.intensity = intensity;
        }
    }
}
