// Stand-in for Unity's UI pieces (Canvas, CanvasGroup, UnityEngine.UI graphics) and TextMeshPro's text components: they keep what is set; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float scaleFactor = 1f, planeDistance = 100f;
        public int sortingOrder;
        public bool overrideSorting, pixelPerfect;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true, ignoreParentGroups;
    }

    public class CanvasRenderer : Component { public bool cull; public void SetAlpha(float alpha) { } }

    public class Font : Object { public Font() { } public Font(string name) { this.name = name; } }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => transform as RectTransform;
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => color = new Color(color.r, color.g, color.b, alpha);
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => color = targetColor;
        public virtual void SetAllDirty() { }
        public virtual void SetVerticesDirty() { }
    }

    public abstract class MaskableGraphic : Graphic { public bool maskable = true; }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite, overrideSprite;
        public Type type;
        public FillMethod fillMethod;
        public float fillAmount = 1f;
        public int fillOrigin;
        public bool preserveAspect, fillClockwise = true;
        public void SetNativeSize() { if (sprite && rectTransform) rectTransform.sizeDelta = sprite.rect.size; }
    }

    public class RawImage : MaskableGraphic { public Texture texture; public Rect uvRect = new(0, 0, 1, 1); }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool supportRichText = true, resizeTextForBestFit;
    }

    public class Selectable : Behaviour { public bool interactable = true; public Graphic targetGraphic; }

    public class Button : Selectable
    {
        public class ButtonClickedEvent
        {
            event Action m_calls;
            public void AddListener(Action call) => m_calls += call;
            public void RemoveListener(Action call) => m_calls -= call;
            public void RemoveAllListeners() => m_calls = null;
            public void Invoke() => m_calls?.Invoke();
        }
        public ButtonClickedEvent onClick = new();
    }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout;
        public float minWidth = -1, minHeight = -1, preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1, flexibleHeight = -1;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : Behaviour
    {
        public float spacing;
        public bool childControlWidth, childControlHeight, childForceExpandWidth = true, childForceExpandHeight = true;
        public TextAnchor childAlignment;
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4610, Baseline = 2050 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f, characterSpacing, lineSpacing, wordSpacing;
        public bool enableAutoSizing, richText = true, enableWordWrapping = true, isRightToLeftText, autoSizeTextContainer;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public TMP_FontAsset font;
        public Material fontSharedMaterial, fontMaterial;
        public Color32 faceColor = new(255, 255, 255, 255), outlineColor = new(0, 0, 0, 255);
        public float outlineWidth;
        public int maxVisibleCharacters = 99999, pageToDisplay = 1;
        public float alpha { get => color.a; set => color = new Color(color.r, color.g, color.b, value); }
        public string GetParsedText() => System.Text.RegularExpressions.Regex.Replace(m_text, "<[^>]*>", "");
        public float preferredWidth => GetParsedText().Length * fontSize * 0.5f;
        public float preferredHeight => fontSize * 1.2f;
        public Vector2 GetPreferredValues() => new(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string text) => new(text.Length * fontSize * 0.5f, preferredHeight);
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = sourceText.Replace("{0}", arg0.ToString());
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}

namespace UnityEngine.PostProcessing
{
    public abstract class PostProcessingModel
    {
        bool m_Enabled;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }
    public class BloomModel : PostProcessingModel
    {
        public struct BloomSettings { public float intensity, threshold, softKnee, radius; public bool antiFlicker; }
        public BloomSettings settings;
    }
    public class PostProcessingProfile : ScriptableObject
    {
        public BloomModel bloom = new();
    }
    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }
}
