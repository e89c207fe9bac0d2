/// <summary>Origine d'un glisser-déposer de sort (icône de la bibliothèque, case de la barre).</summary>
public interface ISpellDragSource
{
    SpellSaveData GetDraggedSpell();
    void OnDragSuccessful();
    void OnDragCancelled();
}
