/*
 * Posts the pseudo, email and password from three input fields as a form, and treats one exact
 * response text as success. On success it passes the same credentials to ConnectionCompte's shared
 * instance to log in. On any other reply or a network failure it logs the error and re-enables the
 * button. The button is disabled before the request, which blocks further clicks while one is
 * pending.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Networking;
using System.Collections;

/// <summary>
/// G�re la cr�ation de compte :
/// - POST form-urlencoded vers insert_user.php
/// - v�rification de la r�ponse texte du serveur ;
/// - login automatique via ConnectionCompte apr�s succ�s.
/// </summary>
public class CreationCompte : MonoBehaviour
{
    public TMP_InputField pseudoField;
    public TMP_InputField emailField;
    public TMP_InputField passwordField;
    public Button createAccountButton;

    private void Start()
    {
        // Clears listeners added from code before adding this one, so OnCreateAccount is attached
        // only once.
        createAccountButton.onClick.RemoveAllListeners();
        createAccountButton.onClick.AddListener(OnCreateAccount);
    }

    public void OnCreateAccount()
    {
        string username = pseudoField.text;
        string email = emailField.text;
        string password = passwordField.text;

        // Only empty fields stop here; fields holding only spaces pass the check.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            Debug.LogError("Tous les champs doivent �tre remplis !");
            return;
        }

        createAccountButton.interactable = false;
        StartCoroutine(SendAccountDataToDatabase(username, email, password));
    }

    private IEnumerator SendAccountDataToDatabase(string username, string email, string password)
    {
        string insertUrl = "https://game-server.example/unity/insert_user.php";
        WWWForm form = new WWWForm();
        form.AddField("username", username);
        form.AddField("email", email);
        form.AddField("password", password);

        using (UnityWebRequest www = UnityWebRequest.Post(insertUrl, form))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string response = www.downloadHandler.text;
                Debug.Log("R�ponse serveur inscription : " + response);

                // This is an exact comparison, so extra whitespace or any other text in the reply
                // counts as a failure.
                if (response == "New record created successfully")
                {
                    Debug.Log("Compte cr�� avec succ�s !");
                    if (ConnectionCompte.instance != null)
                    {
                        // The button stays disabled after success, and the login continues from
                        // here.
                        ConnectionCompte.instance.LoginWithCredentials(username, password);
                    }
                    else
                    {
                        Debug.LogError("ConnectionCompte introuvable, connexion automatique impossible.");
                    }
                }
                else
                {
                    Debug.LogError("Erreur inscription : " + response);
                    createAccountButton.interactable = true;
                }
            }
            else
            {
                Debug.LogError("Erreur r�seau : " + www.error);
                createAccountButton.interactable = true;
            }
        }
    }
}
