/*
 * Fills a spell card's text and icon elements from one SpellSaveData. Each reference is optional
 * and skipped when unassigned, so a card can show any subset. Cast and effect lines are formatted
 * by SpellTooltipUI and the element tag by ElementBonusTable. The element and subcategory icons
 * come from the first effect only.
 */
using System.Text;
using Antigravity.Personnage;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Affiche un aperçu complet d'un sort.
// Tous les champs sont des SerializeField : glisse les composants qui t'intéressent, laisse le reste vide.
public class SpellPreviewUI : MonoBehaviour
{
    [Header("Tag élément")]
    [SerializeField] private TMP_Text elementTagText;
    [SerializeField] private Image elementIconImage;
    [SerializeField] private Image sousCategorieIconImage;
    [SerializeField] private SpellTypeIconConfig iconConfig;

    [Header("Champs texte")]
    [SerializeField] private TMP_Text titreText;
    [SerializeField] private TMP_Text manaText;
    [SerializeField] private TMP_Text castText;
    [SerializeField] private TMP_Text cooldownText;
    [SerializeField] private TMP_Text porteeText;
    [SerializeField] private TMP_Text effetText;
    [SerializeField] private TMP_Text loreText;

    public void Rafraichir(SpellSaveData d)
    {
        // A blank or whitespace-only name shows a dash.
        if (titreText   != null) titreText.text   = string.IsNullOrWhiteSpace(d.nom) ? "—" : d.nom;
        if (manaText    != null) manaText.text     = $"{d.manaCost} Mana";
        if (castText    != null) castText.text     = SpellTooltipUI.CastStr(d);
        if (cooldownText != null)
            cooldownText.text = d.cooldown > 0 ? $"CD : {d.cooldown:F0}s" : "";
        if (porteeText  != null) porteeText.text  = $"{d.portee:F0} m";

        if (effetText != null)
        {
            var sb = new StringBuilder();
            // One line per effect, joined by newlines with no trailing newline.
            if (d.effets != null)
                foreach (var e in d.effets)
                {
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(SpellTooltipUI.EffetLibelle(e, d));
                }
            effetText.text = sb.ToString();
        }

        if (loreText != null)
        {
            bool hasLore = !string.IsNullOrWhiteSpace(d.lore);
            // The lore object is hidden when the lore is empty, so text from a previous spell does
            // not stay visible.
            loreText.gameObject.SetActive(hasLore);
            if (hasLore) loreText.text = "\"" + d.lore + "\"";
        }

        if (elementTagText != null) elementTagText.text = ElementBonusTable.BuildElementTag(d);

        // With no effects or no config the icons are left unchanged, keeping the sprites set by a
        // previous call.
        if (iconConfig != null && d.effets != null && d.effets.Count > 0)
        {
            SpellEffetData first = d.effets[0];
            if (elementIconImage != null)
            {
                Sprite s = iconConfig.GetElementSprite(first.elementIndex);
                elementIconImage.sprite  = s;
                // The image is hidden when the config has no sprite for these indices.
                elementIconImage.enabled = s != null;
            }
            if (sousCategorieIconImage != null)
            {
                Sprite s = iconConfig.GetSousCategorieSprite(first.categorieIndex, first.sousCategorieIndex);
                sousCategorieIconImage.sprite  = s;
                sousCategorieIconImage.enabled = s != null;
            }
        }
    }

}
