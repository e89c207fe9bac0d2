using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Networking;
using System.Collections;

/// <summary>
/// Gère la connexion au compte :
/// - formulaire de connexion (identifiant, mot de passe, bouton), comme celui de CreationCompte ;
/// - POST form vers login.php (username = pseudo ou email, password) ;
/// - réponse JSON { ok, data { id, username, token } } ou { ok:false, error } ;
/// - garde pour toute la partie le joueur connecté, son id et le jeton de session (statiques),
///   que NomJoueur, OllamaChat et les appels sociaux (SocialApiClient) lisent.
/// </summary>
public class ConnectionCompte : MonoBehaviour
{
    public static ConnectionCompte instance;

    /// <summary>Pseudo du joueur connecté, null quand personne ne l'est.</summary>
    public static string LoggedInUser;
    /// <summary>Jeton de session rendu par login.php, envoyé à chaque appel social.</summary>
    public static string SessionToken;
    /// <summary>Id du joueur connecté sur le serveur (celui que GroupPanelUI.LocalPlayerId tient), -1 sinon.</summary>
    public static int LoggedInUserId = -1;

    public TMP_InputField identifiantField;
    public TMP_InputField passwordField;
    public Button loginButton;

    private const string LoginUrl = "https://game-server.example/unity/login.php";

    [System.Serializable]
    private class LoginData
    {
        public int id;
        public string username;
        public string token;
    }

    [System.Serializable]
    private class LoginResponse
    {
        public bool ok;
        public string error;
        public LoginData data;
    }

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        // Comme CreationCompte : un clic envoie une seule demande.
        loginButton.onClick.RemoveAllListeners();
        loginButton.onClick.AddListener(OnLogin);
    }

    public void OnLogin()
    {
        string identifiant = identifiantField.text;
        string password = passwordField.text;
        if (string.IsNullOrEmpty(identifiant) || string.IsNullOrEmpty(password))
        {
            Debug.LogError("Tous les champs doivent être remplis !");
            return;
        }
        LoginWithCredentials(identifiant, password);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void LoginWithCredentials(string username, string password)
    {
        StartCoroutine(Login(username, password));
    }

    private IEnumerator Login(string username, string password)
    {
        WWWForm form = new WWWForm();
        form.AddField("username", username);
        form.AddField("password", password);

        using (UnityWebRequest www = UnityWebRequest.Post(LoginUrl, form))
        {
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("Erreur réseau : " + www.error);
                yield break;
            }

            LoginResponse response = null;
            try { response = JsonUtility.FromJson<LoginResponse>(www.downloadHandler.text); }
            catch (System.Exception) { }

            if (response == null || !response.ok || response.data == null)
            {
                Debug.LogError("Erreur connexion : " + (response != null && !string.IsNullOrEmpty(response.error) ? response.error : www.downloadHandler.text));
                yield break;
            }

            SetLoggedInUser(response.data.username);
            LoggedInUserId = response.data.id;
            SessionToken = response.data.token;
            Debug.Log("Connecté : " + LoggedInUser);
        }
    }

    /// <summary>Change le joueur connecté ; null déconnecte (jeton et id effacés).</summary>
    public static void SetLoggedInUser(string username)
    {
        LoggedInUser = username;
        if (username == null)
        {
            SessionToken = null;
            LoggedInUserId = -1;
        }
    }
}
