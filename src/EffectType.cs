/// <summary>Effet principal d'un sort (SpellData, lignes d'effet de la forge).</summary>
public enum EffectType
{
    Degats = 0,
    DegatsParSeconde,
    Soins,
    SoinsParSeconde,
    BouclierSoins,
    AbsorptionSoins,
    Amelioration = 6,
    Affaiblissement,
    Deplacement,
}
