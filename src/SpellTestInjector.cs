/*
 * Adds two sample spells to the SpellLibrary singleton and does nothing when no library exists.
 * Each spell sets only the top-level effect fields, leaving effets as the default empty list, and
 * stores enum values cast to int.
 */
using Unity.Netcode;
using UnityEngine;

public class SpellTestInjector : MonoBehaviour
{
    private void InjecterSorts()
    {
        if (SpellLibrary.Instance == null) return;

        // No id is set here, and the spell is handed to AjouterSort as it is.
        SpellLibrary.Instance.AjouterSort(new SpellSaveData {
            nom         = "Boule de feu",
            lore        = "Les flammes obéissent à ta volonté, consumant tout sur leur passage.",
            effectType  = (int)SpellEffetType.DegatsMagiques,
            effectValue = 500f,
            castType    = (int)CastType.Canalisation,
            castTime    = 2f,
            portee      = 30f,
            factionIndex = (int)SpellFaction.Ennemi,
            modeIndex   = (int)SpellMode.Unitaire,
            cibleValeur = 1,
            cooldown    = 4f,
        });

        SpellLibrary.Instance.AjouterSort(new SpellSaveData {
            nom         = "Malédiction de lenteur",
            lore        = "La cible se sent soudainement lourde, comme enchaînée par des liens invisibles.",
            effectType  = (int)SpellEffetType.ReductionVitesse,
            effectValue = 30f,
            duration    = 8f,
            castType    = (int)CastType.Instant,
            castTime    = 0f,
            portee      = 20f,
            factionIndex = (int)SpellFaction.Ennemi,
            modeIndex   = (int)SpellMode.Unitaire,
            cibleValeur = 1,
            cooldown    = 15f,
        });

        // The count in this message is fixed text, not counted from the calls above.
        Debug.Log("[SpellTestInjector] 2 sorts injectés.");
    }
}
