namespace Antigravity.Personnage
{
    /// <summary>Emplacements d'équipement, dans l'ordre de ItemData.SlotDisplayName.</summary>
    public enum EquipmentSlot
    {
        Tete,
        Epaule,
        Cape,
        Torse,
        Poignet,
        Gant,
        Ceinture,
        Jambe,
        Pied,
        Bijou,
        ArmeMain,
        ArmeSec,
        Coup,
        Doigt1,
        Doigt2,
        Bijou2,
        Autre,
    }

    /// <summary>Rareté d'un objet, de la plus haute à la plus basse (couleurs dans ItemData).</summary>
    public enum ItemRarity
    {
        Rouge,
        Orange,
        Violet,
        Bleu,
        Vert,
        Blanc,
        Gris,
    }
}
