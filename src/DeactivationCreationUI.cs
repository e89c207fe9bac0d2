/*
 * Turns off the one GameObject assigned in the Inspector when DeactivateTarget is called. If
 * nothing is assigned, it logs a warning instead.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeactivationCreationUI : MonoBehaviour
{
    [SerializeField]
    private GameObject targetGameObject;

    public void DeactivateTarget()
    {
        Debug.Log("Bouton cliqu� : tentative de d�sactivation du GameObject.");

        if (targetGameObject != null)
        {
            targetGameObject.SetActive(false);
            Debug.Log($"Le GameObject '{targetGameObject.name}' a �t� d�sactiv�.");
        }
        else
        {
            Debug.LogWarning("Aucun GameObject n'est assign� pour �tre d�sactiv�.");
        }
    }
}
