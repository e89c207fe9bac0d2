using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Antigravity.UI
{
    /// <summary>
    /// Micro-animations hover/clic pour les menus HUD : scale centre + luminosite + calque de surbrillance.
    ///
    /// Detecte le fond du bouton (enfant `Fond`, sinon `Layer_Base`) pour eclaircir sa couleur,
    /// ainsi que le contour NeonFrameBuilder. Un calque blanc "Highlight" est pose par-dessus le fond
    /// et son alpha monte au survol/clic ; les enfants TMP_Text et "Icon" sont ramenes au premier plan.
    /// Optionnellement (`boostGlowOnHover`), la couleur de l'ombre externe NeonFrameBuilder est
    /// amplifiee au survol et restauree a la sortie.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ButtonHoverClickAnimator : MonoBehaviour
        , IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        [Header("Echelle (toujours centree, voir NormalizePivotToCenter)")]
        public float normalScale = 1f;
        public float hoverScale = 1.035f;
        public float pressedScale = 0.965f;
        [Tooltip("Vitesse de transition (plus haut = plus rapide/reactif).")]
        public float animationSpeed = 14f;

        [Header("Eclaircissement au survol/clic (fond ET contour)")]
        [Tooltip(
            "Multiplie la couleur du fond (le enfant \"Fond\" de GradientRoundedFrame, ou "
            + "\"Layer_Base\" genere par NeonFrameBuilder) ET du contour NeonFrameBuilder - >1 eclaircit. "
            + "ATTENTION : ne suffit PAS seul dans les cas extremes - un fond deja blanc (H1/H4, degrade cuit "
            + "dans la texture) ne peut pas s'eclaircir davantage (clamp a 1.0), et un fond quasi-noir "
            + "(H2/H3/H5) reste quasi-noir meme multiplie par 1.6 (delta de quelques centiemes, invisible). "
            + "Voir highlightOverlay ci-dessous pour la correction.")]
        public bool brightenFillOnInteract = true;
        [Range(1f, 2f)] public float hoverBrightness = 1.3f;
        [Range(1f, 2.2f)] public float pressedBrightness = 1.6f;

        [Header("Calque de surbrillance (corrige le probleme ci-dessus - fonctionne quelle que soit la couleur de base)")]
        [Tooltip(
            "Un calque blanc semi-transparent, en forme du meme sprite arrondi que le fond, pose par-dessus - "
            + "son alpha monte au survol/clic. Contrairement a la multiplication, un calque additif reste visible "
            + "que le fond soit deja blanc (H1/H4) ou quasi-noir (H2/H3/H5), puisqu'il ne depend pas de la "
            + "couleur de depart.")]
        public bool highlightOverlay = true;
        [Range(0f, 0.5f)] public float hoverHighlightAlpha = 0.1f;
        [Range(0f, 0.6f)] public float pressedHighlightAlpha = 0.15f;

        [Header("Glow au survol (seulement utile si le bouton a un glow NeonFrameBuilder actif)")]
        public bool boostGlowOnHover = false;
        [Range(1f, 2f)] public float glowBoostMultiplier = 1.4f;

        RectTransform _rt;
        NeonFrameBuilder _frame;
        Image _fillImage;
        Image _highlightImage;
        Color _baseFillColor;
        Color _baseContourColor;
        bool _hasContour;
        Color _baseGlowColor;
        bool _hasGlow;
        bool _hovering;
        bool _pressed;
        float _targetScale;

        void Awake()
        {
            _rt = GetComponent<RectTransform>();
            _frame = GetComponent<NeonFrameBuilder>();
            // The pivot is centred before any scaling, so every scale change stays centred.
            NormalizePivotToCenter();
            if (_frame != null)
            {
                _baseContourColor = _frame.ContourColor;
                // A fully transparent contour counts as absent and is never recoloured.
                _hasContour = _baseContourColor.a > 0.001f;
            }
        }
        #region ANIMATION
        /// <summary>
        /// Place le pivot au centre pour que le scale parte du centre, en compensant
        /// anchoredPosition pour que le bouton reste visuellement au meme endroit.
        /// </summary>
        void NormalizePivotToCenter()
        {
            var target = new Vector2(0.5f, 0.5f);
            if ((_rt.pivot - target).sqrMagnitude < 0.0001f) return;

            var size = _rt.rect.size;
            var shift = target - _rt.pivot;
            // Pivot (0,0) on a 200x60 rect gives a shift of (0.5,0.5) and a correction of
            // (100,30), which keeps the rect in place.
            var correction = new Vector2(shift.x * size.x, shift.y * size.y);
            _rt.pivot = target;
            _rt.anchoredPosition += correction;
        }

        void EnsureFillImage()
        {
            if (_fillImage != null) return;
            var fond = transform.Find("Fond");
            // Fond is preferred, and Layer_Base is only used when Fond is absent.
            if (fond == null) fond = transform.Find("Layer_Base");
            _fillImage = fond != null ? fond.GetComponent<Image>() : null;
            // Brightening always multiplies this captured colour and never the current one, so
            // repeated hovers do not compound.
            if (_fillImage != null) _baseFillColor = _fillImage.color;
        }

        /// <summary>
        /// Re-detecte le fond et recapture la couleur de base du contour
        /// depuis l'etat actuel du composant NeonFrameBuilder.
        /// </summary>
        public void RefreshBaseColors()
        {
            if (_frame != null)
            {
                _baseContourColor = _frame.ContourColor;
                _hasContour = _baseContourColor.a > 0.001f;
                if (boostGlowOnHover)
                {
                    // Glow is captured only if boostGlowOnHover is on at the time of the call.
                    _baseGlowColor = _frame.OmbreExterneCouleur;
                    _hasGlow = _baseGlowColor.a > 0.001f;
                }
            }

            EnsureFillImage();
            // This overwrites the base with the current fill colour. Call it while the button is
            // at rest, or the brightened colour becomes the new base.
            if (_fillImage != null) _baseFillColor = _fillImage.color;
        }

        void EnsureHighlightImage()
        {
            if (_highlightImage != null) return;
            EnsureFillImage();

            // Reutilise un enfant "Highlight" existant, sinon en cree un qui couvre
            // tout le bouton et est ignore par le layout.
            var highlight = transform.Find("Highlight");
            GameObject go;
            if (highlight != null)
            {
                go = highlight.gameObject;
            }
            else
            {
                go = new GameObject("Highlight", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                go.transform.SetParent(transform, false);
                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = Vector2.zero;
                // The new overlay stretches over the whole button. ignoreLayout stops layout
                // groups on the button from placing it.
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                var le = go.AddComponent<LayoutElement>();
                le.ignoreLayout = true;
            }

            _highlightImage = go.GetComponent<Image>();
            if (_highlightImage == null) _highlightImage = go.AddComponent<Image>();
            _highlightImage.raycastTarget = false;
            if (_fillImage != null)
            {
                // Copying sprite, type and material gives the overlay the rounded shape of the
                // fill. With no fill it is a plain rectangle.
                _highlightImage.sprite = _fillImage.sprite;
                _highlightImage.type = _fillImage.type;
                _highlightImage.material = _fillImage.material;
            }
            // It starts fully transparent, so creating it changes nothing on screen.
            _highlightImage.color = new Color(1f, 1f, 1f, 0f);
            // UI draws in sibling order, so moving the overlay last puts it over the fill.
            go.transform.SetAsLastSibling();

            // Les textes et l'icone repassent au-dessus du calque de surbrillance.
            var iconsFirst = new System.Collections.Generic.List<Transform>();
            foreach (Transform child in transform)
            {
                if (child == go.transform) continue;
                if (child.GetComponent<TMP_Text>() != null || child.name == "Icon")
                    iconsFirst.Add(child);
            }
            foreach (var icon in iconsFirst)
                icon.SetAsLastSibling();
        }
        #endregion
        void OnEnable()
        {
            // A button disabled while hovered or pressed gets back its resting fill, contour,
            // overlay and glow, before the glow is captured again.
            if (_hovering || _pressed) OnPointerExit(null);
            // Re-capture le glow ici aussi, pas seulement dans Awake, puis remet le bouton au repos.
            if (boostGlowOnHover && _frame != null)
            {
                _baseGlowColor = _frame.OmbreExterneCouleur;
                _hasGlow = _baseGlowColor.a > 0.001f;
            }
            // A button disabled while hovered or pressed comes back at normal scale with no
            // pending state.
            _hovering = false;
            _pressed = false;
            _targetScale = normalScale;
            if (_rt != null) _rt.localScale = Vector3.one * normalScale;
        }

        void Update()
        {
            if (_rt == null) return;
            // Compare le scale ACTUEL .x au _targetScale (une valeur scalaire unique).
            var cur = _rt.localScale.x;
            // Only x is compared because x and y are always written together. z is forced to 1.
            if (Mathf.Approximately(cur, _targetScale)) return;
            // At speed 14 and 60 fps, each frame closes about 23% of the remaining gap. When the
            // product exceeds 1, Lerp clamps it and the scale snaps.
            var next = Mathf.Lerp(cur, _targetScale, Time.unscaledDeltaTime * animationSpeed);
            _rt.localScale = new Vector3(next, next, 1f);
        }

        void RefreshTarget()
        {
            // Pressed takes priority over hover.
            _targetScale = _pressed ? pressedScale : (_hovering ? hoverScale : normalScale);
            RefreshBrightness();
        }

        void RefreshBrightness()
        {
            if (brightenFillOnInteract)
            {
                // Only RGB is scaled and alpha is kept; k = 1 restores the base. A base of 0.5 at
                // 1.3 gives 0.65.
                var k = _pressed ? pressedBrightness : (_hovering ? hoverBrightness : 1f);
                EnsureFillImage();
                if (_fillImage != null)
                    _fillImage.color = new Color(
                        _baseFillColor.r * k, _baseFillColor.g * k, _baseFillColor.b * k, _baseFillColor.a);
                if (_hasContour && _frame != null)
                    _frame.SetContourColor(new Color(
                        _baseContourColor.r * k, _baseContourColor.g * k, _baseContourColor.b * k, _baseContourColor.a));
            }

            if (highlightOverlay)
            {
                EnsureHighlightImage();
                if (_highlightImage != null)
                {
                    // At rest the overlay is hidden with alpha 0 rather than removed.
                    var a = _pressed ? pressedHighlightAlpha : (_hovering ? hoverHighlightAlpha : 0f);
                    _highlightImage.color = new Color(1f, 1f, 1f, a);
                }
            }
        }
        #region MOUSE EVENTS
        /// <summary>
        /// Gestion du survol du boutton, change l'effet d'animation.
        /// Si boostGlowOnHover est actif, amplifie l'alpha de l'ombre externe NeonFrameBuilder.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovering = true;
            RefreshTarget();
            // _hasGlow is only set while boostGlowOnHover is on. The clamp keeps alpha at 1 or
            // below, so 0.8 x 1.4 gives 1.
            if (boostGlowOnHover && _hasGlow)
            {
                var c = _baseGlowColor;
                c.a = Mathf.Clamp01(_baseGlowColor.a * glowBoostMultiplier);
                _frame.SetOmbreExterneCouleur(c);
            }
        }
        /// <summary>
        /// Remet par defaut l'animation du boutton
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            _hovering = false;
            // Leaving also clears pressed, so dragging out while held drops the pressed look.
            _pressed = false;
            RefreshTarget();
            // This restores the captured base glow and not the boosted value.
            if (boostGlowOnHover && _hasGlow) _frame.SetOmbreExterneCouleur(_baseGlowColor);
        }
        /// <summary>
        /// Gestion du pressage du boutton
        /// </summary>
        /// <param name="eventData"></param>
        public void OnPointerDown(PointerEventData eventData)
        {
            _pressed = true;
            RefreshTarget();
        }
        /// <summary>
        /// Fin du pressage : retour a l'etat survol ou repos
        /// </summary>
        /// <param name="eventData"></param>
        public void OnPointerUp(PointerEventData eventData)
        {
            _pressed = false;
            // After release, _hovering alone decides between hover and normal.
            RefreshTarget();
        }
        #endregion
    }
}
