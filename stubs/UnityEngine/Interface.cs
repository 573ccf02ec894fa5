// Stand-in for Unity's UI (RectTransform, Canvas, CanvasGroup, UnityEngine.UI, EventSystems) and
// TextMeshPro, written from what the mod calls. Nothing is drawn: the components keep what is set
// on them, rectangles are laid out from anchors, and text sizes are estimated from the characters.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// The transform's position is the pivot; anchoredPosition is read and written through it, from
    /// the reference point the anchors and pivot mark in the parent's rect. A parent that is not a
    /// RectTransform, and a root canvas, span the screen.
    /// </summary>
    public class RectTransform : Transform
    {
        [SerializeField] private Vector2 ancreMin = new Vector2(0.5f, 0.5f), ancreMax = new Vector2(0.5f, 0.5f), pivotR = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        // Changing anchors or pivot keeps anchoredPosition, as in Unity.
        public Vector2 anchorMin { get { return ancreMin; } set { Vector2 a = anchoredPosition; ancreMin = value; anchoredPosition = a; } }
        public Vector2 anchorMax { get { return ancreMax; } set { Vector2 a = anchoredPosition; ancreMax = value; anchoredPosition = a; } }
        public Vector2 pivot { get { return pivotR; } set { Vector2 a = anchoredPosition; pivotR = value; anchoredPosition = a; } }

        public Vector2 anchoredPosition
        {
            get { Vector2 r = Reference(); return new Vector2(localPosition.x - r.x, localPosition.y - r.y); }
            set { Vector2 r = Reference(); localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
        }
        public Vector2 offsetMin
        {
            get { Vector2 a = anchoredPosition; return new Vector2(a.x - sizeDelta.x * pivotR.x, a.y - sizeDelta.y * pivotR.y); }
            set
            {
                Vector2 d = value - offsetMin;
                Vector2 a = anchoredPosition;
                sizeDelta -= d;
                anchoredPosition = new Vector2(a.x + d.x * (1f - pivotR.x), a.y + d.y * (1f - pivotR.y));
            }
        }
        public Vector2 offsetMax
        {
            get { Vector2 a = anchoredPosition; return new Vector2(a.x + sizeDelta.x * (1f - pivotR.x), a.y + sizeDelta.y * (1f - pivotR.y)); }
            set
            {
                Vector2 d = value - offsetMax;
                Vector2 a = anchoredPosition;
                sizeDelta += d;
                anchoredPosition = new Vector2(a.x + d.x * pivotR.x, a.y + d.y * pivotR.y);
            }
        }

        /// <summary>The rectangle in the transform's own space, the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                Canvas c = GetComponent<Canvas>();
                Vector2 taille;
                if (c != null && c.isRootCanvas) taille = new Vector2(Screen.width, Screen.height) / c.scaleFactor;
                else
                {
                    Rect p = RectParent();
                    taille = new Vector2(p.width * (ancreMax.x - ancreMin.x) + sizeDelta.x, p.height * (ancreMax.y - ancreMin.y) + sizeDelta.y);
                }
                return new Rect(-pivotR.x * taille.x, -pivotR.y * taille.y, taille.x, taille.y);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        private Rect RectParent()
        {
            if (parent is RectTransform p) return p.rect;
            return new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);
        }

        private Vector2 Reference()
        {
            Rect p = RectParent();
            return new Vector2(p.x + p.width * (ancreMin.x + (ancreMax.x - ancreMin.x) * pivotR.x),
                               p.y + p.height * (ancreMin.y + (ancreMax.y - ancreMin.y) * pivotR.y));
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public float referencePixelsPerUnit = 100f;
        [SerializeField] private float echelle = 1f;

        public float scaleFactor { get { return echelle; } set { echelle = value; Couvrir(); } }
        /// <summary>The canvas nearest the root among this one and its parents.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas racine = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) racine = c;
                }
                return racine;
            }
        }
        public bool isRootCanvas { get { return rootCanvas == this; } }

        private void Awake() { Couvrir(); }

        // A root canvas drawn over the screen covers it: centred on the screen, scaled by its factor.
        private void Couvrir()
        {
            if (renderMode != RenderMode.ScreenSpaceOverlay || transform.parent != null) return;
            transform.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            transform.localScale = Vector3.one * echelle;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Filled = 3 }
        public enum FillMethod { Radial360 = 4 }
        public enum Origin360 { Top = 2 }

        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
        [SerializeField] private float remplissage = 1f;

        public float fillAmount { get { return remplissage; } set { remplissage = Mathf.Clamp01(value); } }
    }

    public class CanvasScaler : MonoBehaviour
    {
        public float referencePixelsPerUnit = 100f;
    }

    /// <summary>
    /// Empty in this stub: nothing here casts rays or sends pointer events, so IPointerEnterHandler
    /// and IPointerClickHandler are not called by these classes, unlike in Unity with an
    /// EventSystem and a raycaster.
    /// </summary>
    public class GraphicRaycaster : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_FontAsset : ScriptableObject { }

    public enum TextAlignmentOptions { TopLeft = 257, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomRight = 1028 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    /// <summary>
    /// No glyphs: a character is estimated fontSize × 0.55 wide and a line fontSize × 1.2 high;
    /// rich-text tags take no room. A wrapping text breaks between words at the width it is given.
    /// </summary>
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        /// <summary>
        /// enableAutoSizing, fontSizeMin and fontSizeMax are stored but never read. Measuring
        /// always uses fontSize, while TextMeshPro with auto-sizing picks a size between the two
        /// limits to fit the rect.
        /// </summary>
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;

        public float preferredWidth { get { return Mesurer(text, float.PositiveInfinity).x; } }
        public float preferredHeight
        {
            get { return Mesurer(text, textWrappingMode != TextWrappingModes.NoWrap ? rectTransform.rect.width : float.PositiveInfinity).y; }
        }
        public Vector2 GetPreferredValues(string text) { return Mesurer(text, float.PositiveInfinity); }
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            return Mesurer(text, textWrappingMode != TextWrappingModes.NoWrap && width > 0f ? width : float.PositiveInfinity);
        }

        private Vector2 Mesurer(string texte, float largeur)
        {
            if (string.IsNullOrEmpty(texte)) return Vector2.zero;
            float signe = fontSize * 0.55f, plusLarge = 0f;
            int lignes = 0;
            // Any text between angle brackets is dropped as a tag here. TextMeshPro removes only
            // tags it recognises and shows other bracketed text.
            foreach (string ligne in Regex.Replace(texte, "<[^>]*>", "").Split('\n'))
            {
                lignes++;
                float courante = -1f;
                foreach (string mot in ligne.Split(' '))
                {
                    float l = mot.Length * signe;
                    if (courante < 0f) courante = l;
                    else if (courante + signe + l > largeur) { plusLarge = Math.Max(plusLarge, courante); lignes++; courante = l; }
                    else courante += signe + l;
                }
                plusLarge = Math.Max(plusLarge, courante);
            }
            return new Vector2(plusLarge, lignes * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
