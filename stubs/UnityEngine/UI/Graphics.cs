// Stand-in for the Unity engine: UI graphics (Graphic, Image) and masks, holding their values; nothing is drawn.
using System;
using System.Globalization;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    [DisallowMultipleComponent]
    public abstract class Graphic : MonoBehaviour
    {
        static Material s_defaultMaterial;

        [SerializeField] protected Color m_Color = Color.white;
        [SerializeField] protected Material m_Material;
        [SerializeField] bool m_RaycastTarget = true;

        /// <summary>
        /// Setting color only stores it here; Unity's Graphic also marks itself dirty so the change
        /// is redrawn.
        /// </summary>
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The material UI graphics share when none is set.</summary>
        public virtual Material defaultMaterial
        {
            get
            {
                if (s_defaultMaterial == null) s_defaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
                return s_defaultMaterial;
            }
        }

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set => m_Material = value;
        }

        internal static string Hex(Color c)
        {
            Color32 c32 = c;
            return "#" + c32.r.ToString("X2") + c32.g.ToString("X2") + c32.b.ToString("X2") + c32.a.ToString("X2");
        }

        internal override string DescribeInternal() => "color=" + Hex(color);
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type = Type.Simple;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] bool m_PreserveAspect;
        [SerializeField] float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }

        internal override string DescribeInternal()
        {
            string s = "color=" + Hex(color) + " sprite=" + (m_Sprite != null ? (string.IsNullOrEmpty(m_Sprite.name) ? "(unnamed)" : m_Sprite.name) : "none");
            if (m_FillAmount != 1f) s += " fill=" + m_FillAmount.ToString("0.###", CultureInfo.InvariantCulture);
            return s + (enabled ? "" : " (disabled)");
        }
    }

    /// <summary>Clips raycasts to its rect (see EventSystem.RaycastAll).</summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class Mask : MonoBehaviour
    {
        [SerializeField] bool m_ShowMaskGraphic = true;
        public bool showMaskGraphic { get => m_ShowMaskGraphic; set => m_ShowMaskGraphic = value; }
    }

    /// <summary>Clips raycasts to its rect (see EventSystem.RaycastAll).</summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class RectMask2D : MonoBehaviour { }
}
