/*
 * Multiplies the target contour's RGB by hoverBrightness while the pointer is over the row,
 * clamping each channel and keeping alpha, then puts the saved color back on exit or disable. With
 * a factor of 1.8, a channel at 0.4 becomes 0.72 and one at 0.6 clamps to 1.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Antigravity.UI
{
    /// <summary>
    /// Éclaircit le contour du NeonFrameBuilder cible pendant le survol de la ligne,
    /// puis rend la couleur d'origine à la sortie.
    /// </summary>
    public class RowHoverContour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public NeonFrameBuilder target;
        [Range(1f, 3f)] public float hoverBrightness = 1.8f;

        private Color _baseContour;
        private bool _hovered;

        public void OnPointerEnter(PointerEventData eventData)
        {
            // A repeated enter would otherwise save the brightened color as the base.
            if (target == null || _hovered) return;
            _hovered = true;
            _baseContour = target.ContourColor;
            var c = _baseContour;
            target.SetContourColor(new Color(Mathf.Clamp01(c.r * hoverBrightness), Mathf.Clamp01(c.g * hoverBrightness),
                Mathf.Clamp01(c.b * hoverBrightness), c.a));
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (target == null || !_hovered) return;
            _hovered = false;
            target.SetContourColor(_baseContour);
        }

        private void OnDisable()
        {
            if (_hovered) OnPointerExit(null);
        }
    }
}
