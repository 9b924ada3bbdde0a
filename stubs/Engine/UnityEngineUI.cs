// Stand-in for Unity's UI (UnityEngine.UI): graphics hold the values set on them so the host can print
// what is visible. Nothing is drawn.
namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// Does nothing here; Unity marks the graphic for layout, vertex and material rebuild.
        /// </summary>
        public void SetAllDirty() { }
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public sealed class Text : Graphic
    {
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
        public string text { get; set; } = "";
        public float lineSpacing { get; set; } = 1f;
        public float pixelsPerUnit => 1f;

        /// <summary>
        /// Ignores extents, alignment and line spacing, which Unity copies into the settings.
        /// </summary>
        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
            => new TextGenerationSettings { font = font, fontSize = fontSize, fontStyle = fontStyle, richText = supportRichText, horizontalOverflow = horizontalOverflow };
    }

    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}
