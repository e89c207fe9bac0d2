using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Antigravity.Combat
{
    /// <summary>
    /// HUD de l'ennemi actuellement ciblé : nom + barre de points de vie, affichés uniquement
    /// quand une cible existe (visibilité pilotée par un CanvasGroup). Se construit dans Unity
    /// comme SpellBarUI : une Panel fixée en haut du Canvas, contenant une barre de vie
    /// Image Filled (Fill Method = Horizontal) et deux TextMeshPro (nom de l'ennemi, valeur HP "x / y").
    /// </summary>
    public class TargetHUD : MonoBehaviour
    {
        [SerializeField] private CanvasGroup panelGroup;
        [SerializeField] private Image hpBar;
        [SerializeField] private TMP_Text hpText;
        [SerializeField] private TMP_Text nameText;

        private TargetSelector _selector;
        private EnemyCube _target;

        private void Start()
        {
            // The lookup happens in Start, so OnEnable, which runs before Start the first time,
            // does not subscribe twice.
            _selector = FindObjectOfType<TargetSelector>();
            if (_selector == null)
            {
                Debug.LogWarning("[TargetHUD] Aucun TargetSelector trouvé dans la scène.");
                SetVisible(false);
                return;
            }

            _selector.OnTargetChanged += HandleTargetChanged;
            // The current target is pushed once immediately, so the panel is correct even if a
            // target was chosen before this HUD started.
            HandleTargetChanged(_selector.CurrentTarget);
        }

        private void OnEnable()
        {
            if (_selector != null)
            {
                _selector.OnTargetChanged += HandleTargetChanged;
                HandleTargetChanged(_selector.CurrentTarget);
            }
        }

        private void OnDisable()
        {
            // Unbinding in OnDisable releases the target's HP subscription, and OnEnable rebinds
            // it when the HUD is re-enabled.
            if (_selector != null) _selector.OnTargetChanged -= HandleTargetChanged;
            Unbind();
        }

        private void HandleTargetChanged(EnemyCube enemy)
        {
            // Unbinding the previous target first keeps at most one OnHPChanged subscription at
            // any time.
            Unbind();
            _target = enemy;

            if (_target == null)
            {
                SetVisible(false);
                return;
            }

            _target.OnHPChanged += HandleHPChanged;
            if (nameText != null) nameText.text = _target.DisplayName;
            // The bar is initialised right away, because OnHPChanged only fires on the next HP
            // change.
            HandleHPChanged(_target.CurrentHP, _target.maxHP);
            SetVisible(true);
        }

        private void Unbind()
        {
            if (_target != null) _target.OnHPChanged -= HandleHPChanged;
            _target = null;
        }

        private void SetVisible(bool visible)
        {
            if (panelGroup == null) return;
            // The panel is hidden by alpha rather than by deactivation, so this component keeps
            // running and receiving events.
            panelGroup.alpha = visible ? 1f : 0f;
            panelGroup.interactable = visible;
            panelGroup.blocksRaycasts = visible;
        }

        private void HandleHPChanged(int hp, int maxHp)
        {
            // A maxHp of 0 or less shows an empty bar instead of dividing by zero; 30 / 120 fills
            // 0.25 of the bar.
            if (hpBar != null) hpBar.fillAmount = maxHp > 0 ? (float)hp / maxHp : 0f;
            if (hpText != null) hpText.text = $"{hp} / {maxHp}";
        }
    }
}
