using UnityEngine;
using UnityEngine.UI;

public class CloseMenuOnButtonClick : MonoBehaviour
{
    // R�f�rence � l'objet "MenueOptions"
    public GameObject menueOptions;

    // R�f�rence au bouton "BoutonQuiiter"
    public Button boutonQuitter;

    void Start()
    {
        // V�rifiez que le bouton est assign�
        if (boutonQuitter != null)
        {
            // Ajouter un �couteur d'�v�nement pour le clic
            boutonQuitter.onClick.AddListener(CloseMenu);
        }
        else
        {
            Debug.LogError("Le bouton 'BoutonQuiiter' n'est pas assigné dans l'inspecteur !");
        }
    }

    // M�thode appel�e pour d�sactiver l'objet "MenueOptions"
    private void CloseMenu()
    {
        if (menueOptions != null)
        {
            // The menu is only deactivated, not destroyed, so reactivating it restores its state.
            menueOptions.SetActive(false); // D�sactiver l'objet "MenueOptions"
        }
        else
        {
            Debug.LogError("Le GameObject 'MenueOptions' n'est pas assigné dans l'inspecteur !");
        }
    }
}
