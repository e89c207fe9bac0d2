/// <summary>Sous-type d'une Amélioration : une stat, ou une réduction / augmentation en %.</summary>
public enum AmeliorationSousType
{
    Stat,
    Reduction,
    Augmentation,
}

/// <summary>Stat principale ciblée par une Amélioration de sous-type Stat (voir StatDerivation).</summary>
public enum StatCible
{
    Force,
    Agilite,
    Intelligence,
}

/// <summary>Forme du bonus : montant fixe de stat, ou pourcentage.</summary>
public enum BonusType
{
    Fixe,
    Pourcentage,
}
