using Antigravity.Personnage;

namespace Antigravity.UI
{
    /// <summary>Origine d'un glisser-déposer d'objet (case du sac, case d'équipement).</summary>
    public interface IDragSource
    {
        ItemData GetDraggedItem();
        void OnDragSuccessful();
        void OnDragCancelled();
    }
}
