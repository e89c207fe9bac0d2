namespace Antigravity.Personnage
{
    /// <summary>Catégorie d'un effet : physique (Force, Agilité) ou magique (Intelligence).</summary>
    public enum CategorieEffet
    {
        Physique = 0,
        Magique = 1,
    }

    /// <summary>Source de puissance d'attaque ajoutée aux dégâts d'un effet (le joueur).</summary>
    public interface IStatBonusSource
    {
        int GetAttackPower(CategorieEffet categorie);
    }
}
