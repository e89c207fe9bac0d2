/*
 * Shows a welcome line for the logged-in user. At Start it posts the stored identifier to the
 * server and puts the returned text between prefixe and suffixe. If no user is logged in, the
 * reply is empty or the request fails, a fixed message is shown instead.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Networking;
using System.Collections;

public class NomJoueur : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI nomJoueurText;

    [SerializeField]
    private string prefixe = "Bienvenue, ";

    [SerializeField]
    private string suffixe = "!";

    private void Start()
    {
        Debug.Log("LoggedInUser: " + ConnectionCompte.LoggedInUser);

        if (!string.IsNullOrEmpty(ConnectionCompte.LoggedInUser))
        {
            StartCoroutine(FetchNomJoueur(ConnectionCompte.LoggedInUser));
        }
        else
        {
            nomJoueurText.text = "Aucun utilisateur connect�.";
        }
    }

    private IEnumerator FetchNomJoueur(string identifier)
    {
        WWWForm form = new WWWForm();
        form.AddField("identifier", identifier);

        // The request is disposed when the using block ends. nomJoueurText must be assigned, since
        // every branch below writes to it.
        using (UnityWebRequest www = UnityWebRequest.Post("https://game-server.example/unity/user-info.php", form))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string result = www.downloadHandler.text;
                Debug.Log("Nom du joueur r�cup�r� : " + result);

                if (!string.IsNullOrEmpty(result))
                {
                    // The whole response body is used as the name, so a reply of "Nox" gives
                    // "Bienvenue, Nox!" with the default affixes.
                    nomJoueurText.text = prefixe + result + suffixe;
                }
                else
                {
                    nomJoueurText.text = "Nom du joueur introuvable.";
                }
            }
            else
            {
                Debug.LogError("Erreur r�seau : " + www.error);
                nomJoueurText.text = "Erreur lors de la r�cup�ration du nom.";
            }
        }
    }
}
