using Antigravity.Personnage;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Applique un effet de Dégâts : `effectValue` plus la puissance d'attaque du lanceur dans la
    /// catégorie de l'effet (physique / magique), quand le lanceur en a une (IStatBonusSource).
    /// </summary>
    public class DegatsEffectHandler : ISpellEffectHandler
    {
        public void Apply(SpellEffetData effet, GameObject cible, ICombatUnit source)
        {
            var unite = cible.GetComponent<ICombatUnit>();
            if (unite == null)
            {
                Debug.LogWarning($"[DegatsEffectHandler] {cible.name} n'est pas une unité de combat — effet ignoré.");
                return;
            }

            // A remote caster's bonus is already in effectValue (CombatSpellCaster), and its relay
            // source is not an IStatBonusSource, so the bonus is never added twice.
            int bonus = source is IStatBonusSource src ? src.GetAttackPower((CategorieEffet)effet.categorieIndex) : 0;
            int amount = Mathf.RoundToInt(effet.effectValue) + bonus;
            unite.ApplyDamage(amount, source);
            Debug.Log($"[DegatsEffectHandler] {unite.DisplayName} subit {amount} dégâts.");
        }
    }
}
