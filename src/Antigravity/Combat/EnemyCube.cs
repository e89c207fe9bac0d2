using System;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Ennemi de l'arène (un cube) : points de vie, dégâts et soins reçus, mort. Publie ses
    /// dégâts et sa mort sur <see cref="CombatEvents"/> ; TargetSelector et TargetHUD s'abonnent à
    /// OnDeath et OnHPChanged. Un ennemi mort reste dans la scène (ArenaSetup garde ses indices).
    /// </summary>
    [RequireComponent(typeof(BoxCollider))]
    public class EnemyCube : MonoBehaviour, ICombatUnit
    {
        public int maxHP = 100;

        public int CurrentHP { get; private set; }

        /// <summary>Appelé une seule fois, quand les PV tombent à 0.</summary>
        public event Action<EnemyCube> OnDeath;
        /// <summary>(PV, PV max) à chaque changement de PV.</summary>
        public event Action<int, int> OnHPChanged;

        private bool _isDead;

        #region ICombatUnit

        public UnitFaction Faction => UnitFaction.Ennemi;
        public bool IsDead => _isDead;
        public Transform Transform => transform;
        public string DisplayName => name;

        public void ApplyDamage(int amount, ICombatUnit source = null)
        {
            TakeDamage(amount, source);
        }

        public void ApplyHealing(int amount, ICombatUnit source = null)
        {
            // Pas de résurrection : un ennemi mort ne se soigne plus.
            if (_isDead || amount <= 0) return;
            CurrentHP = Mathf.Min(maxHP, CurrentHP + amount);
            OnHPChanged?.Invoke(CurrentHP, maxHP);
            CombatEvents.RaiseHeal(source, this, amount, CurrentHP, maxHP);
        }

        #endregion

        private void Awake()
        {
            CurrentHP = maxHP;
        }

        public void TakeDamage(int dmg, ICombatUnit source = null)
        {
            if (_isDead || dmg <= 0) return;
            CurrentHP = Mathf.Max(0, CurrentHP - dmg);
            OnHPChanged?.Invoke(CurrentHP, maxHP);
            CombatEvents.RaiseDamage(source, this, dmg, CurrentHP, maxHP);
            Debug.Log($"[EnemyCube] {DisplayName} subit {dmg} dmg → HP {CurrentHP}/{maxHP}");
            if (CurrentHP == 0) Die();
        }

        private void Die()
        {
            _isDead = true;
            Debug.Log($"[EnemyCube] {DisplayName} est mort.");
            CombatEvents.RaiseDeath(this);
            OnDeath?.Invoke(this);
        }
    }
}
