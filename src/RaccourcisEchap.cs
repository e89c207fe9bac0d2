using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Escape closes only the one active object with the highest sort order per press, so stacked
/// panels close top-down.
/// </summary>
public class RaccourcisEchap : MonoBehaviour
{
    public GameObject[] objectsToDeactivate;
    public int[] sortOrders;

    void Update()
    {
        if (Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            DeactivateObjectWithHighestSortOrder();
        }
    }

    private void DeactivateObjectWithHighestSortOrder()
    {
        GameObject objectToDeactivate = null;
        // Starting at int.MinValue lets an object with a negative sort order still be chosen.
        int highestSortOrder = int.MinValue;

        // Parcours des objets actifs pour trouver celui avec le sort order le plus ÕlevÕ
        for (int i = 0; i < objectsToDeactivate.Length; i++)
        {
            // activeSelf ignores parents, so an object that is active under an inactive parent
            // still counts as open.
            if (objectsToDeactivate[i] != null && objectsToDeactivate[i].activeSelf)
            {
                // Objects without a matching sortOrders entry count as 0. On equal orders the
                // earliest index wins, because the test is strictly greater.
                int currentSortOrder = (i < sortOrders.Length) ? sortOrders[i] : 0; // Valeur par dÕfaut si index hors limites
                if (currentSortOrder > highestSortOrder)
                {
                    highestSortOrder = currentSortOrder;
                    objectToDeactivate = objectsToDeactivate[i];
                }
            }
        }

        // Si un objet a ÕtÕ trouvÕ, dÕsactiver cet objet
        if (objectToDeactivate != null)
        {
            Debug.Log($"D�sactivation du GameObject : {objectToDeactivate.name} avec Sort Order : {highestSortOrder}");
            objectToDeactivate.SetActive(false);
        }
        else
        {
            Debug.Log("Aucun GameObject actif trouv� dans la liste.");
        }
    }
}
