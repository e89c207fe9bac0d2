/// <summary>Bonus en % qu'un élément donne à un sort (voir ElementBonusTable).</summary>
[System.Serializable]
public struct ElementBonuses
{
    public int degats;
    public int soins;
    public int reductionDegats;
    public int vitesse;
    public int coutMana;
    public int degatsSubis;
    public int dureeEffets;
}
