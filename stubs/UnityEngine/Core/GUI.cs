// Stand-in for Unity's immediate-mode GUI (UnityEngine): labels and textures recorded for the host; written for this plug-in.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        MiddleCenter
    }

    public enum FontStyle
    {
        Bold
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        public static readonly List<(string text, Rect rect, Color color)> Labels = new List<(string, Rect, Color)>();
        public static readonly List<(Rect rect, Color color)> Textures = new List<(Rect, Color)>();

        public static GUISkin skin { get; set; } = new GUISkin();

        public static Color color { get; set; } = Color.white;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>
        /// This stub records the text, rectangle and style colour in Labels instead of drawing,
        /// unlike Unity, and it ignores font size, font style, alignment and GUI.matrix.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Labels.Add((text, position, style.normal.textColor));

        /// <summary>
        /// This stub records only the rectangle and the current GUI.color in Textures, ignoring the
        /// image, while Unity draws it.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) => Textures.Add((position, color));
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var pivot = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle)) * Matrix4x4.Translate(-pivot) * GUI.matrix;
        }
    }
}
