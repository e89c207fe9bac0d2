/*
 * Mirrors the character's state on the HUD. While enabled it listens to CharacterManager's HP,
 * mana and buff events, and it pushes the current values as soon as it subscribes. Buff icons are
 * rebuilt from scratch on every change and split into buff and debuff containers. Each container
 * gets its own grid size and a limit of 10 icons. An avatar click is routed by priority:
 * confirming an ally target, dissolving the local leader's group, or toggling the character sheet.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Antigravity.Personnage
{
    public class PlayerHUD : MonoBehaviour
    {
        [SerializeField] private Slider hpBar;
        [SerializeField] private Slider manaBar;
        [SerializeField] private TMP_Text hpText;
        [SerializeField] private TMP_Text manaText;
        /// <summary>
        /// ToggleFiche prefers a CharacterSheetUI on this panel, then a SlidePanelToggle, and
        /// otherwise switches the panel's active state.
        /// </summary>
        [SerializeField] private GameObject panelFichePersonnage;
        /// <summary>
        /// Optional. If unassigned, it is looked up on the panel at the first toggle and kept.
        /// </summary>
        [SerializeField] private Antigravity.UI.SlidePanelToggle panelFichePersonnageSlide;
        [SerializeField] private Button avatarButton;

        [SerializeField] private Transform buffContainer;
        [SerializeField] private Transform debuffContainer;
        [SerializeField] private BuffIconUI buffIconPrefab;

        // Dimensions des pastilles (icônes des sorts/effets) :
        // - jusqu'à 3 icônes : 3 colonnes (taille 45 px) ;
        // - 4+ icônes : 4 colonnes, icônes redimensionnées à 32 px.
        private const float NormalIconSize = 45f;
        /// <summary>
        /// Example: 3 effects on one side stay at 45 px in 3 columns; a 4th switches that side to
        /// 32 px in 4 columns.
        /// </summary>
        private const int NormalColumns = 3;
        private const float CompactIconSize = 32f;
        private const int CompactColumns = 4;
        private const int WrapThreshold = 3;

        // Maximum d'icônes affichées dans chaque groupe (bénéfique / malus).
        private const int MaxDisplayedPerSide = 10;

        private void Awake()
        {
            avatarButton?.onClick.AddListener(OnAvatarClicked);
        }

        private void OnEnable()
        {
            // With no CharacterManager at enable time, the bars keep their previous values; a
            // later enable tries again.
            if (CharacterManager.Instance == null)
            {
                Debug.LogWarning("[PlayerHUD] CharacterManager.Instance est null, impossible de s'abonner aux events.");
                return;
            }
            CharacterManager.Instance.OnHPChanged += HandleHPChanged;
            CharacterManager.Instance.OnManaChanged += HandleManaChanged;
            CharacterManager.Instance.OnBuffChanged += RefreshBuffs;

            // The events report only later changes, so the current values are pushed here once.
            HandleHPChanged(CharacterManager.Instance.HP, CharacterManager.Instance.MaxHP);
            HandleManaChanged(CharacterManager.Instance.Mana, CharacterManager.Instance.MaxMana);
            RefreshBuffs(CharacterManager.Instance.CurrentBuffs);
        }

        private void OnDisable()
        {
            if (CharacterManager.Instance != null)
            {
                CharacterManager.Instance.OnHPChanged -= HandleHPChanged;
                CharacterManager.Instance.OnManaChanged -= HandleManaChanged;
                CharacterManager.Instance.OnBuffChanged -= RefreshBuffs;
            }
        }

        /// <summary>Avatar = unité joueur globale.
        /// (a) Si un ciblage d'allié est en cours → confirmer sur l'avatar.
        /// (b) Sinon si local leader en groupe → DISSOUDRE.
        /// (c) Sinon → ouvrir/fermer la fiche personnage.</summary>
        private void OnAvatarClicked()
        {
            if (Antigravity.Combat.AllyTargetingController.IsTargeting)
            {
                // The first PlayerCubeController found in the scene serves as the avatar unit. If
                // none is found, nothing is confirmed, but the selection is still cleared and the
                // click ends here.
                Antigravity.Combat.ICombatUnit avatarUnit = Object.FindObjectOfType<Antigravity.Combat.PlayerCubeController>();
                if (avatarUnit != null)
                {
                    Antigravity.Combat.AllyTargetingController.Instance.Confirm(avatarUnit);
                }
                if (UnityEngine.EventSystems.EventSystem.current != null)
                {
                    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
                }
                return;
            }
            var groupPanel = Antigravity.Social.GroupPanelUI.Instance;
            // A local leader in a group dissolves the group on click instead of opening the sheet.
            if (groupPanel != null && groupPanel.IsLocalLeaderInGroup())
            {
                groupPanel.DissolveGroup();
                return;
            }
            ToggleFiche();
        }

        private void ToggleFiche()
        {
            if (panelFichePersonnage == null) return;
            var sheet = panelFichePersonnage.GetComponent<CharacterSheetUI>();
            if (sheet != null)
            {
                sheet.ToggleFiche();
                return;
            }
            if (panelFichePersonnageSlide == null)
                panelFichePersonnageSlide = panelFichePersonnage.GetComponent<Antigravity.UI.SlidePanelToggle>();
            if (panelFichePersonnageSlide != null)
                panelFichePersonnageSlide.Toggle();
            else
                panelFichePersonnage.SetActive(!panelFichePersonnage.activeSelf);
        }

        /// <summary>
        /// Example: 30 of 120 HP gives a bar value of 0.25. A maximum of 0 gives 0 rather than
        /// dividing by zero.
        /// </summary>
        private void HandleHPChanged(int hp, int maxHp)
        {
            if (hpBar != null)
                hpBar.value = maxHp > 0 ? (float)hp / maxHp : 0f;
            if (hpText != null)
                hpText.text = $"{hp} / {maxHp}";
        }

        private void HandleManaChanged(int mana, int maxMana)
        {
            if (manaBar != null)
                manaBar.value = maxMana > 0 ? (float)mana / maxMana : 0f;
            if (manaText != null)
                manaText.text = $"{mana} / {maxMana}";
        }

        /// <summary>Respecte la distinction bénéfique / malus des buffs en les envoyant
        /// dans deux files distinctes (buffContainer et debuffContainer).
        /// 10 icônes max par côté.</summary>
        private void RefreshBuffs(List<Buff> buffs)
        {
            // Without a buff container nothing is cleared, not even debuff icons.
            if (buffContainer == null) return;

            foreach (Transform child in buffContainer)
                Destroy(child.gameObject);
            if (debuffContainer != null)
            {
                foreach (Transform child in debuffContainer)
                    Destroy(child.gameObject);
            }

            // Without a prefab, both containers stay empty after clearing.
            if (buffIconPrefab == null) return;

            // Compte les buffs actifs par côté pour choisir le layout de chaque conteneur
            // indépendamment : plus de 3 icônes sur un côté = layout compact (4 colonnes, 32 px).
            int buffCount = 0, debuffCount = 0;
            // The counts follow IsDebuff only, whether or not a debuff container exists.
            foreach (var b in buffs)
            {
                if (b.IsDebuff) debuffCount++; else buffCount++;
            }
            // Example: 4 buffs and 2 debuffs make the buff grid 32 px with 4 columns and the
            // debuff grid 45 px with 3 columns.
            bool buffCompact = buffCount > WrapThreshold;
            bool debuffCompact = debuffCount > WrapThreshold;

            float buffCell = buffCompact ? CompactIconSize : NormalIconSize;
            float debuffCell = debuffCompact ? CompactIconSize : NormalIconSize;
            ApplyGrid(buffContainer, buffCell, buffCompact ? CompactColumns : NormalColumns);
            ApplyGrid(debuffContainer, debuffCell, debuffCompact ? CompactColumns : NormalColumns);

            int buffCountShown = 0, debuffCountShown = 0;
            foreach (var buff in buffs)
            {
                // Without a debuff container, debuffs go to the buff container and count toward
                // its limit and cell size.
                bool toDebuff = buff.IsDebuff && debuffContainer != null;
                // The limit is checked before each icon is created. For example, 12 buffs show
                // only the first 10 in list order.
                if (toDebuff) { if (debuffCountShown >= MaxDisplayedPerSide) continue; debuffCountShown++; }
                else { if (buffCountShown >= MaxDisplayedPerSide) continue; buffCountShown++; }

                Transform targetContainer = toDebuff ? debuffContainer : buffContainer;
                float cell = toDebuff ? debuffCell : buffCell;
                var icon = Instantiate(buffIconPrefab, targetContainer);
                icon.Setup(buff);
                // The icon is also sized directly, on top of the grid cell size set in ApplyGrid.
                icon.SetIconSize(cell, cell);
            }
        }

        /// <summary>Ajuste la grille d'effets : taille de cellule
        /// et nombre de colonnes variables via le GridLayoutGroup porté par le conteneur.</summary>
        private static void ApplyGrid(Transform container, float cellSize, int columns)
        {
            // A container without a GridLayoutGroup keeps its own layout; its icons are still
            // sized by SetIconSize.
            if (container == null) return;
            var grid = container.GetComponent<GridLayoutGroup>();
            if (grid == null) return;
            grid.cellSize = new Vector2(cellSize, cellSize);
            grid.constraintCount = columns;
        }
    }
}
