using UnityEngine;

/// <summary>
/// Placé sur un container de menu pour y insérer automatiquement un prefab de barre de
/// séparation entre chaque paire d'enfants directs — donc n-1 barres pour n enfants.
/// Les anciennes barres (repérées par leur MarqueurSeparateur) sont supprimées d'abord.
///
/// Principe :
///   - Start() et [ContextMenu] RafraichirSeparateurs (clic-droit sur le composant) reconstruisent tout.
///   - OnTransformChildrenChanged() : tout enfant direct ajouté/supprimé → reconstruction.
/// </summary>
[ExecuteAlways]
public class SeparateurOptions : MonoBehaviour
{
    /// <summary>
    /// Must carry a MarqueurSeparateur so the next rebuild can find and remove these bars.
    /// </summary>
    public GameObject barreSeparationPrefab;

    private bool _enCours;

    void Start()
    {
        RafraichirSeparateurs();
    }

    void OnTransformChildrenChanged()
    {
        RafraichirSeparateurs();
    }

    [ContextMenu("Rafraichir les separateurs")]
    public void RafraichirSeparateurs()
    {
        // Instantiating and destroying children calls OnTransformChildrenChanged again; the
        // _enCours flag stops that from restarting the rebuild.
        if (_enCours || barreSeparationPrefab == null) return;
        _enCours = true;

        // Walks backwards so indices stay valid while children are removed.
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Transform enfant = transform.GetChild(i);
            if (enfant.GetComponent<MarqueurSeparateur>() != null)
            {
                // Detached before Destroy, which only takes effect at the end of the frame, so the
                // old bar no longer counts in childCount below.
                enfant.SetParent(null);
                Destroy(enfant.gameObject);
            }
        }

        int nbBarres = transform.childCount - 1;
        // Going from the last gap to the first means each insertion at i + 1 leaves the lower
        // indices unchanged. With 3 entries, bars land at indices 2 then 1, giving entry, bar,
        // entry, bar, entry.
        for (int i = nbBarres - 1; i >= 0; i--)
        {
            // Parent = container directement
            var barre = Object.Instantiate(barreSeparationPrefab, transform);
            barre.transform.SetSiblingIndex(i + 1);
        }

        _enCours = false;
    }
}
