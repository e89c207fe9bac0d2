using UnityEngine;
using UnityEngine.UI;

namespace Antigravity.UI
{
    /// <summary>
    /// Fond arrondi en dégradé horizontal (fillLeft -> fillRight), dessiné dans un enfant Image "Fond"
    /// (raycastTarget désactivé) placé sous les autres enfants. showStroke ajoute un liseré plus clair
    /// sur le bord. Build() crée ou rafraîchit "Fond".
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class GradientRoundedFrame : MonoBehaviour
    {
        public Color fillLeft = new Color(0.486f, 0.228f, 0.929f, 1f);
        public Color fillRight = new Color(0.314f, 0.275f, 0.898f, 1f);
        public float cornerRadius = 12f;
        public bool showStroke = true;

        // Largeur (px) et éclaircissement du liseré.
        const float StrokeWidth = 1.5f;
        const float StrokeLighten = 0.35f;

        // Dégradé de gauche à droite ; le liseré éclaircit la bande intérieure du bord.
        private Color FillColor(float x, float distance)
        {
            var c = Color.Lerp(fillLeft, fillRight, x);
            if (!showStroke || distance < -StrokeWidth) return c;
            var light = Color.Lerp(c, Color.white, StrokeLighten);
            light.a = c.a;
            return light;
        }

        private void Start()
        {
            if (transform.Find("Fond") == null) Build();
        }

        public void Build()
        {
            Transform t = transform.Find("Fond");
            GameObject go;
            if (t == null)
            {
                go = new GameObject("Fond", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement));
                go.transform.SetParent(transform, false);
                go.GetComponent<LayoutElement>().ignoreLayout = true;
            }
            else go = t.gameObject;

            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            go.transform.SetAsFirstSibling();

            Vector2 size = ((RectTransform)transform).rect.size;
            float w = Mathf.Max(4f, size.x), h = Mathf.Max(4f, size.y);
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            img.color = Color.white;
            img.sprite = NeonFrameBuilder.MakeSprite(w, h, cornerRadius, d => Mathf.Clamp01(0.5f - d), 0f, FillColor);
        }
    }
}
