/*
 * Hooks an assigned button to close the application at Start; with no button assigned it only logs
 * an error.
 */
using UnityEngine;
using UnityEngine.UI;

public class QuiiterJeu : MonoBehaviour
{
    public Button boutonQuitter;

    void Start()
    {
        if (boutonQuitter != null)
        {
            boutonQuitter.onClick.AddListener(QuitGame);
        }
        else
        {
            Debug.LogError("Le bouton 'BoutonQuitter' n'est pas assign� dans l'inspecteur !");
        }
    }

    void QuitGame()
    {
        Debug.Log("Quitter le jeu !");
        // Application.Quit does nothing in the editor, so there only the log line appears.
        Application.Quit();
    }
}
