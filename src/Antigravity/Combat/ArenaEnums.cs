namespace Antigravity.Combat
{
    /// <summary>Forme des décorations placées par un biome quand il n'a pas de prefabs.</summary>
    public enum ArenaDecorationShape
    {
        Tree,
        Tower,
        FlatSlab,
    }

    /// <summary>Élément remarquable d'une pièce d'arène procédurale.</summary>
    public enum ArenaRoomFeature
    {
        None,
        Grotte,
        Souche,
        Clairiere,
        Denivele,
        Faille,
        Cabane,
        GrandArbre,
        PlateformeBois,
        GrotteProfonde,
    }
}
