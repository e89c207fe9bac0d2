/// <summary>Effets des sorts de test de SpellTestInjector.</summary>
public enum SpellEffetType
{
    DegatsMagiques,
    ReductionVitesse,
}

/// <summary>Camp visé, dans l'ordre du menu de ciblage : Soi, Allié, Ennemi, Tout le monde.</summary>
public enum SpellFaction
{
    Soi = 0,
    Allie = 1,
    Ennemi = 2,
    Tout = 3,
}

/// <summary>Mode de ciblage : unitaire (nombre de cibles) ou zone (rayon).</summary>
public enum SpellMode
{
    Unitaire = 0,
    Zone = 1,
}
