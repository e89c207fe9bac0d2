using UnityEngine;
using UnityEngine.UI;

namespace Antigravity.UI
{
    // Bouton deux etats (H2 off / H5 on) pour les actions de scope Bibliotheque (Equip / Set).
    // Change la couleur du contour via NeonFrameBuilder.SetContourColor.
    // Optionnel : swap d'icone via iconImage + offIcon + onIcon.
    [RequireComponent(typeof(NeonFrameBuilder))]
    [RequireComponent(typeof(Button))]
    public class ToggleAccentButton : MonoBehaviour
    {
        [Header("Etat off (H2)")]
        public Color offContour = new Color(0.6157f, 0.3059f, 0.8667f, 0.55f); // violet H2 #9d4edd

        [Header("Etat on (H5)")]
        public Color onContour = new Color(0.984f, 0.573f, 0.235f, 1f);     // orange H5 #fb923c

        [Header("Icone swap optionnelle (laisser vide si non utilise)")]
        public Image iconImage;
        public Sprite offIcon;
        public Sprite onIcon;

        public bool startOn;

        public bool IsOn { get; private set; }

        private NeonFrameBuilder _frame;
        private Button _button;
        private ButtonHoverClickAnimator _animator;

        private void Awake()
        {
            _frame = GetComponent<NeonFrameBuilder>();
            _button = GetComponent<Button>();
            // Optional component; Apply checks it for null.
            _animator = GetComponent<ButtonHoverClickAnimator>();
            // Set only in Awake, so later changes to startOn have no effect until the object is
            // recreated.
            IsOn = startOn;
        }

        private void OnEnable()
        {
            // Subscribed here and removed in OnDisable, so toggling disable/enable never stacks
            // duplicate listeners.
            _button.onClick.AddListener(Toggle);
            EnsureRaycastTarget();
            // Reapplies on every enable so visuals match IsOn, which survives a disable.
            Apply();
        }

        private void EnsureRaycastTarget()
        {
            // Le fond peut avoir raycastTarget=false.
            // Sans ca le bouton n'est jamais clique -> on force le raycastTarget sur Layer_Base/Fond.
            Transform fondT = transform.Find("Layer_Base");
            if (fondT == null) fondT = transform.Find("Fond");
            if (fondT == null) return;
            Image fondImage = fondT.GetComponent<Image>();
            if (fondImage == null) return;
            fondImage.raycastTarget = true;
            // Met aussi le targetGraphic pour les transitions Button (hover/pressed colors).
            if (_button.targetGraphic == null)
            {
                _button.targetGraphic = fondImage;
            }
        }

        private void OnDisable()
        {
            _button.onClick.RemoveListener(Toggle);
        }

        public void Toggle()
        {
            IsOn = !IsOn;
            Apply();
        }

        private void Apply()
        {
            if (_frame != null)
            {
                _frame.SetContourColor(IsOn ? onContour : offContour);
            }
            // Resync les couleurs de base de l'animateur hover apres le changement de contour.
            if (_animator != null)
            {
                _animator.RefreshBaseColors();
            }
            if (iconImage != null)
            {
                // A null sprite in the chosen slot is assigned as is and clears the icon.
                iconImage.sprite = IsOn ? onIcon : offIcon;
            }
        }
    }
}
