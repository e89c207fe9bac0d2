namespace Antigravity.IA
{
    /// <summary>Type d'une commande entre crochets lue dans une réponse du MJ (voir AICommandParser).</summary>
    public enum AICommandType
    {
        ModifyHP,
        ModifyMana,
        ModifyStat,
        AddBuff,
        AddDebuff,
        RemoveBuff,
        DiceRequest,
        CombatStart,
    }
}
