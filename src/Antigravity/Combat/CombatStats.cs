namespace Antigravity.Combat
{
    /// <summary>
    /// Statistiques minimales de session — soins, dégâts infligés et reçus, sorts, kills, absorbés,
    /// interruptions, buffs. Alimentées par <see cref="CombatLogRecorder"/> à partir des
    /// <see cref="CombatEvents"/>.
    /// </summary>
    public class CombatStats
    {
        public int DamageDealt;
        public int DamageTaken;
        public int Healing;
        public int Absorbed;
        public int Interrupts;
        public int SpellsCast;
        public int Buffs;
        public int EnemiesKilled;

        /// <summary>Comptabilise un événement de combat dans les totaux de la session.</summary>
        public void Apply(CombatEvent e)
        {
            switch (e.Kind)
            {
                case CombatEventKind.Damage:
                    // Only the player's side (Joueur, Allie) counts: its sources as damage dealt and
                    // its targets as damage taken; Neutre goes into neither.
                    if (e.SourceFaction == UnitFaction.Joueur || e.SourceFaction == UnitFaction.Allie) DamageDealt += e.Amount;
                    if (e.TargetFaction == UnitFaction.Joueur || e.TargetFaction == UnitFaction.Allie) DamageTaken += e.Amount;
                    break;
                case CombatEventKind.Heal:
                    // Every heal counts, whatever its faction, unlike damage.
                    Healing += e.Amount;
                    break;
                case CombatEventKind.SpellCast:
                    SpellsCast++;
                    break;
                case CombatEventKind.Absorb:
                    Absorbed += e.Amount;
                    break;
                case CombatEventKind.Interrupt:
                    Interrupts++;
                    break;
                case CombatEventKind.Buff:
                    Buffs++;
                    break;
                case CombatEventKind.Death:
                    // Only deaths of Ennemi-faction units count as kills.
                    if (e.TargetFaction == UnitFaction.Ennemi) EnemiesKilled++;
                    break;
            }
        }

        public void Reset()
        {
            DamageDealt = DamageTaken = Healing = Absorbed = Interrupts
                = SpellsCast = Buffs = EnemiesKilled = 0;
        }
    }
}
