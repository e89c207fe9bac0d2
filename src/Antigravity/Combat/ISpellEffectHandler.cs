using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>Applique un effet de sort à une cible (voir SpellEffectHandlerRegistry).</summary>
    public interface ISpellEffectHandler
    {
        void Apply(SpellEffetData effet, GameObject cible, ICombatUnit source);
    }
}
