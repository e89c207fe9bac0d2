using UnityEngine;
using UnityEngine.UI;

namespace Antigravity.UI
{
    /// <summary>
    /// Works in edit mode too, so the pattern rescales while the layout is being edited, not only
    /// in play.
    /// </summary>
    [RequireComponent(typeof(Image))]
    [ExecuteAlways]
    public class TiledImageHeightFit : MonoBehaviour
    {
        private Image _image;
        private RectTransform _rt;
        /// <summary>
        /// -1 means nothing applied yet; any real height differs from it.
        /// </summary>
        private float _derniereHauteur = -1f;

        private void Awake()
        {
            _image = GetComponent<Image>();
            _rt = GetComponent<RectTransform>();
        }

        private void OnEnable()
        {
            // Reset so re-enabling always reapplies, even if the height did not change while
            // disabled.
            _derniereHauteur = -1f;
            Appliquer();
        }

        // Appele par Unity quand la hauteur du RectTransform change.
        private void OnRectTransformDimensionsChange()
        {
            Appliquer();
        }

        private void Appliquer()
        {
            if (_image == null) _image = GetComponent<Image>();
            if (_rt == null) _rt = GetComponent<RectTransform>();
            if (_image == null || _rt == null || _image.sprite == null) return;

            float hauteurElement = _rt.rect.height;
            // Skips zero or collapsed heights, which would divide by zero, and repeats of the same
            // height.
            if (hauteurElement <= 0f || Mathf.Approximately(hauteurElement, _derniereHauteur)) return;
            _derniereHauteur = hauteurElement;

            // pixelsPerUnitMultiplier is a magnification factor (1 = no magnify).
            // To render the sprite at element height h preserving its width:
            //   factor = spriteRect.height / h
            _image.pixelsPerUnitMultiplier = _image.sprite.rect.height / hauteurElement;
        }
    }
}
