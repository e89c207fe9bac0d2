/*
 * Shows a single spell tooltip panel. Show fills its text fields and type icons from a
 * SpellSaveData and activates it. Update then resizes the panel to its content each frame and,
 * when following the mouse, places it beside the cursor, flipping sides near the canvas edges. The
 * static formatters turn cast type, targeting and each effect into French lines. EffetLibelle
 * combines a subject phrase, an element qualifier and an element-boosted value from
 * ElementBonusTable.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;
using UnityEngine.UI;

namespace Antigravity.Personnage
{
    /// <summary>
    /// Tooltip détaillé des sorts (panneau unique à instance variable).
    /// Singleton : un seul panel, repositionné instantanément à chaque Show().
    /// </summary>
    public class SpellTooltipUI : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake without any check, so the component that woke last is the one callers
        /// reach.
        /// </summary>
        public static SpellTooltipUI Instance { get; private set; }

        /// <summary>
        /// When false, Update still matches the panel size to its content but never moves it.
        /// </summary>
        [Tooltip("Si décoché, le panneau reste à sa position ancrée dans l'éditeur " +
                 "(ex : coin bas-droite en scène Combat) au lieu de suivre la souris.")]
        [SerializeField] private bool suivreLaSouris = true;
        /// <summary>
        /// Update resizes this to contenu's width and height every visible frame, so the frame
        /// tracks the laid-out content.
        /// </summary>
        [SerializeField] private RectTransform panel;
        [SerializeField] private RectTransform contenu;
        /// <summary>
        /// Its RectTransform is both the space the mouse position is converted into and the bounds
        /// used to flip the panel; its worldCamera is passed to that conversion.
        /// </summary>
        [SerializeField] private Canvas rootCanvas;

        [Header("Champs texte")]
        [SerializeField] private TMP_Text titreText;
        [SerializeField] private TMP_Text manaText;
        [SerializeField] private TMP_Text castText;
        [SerializeField] private TMP_Text cooldownText;
        [SerializeField] private TMP_Text porteeText;
        [SerializeField] private TMP_Text effetText;
        [SerializeField] private TMP_Text loreText;
        [SerializeField] private TMP_Text elementTagText;

        [Header("Icônes type")]
        [SerializeField] private Image elementIconImage;
        [SerializeField] private Image sousCategorieIconImage;
        /// <summary>
        /// Optional: without it Show leaves both type icons untouched.
        /// </summary>
        [SerializeField] private SpellTypeIconConfig iconConfig;

        private void Awake()
        {
            Instance = this;
            // The null-conditional call removes the frame's outer shadow only when the panel
            // carries a NeonFrameBuilder.
            panel.GetComponent<NeonFrameBuilder>()?.DisableOuterShadow();
            // Le tooltip ne doit jamais intercepter les clics : désactiver le raycast de tous les graphiques.
            foreach (Graphic g in panel.GetComponentsInChildren<Graphic>(true))
                g.raycastTarget = false;
            // Starting hidden keeps Update idle until the first Show.
            panel.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (!panel.gameObject.activeSelf) return;

            // Sizing runs before the position maths below because those read panel.rect; it
            // repeats every frame because contenu's size can change after the text is set.
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, contenu.rect.width);
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contenu.rect.height);

            if (!suivreLaSouris) return; // position fixe (ancrée dans l'éditeur)

            var mouse = Mouse.current;
            if (mouse == null) return;

            // Converts the cursor from screen pixels to a point in the root canvas's local space,
            // the same space as the bounds below.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                rootCanvas.transform as RectTransform,
                mouse.position.ReadValue(),
                rootCanvas.worldCamera,
                out Vector2 localPos);

            float w = panel.rect.width;
            float h = panel.rect.height;
            Rect bounds = (rootCanvas.transform as RectTransform).rect;

            // The maths treats the anchored position as the panel centre, 25 units right of the
            // cursor, and flips left past the canvas edge: cursor x 300, width 200, xMax 380 gives
            // 425, right edge 525 > 380, so x becomes 175.
            float x = localPos.x + 25f + w * 0.5f;
            if (x + w * 0.5f > bounds.xMax)
                x = localPos.x - 25f - w * 0.5f;

            // The panel hangs below the cursor and moves above when its bottom would pass yMin:
            // cursor y -300, height 150, yMin -360 gives -375, bottom -450 < -360, so y becomes
            // -225.
            float y = localPos.y - h * 0.5f;
            if (y - h * 0.5f < bounds.yMin)
                y = localPos.y + h * 0.5f;

            panel.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// Expects a non-null spell; fills every field first, then shows the panel and forces a
        /// canvas update so contenu's laid-out size is current when Update copies it.
        /// </summary>
        public void Show(SpellSaveData d)
        {
            // Passe l'instance au premier plan.
            transform.SetAsLastSibling();

            titreText.text    = d.nom;
            manaText.text     = $"{d.manaCost} Mana";
            castText.text     = CastStr(d);
            // A zero or negative cooldown blanks the line instead of printing a zero cooldown.
            cooldownText.text = d.cooldown > 0f ? $"CD : {d.cooldown:F0}s" : "";
            porteeText.text   = $"{d.portee:F0} m";

            // One line per effect, joined by newlines with none leading; a null effects list
            // leaves the text empty.
            var sbEffets = new System.Text.StringBuilder();
            if (d.effets != null)
            {
                foreach (var e in d.effets)
                {
                    if (sbEffets.Length > 0) sbEffets.Append('\n');
                    sbEffets.Append(EffetLibelle(e, d));
                }
            }
            effetText.text = sbEffets.ToString();

            // A null or whitespace lore hides the line entirely; otherwise it is shown in quotes.
            bool hasLore = !string.IsNullOrWhiteSpace(d.lore);
            loreText.gameObject.SetActive(hasLore);
            if (hasLore) loreText.text = "\"" + d.lore + "\"";

            if (elementTagText != null)
                elementTagText.text = ElementBonusTable.BuildElementTag(d);

            // The type icons come only from the first effect.
            if (iconConfig != null && d.effets != null && d.effets.Count > 0)
            {
                var first = d.effets[0];
                if (elementIconImage != null)
                {
                    var sp = iconConfig.GetElementSprite(first.elementIndex);
                    elementIconImage.sprite = sp;
                    elementIconImage.enabled = sp != null;
                }
                if (sousCategorieIconImage != null)
                {
                    var sp = iconConfig.GetSousCategorieSprite(first.categorieIndex, first.sousCategorieIndex);
                    sousCategorieIconImage.sprite = sp;
                    sousCategorieIconImage.enabled = sp != null;
                }
            }

            panel.gameObject.SetActive(true);
            Canvas.ForceUpdateCanvases();
        }

        public void Hide() => panel.gameObject.SetActive(false);

        // ------------------------------------------------------------------ //
        // Formatage
        // ------------------------------------------------------------------ //

        public static string CastStr(SpellSaveData d) => (CastType)d.castType switch
        {
            CastType.Instant      => "Instantané",
            CastType.Incantation  => $"Incantation {d.castTime:F1}s",
            CastType.Canalisation => $"Canalisation {d.castTime:F1}s",
            _                     => ""
        };

        /// <summary>
        /// Self targeting (factionIndex 0) returns Soi alone; otherwise faction 2, mode 0, value 3
        /// gives 3 cibles (Ennemi), and mode 1, value 5 gives AoE 5m (Ennemi). Counts are
        /// truncated, so 3.7 reads 3 cibles.
        /// </summary>
        public static string CiblageStr(SpellSaveData d)
        {
            if (d.factionIndex == 0) return "Soi";

            string[] facNames = { "Soi", "Allié", "Ennemi", "Tout" };
            string fac = d.factionIndex < facNames.Length ? facNames[d.factionIndex] : "";
            string mode = d.modeIndex == 1 ? $"AoE {d.cibleValeur:F0}m"
                        : d.cibleValeur <= 1f ? "1 cible"
                        : $"{(int)d.cibleValeur} cibles";
            return $"{mode} ({fac})";
        }

        // Texte d'un effet, façon lore MMORPG
        public static string EffetLibelle(SpellEffetData effet, SpellSaveData sort)
        {
            // Comparing against Soi makes self-targeted spells end with no target suffix; others
            // get à plus the targeting text.
            string ciblage = CiblageStr(sort);
            string cibleStr = ciblage == "Soi" ? "" : $" à {ciblage}";
            var type = (EffectType)effet.effectType;

            // Beneficial covers the three healing types and an Amelioration with a non-negative
            // value; it picks the subject wording and can drop the element qualifier.
            bool benefique = type == EffectType.Soins
                          || type == EffectType.SoinsParSeconde
                          || type == EffectType.BouclierSoins
                          || (type == EffectType.Amelioration && effet.effectValue >= 0f);

            string sujet = SujetSousCategorie(effet.categorieIndex, effet.sousCategorieIndex, type, benefique);
            string qualif = QualificatifElement(effet.elementIndex, effet.categorieIndex);
            // Effet neutre physique/physique : pas de qualificatif "physique" inutile
            if (benefique && effet.categorieIndex == 0 && effet.elementIndex == 0) qualif = "";

            // « Magique » / sous-catégorie Magie : pas de sujet (« inflige 30 points de dégâts »),
            // on garde le lore avec « un/une » pour les autres sous-catégories.
            if (effet.categorieIndex == 1 && effet.sousCategorieIndex == 0)
                sujet = "";
            // Computed after the magic/Magie override so that case also gets the capitalised
            // verb.
            bool sansSujet = string.IsNullOrEmpty(sujet);

            // Only damage and healing types get the element bonus; absorption, buffs and weakening
            // print their raw effectValue.
            float val = ValeurEffective(effet);

            // A category 1, sub-category 0 fire Degats effect on 1 cible (Ennemi), effective value
            // 33, yields inflige 33 points de dégâts de feu à 1 cible (Ennemi), then capitalised.
            // Shield, absorption and displacement lines ignore the subject.
            string corps = type switch
            {
                EffectType.Degats            => $"{sujet}inflige {val:F0} points de dégâts{qualif}{cibleStr}",
                EffectType.DegatsParSeconde  => $"{sujet}inflige {val:F0} pts de dégâts{qualif}/s pendant {effet.duration:F0}s{cibleStr}",
                EffectType.Soins             => $"{sujet}restaure {val:F0} points de vie{qualif}{cibleStr}",
                EffectType.SoinsParSeconde   => $"{sujet}restaure {val:F0} pts de vie{qualif}/s pendant {effet.duration:F0}s{cibleStr}",
                EffectType.BouclierSoins     => $"Génère un bouclier de {val:F0} points de vie{qualif} pendant {effet.duration:F0}s{cibleStr}",
                EffectType.AbsorptionSoins   => $"Absorbe {effet.effectValue:F0} points de soins reçus pendant {effet.duration:F0}s{cibleStr}",
                EffectType.Amelioration      => effet.effectValue >= 0f
                                                ? $"{sujet}augmente {NomStatAlteration(effet.alterationTypeIndex)} de +{effet.effectValue:F0}% pendant {effet.duration:F0}s{cibleStr}"
                                                : $"{sujet}réduit {NomStatAlteration(effet.alterationTypeIndex)} de {Mathf.Abs(effet.effectValue):F0}% pendant {effet.duration:F0}s{cibleStr}",
                EffectType.Affaiblissement   => $"{sujet}réduit les stats de {effet.effectValue:F0}%{qualif} pendant {effet.duration:F0}s{cibleStr}",
                EffectType.Deplacement       => $"Déplace instantanément{cibleStr}",
                _                            => ""
            };

            // Sans sujet, le verbe démarre la phrase : majuscule initiale.
            if (sansSujet && corps.Length > 0)
                corps = char.ToUpper(corps[0]) + corps.Substring(1);
            return corps;
        }

        /// <summary>
        /// Returns a phrase ending in qui, so it reads as the subject of the verb that follows;
        /// category 0 is physical and every other category takes the magic branch.
        /// </summary>
        private static string SujetSousCategorie(int categorieIndex, int sousCategorieIndex,
                                                  EffectType effectType, bool benefique)
        {
            // Physique/physique : pas de sujet nommé — le verbe suffit (« inflige 30 points de dégâts »)
            if (categorieIndex == 0 && effectType == EffectType.Degats) return "";

            if (categorieIndex == 0) // Altération physique
            {
                if (benefique)
                    return sousCategorieIndex switch
                    {
                        0 => "Une coagulation qui ",
                        1 => "Un antidote qui ",
                        _ => "Une pureté qui "
                    };
                return sousCategorieIndex switch
                {
                    0 => "Un saignement qui ",
                    1 => "Un poison qui ",
                    _ => "Une maladie qui "
                };
            }
            else // Altération magique
            {
                return sousCategorieIndex switch
                {
                    0 => "Une magie qui ",
                    1 => benefique ? "Une bénédiction qui " : "Une malédiction qui ",
                    _ => benefique ? "Une pureté qui " : "Une maladie qui "
                };
            }
        }

        /// <summary>
        /// Any index other than 0 or 1 falls back to the generic les stats.
        /// </summary>
        private static string NomStatAlteration(int index) => index switch
        {
            0 => "les Dégâts",
            1 => "la Vitesse",
            _ => "les stats"
        };

        /// <summary>
        /// Bonuses are percentages: an effectValue of 40 with a damage bonus of 25 gives 40 × 1.25
        /// = 50; a negative bonus lowers the value.
        /// </summary>
        private static float ValeurEffective(SpellEffetData effet)
        {
            var bonus = ElementBonusTable.GetBonuses((ElementSort)effet.elementIndex);
            return (EffectType)effet.effectType switch
            {
                EffectType.Degats or EffectType.DegatsParSeconde
                    => effet.effectValue * (1f + bonus.degats / 100f),
                EffectType.Soins or EffectType.SoinsParSeconde or EffectType.BouclierSoins
                    => effet.effectValue * (1f + bonus.soins / 100f),
                _ => effet.effectValue
            };
        }

        /// <summary>
        /// Indices matching no listed element fall back to physical for category 0 and magical for
        /// any other category.
        /// </summary>
        private static string QualificatifElement(int elementIndex, int categorieIndex)
        {
            return (ElementSort)elementIndex switch
            {
                ElementSort.Feu    => " de feu",
                ElementSort.Eau    => " aqueux",
                ElementSort.Terre  => " tellurique",
                ElementSort.Vent   => " de vent",
                ElementSort.Ombre  => " d'ombre",
                ElementSort.Lumiere => " de lumière",
                _ => categorieIndex == 0 ? " physique" : " magique"
            };
        }
    }
}
