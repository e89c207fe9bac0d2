/*
 * Pointer events on the icon recolor its NeonFrameBuilder: entering or leaving starts a timed
 * blend of the contour toward the hover or rest color, which Update advances each frame on
 * unscaled time. Pressing saves the frame's inner shadow color and applies the press color, and
 * releasing, leaving or disabling puts the saved color back. _t at 1 means no blend is running.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Antigravity.UI
{
    /// <summary>
    /// Effets de survol et de clic d'une icône encadrée par un NeonFrameBuilder :
    /// au survol le contour passe en douceur de restContourColor à hoverContourColor
    /// (contourTransitionDuration), à l'appui l'ombre interne prend pressInnerShadowColor
    /// jusqu'au relâchement. Changer restContourColor recolore tout de suite le contour au repos.
    /// </summary>
    [RequireComponent(typeof(NeonFrameBuilder))]
    public class IconInteractionFX : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        [SerializeField] private Color _restContourColor = new Color(0.149f, 0.153f, 0.176f, 1f);
        public Color hoverContourColor = new Color(0.596f, 0.420f, 0.953f, 1f);
        public Color pressInnerShadowColor = new Color(1f, 1f, 1f, 0.05f);
        public float contourTransitionDuration = 0.15f;

        private NeonFrameBuilder _frame;
        private bool _hovered;
        private bool _pressed;
        private Color _innerShadowRepos;
        private Color _from, _to;
        private float _t = 1f;

        public Color restContourColor
        {
            get => _restContourColor;
            set
            {
                _restContourColor = value;
                // While hovered, a new rest color is only stored; leaving the icon later blends
                // the contour toward it.
                if (_hovered) return;
                // Ending any running blend keeps Update from painting over the color applied on
                // the next line.
                _t = 1f;
                Frame?.SetContourColor(value);
            }
        }

        private NeonFrameBuilder Frame => _frame != null ? _frame : (_frame = GetComponent<NeonFrameBuilder>());

        private void OnDisable()
        {
            // Un bouton caché pendant un survol revient au repos.
            if (_pressed) Frame?.SetInnerShadowColor(_innerShadowRepos);
            _hovered = _pressed = false;
            _t = 1f;
            Frame?.SetContourColor(_restContourColor);
        }

        private void Update()
        {
            // With duration 0.15 and frames of 0.05 s, _t goes 0, 0.33, 0.67, 1, so the blend ends
            // on the third frame.
            if (_t >= 1f || Frame == null) return;
            _t = contourTransitionDuration <= 0f ? 1f : Mathf.Clamp01(_t + Time.unscaledDeltaTime / contourTransitionDuration);
            Frame.SetContourColor(Color.Lerp(_from, _to, _t));
        }

        private void StartTransition(Color to)
        {
            if (Frame == null) return;
            // Blending from the frame's current color lets a hover reversed mid-blend continue
            // without a jump.
            _from = Frame.ContourColor;
            _to = to;
            _t = 0f;
            if (contourTransitionDuration <= 0f) { _t = 1f; Frame.SetContourColor(to); }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            StartTransition(hoverContourColor);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
            // Leaving while pressed releases first so the saved inner shadow color comes back.
            if (_pressed) OnPointerUp(eventData);
            StartTransition(_restContourColor);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // A second press before release would otherwise save the press color as the one to
            // restore.
            if (_pressed || Frame == null) return;
            _pressed = true;
            _innerShadowRepos = Frame.InnerShadowColor;
            Frame.SetInnerShadowColor(pressInnerShadowColor);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!_pressed) return;
            _pressed = false;
            Frame?.SetInnerShadowColor(_innerShadowRepos);
        }
    }
}
