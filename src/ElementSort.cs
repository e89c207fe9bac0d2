/// <summary>Élément d'un sort ; l'ordre est celui des lignes d'ElementBonusTable.</summary>
public enum ElementSort
{
    Neutre,
    Feu,
    Eau,
    Terre,
    Vent,
    Ombre,
    Lumiere,
}
