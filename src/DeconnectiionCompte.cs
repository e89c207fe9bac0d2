/*
 * Clears ConnectionCompte's logged-in user, then loads the scene named in sceneToLoad. The logout
 * happens even when that name is empty.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class DeconnectiionCompte : MonoBehaviour
{
    public string sceneToLoad;

    public void OnDeconnexionButtonClicked()
    {
        ConnectionCompte.SetLoggedInUser(null);
        Debug.Log("Utilisateur d�connect�.");

        if (!string.IsNullOrEmpty(sceneToLoad))
        {
            SceneManager.LoadScene(sceneToLoad);
        }
        else
        {
            Debug.LogError("Le nom de la sc�ne n'est pas d�fini !");
        }

    }
}
