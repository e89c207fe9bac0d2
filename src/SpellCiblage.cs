/// <summary>Ciblage d'un sort (SpellData).</summary>
public enum TargetType
{
    SingleTarget,
    MultiTarget,
    AOE,
}

/// <summary>Placement d'une AoE : autour du joueur (neutre) ou sur la cible / une position.</summary>
public enum AOEPlacement
{
    AutourDuJoueur,
    CibleOuPosition,
}

/// <summary>Qui est déplacé par un sort de Déplacement.</summary>
public enum DeplacementType
{
    Soi,
    CibleUnique,
    SoiEtUneCible,
    Groupe,
}

/// <summary>Camp visé par un Déplacement (choix gratuit).</summary>
public enum DeplacementGroupe
{
    Allie,
    Ennemi,
    Tous,
}
