using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Antigravity.Social
{
    /// <summary>
    /// Base commune de tous les appels HTTP vers les endpoints PHP de /unity/social/.
    ///
    /// Chaque call dans login/social/ est un petit script PHP plat (sans framework),
    /// meme convention que le reste du backend (voir /server-app/database/public/):
    /// POST multipart avec champs texte, reponse JSON { ok, data? } ou { ok:false, error }.
    /// On centralise ici l'URL de base et le boilerplate UnityWebRequest de chaque endpoint
    /// pour que FriendsClient/ChatClient/PartyClient/InviteClient ne fassent que construire
    /// leur propre WWWForm et declarer leurs propres types de reponse.
    /// </summary>
    public static class SocialApiClient
    {
        public const string BaseUrl = "https://social-api.example/unity/social/";

        /// <summary>
        /// Envoie un POST (form) vers "{BaseUrl}{endpointFileName}" et gere le token de session,
        /// l'erreur reseau et la lecture standard { ok, error }.
        /// onSuccess recoit le corps JSON brut (l'appelant le parse avec son propre type) ;
        /// onError recoit un message d'erreur affichable tel quel a l'utilisateur.
        /// </summary>
        public static IEnumerator Post(string endpointFileName, WWWForm form,
                                        System.Action<string> onSuccess, System.Action<string> onError)
        {
            // Checked before any request is built, so callers get an error callback instead of an
            // unauthenticated call.
            if (string.IsNullOrEmpty(ConnectionCompte.SessionToken))
            {
                onError?.Invoke("Non connecte (pas de session active).");
                yield break;
            }

            // The token is appended to the caller's form, so each form must be a fresh one per
            // call.
            form.AddField("token", ConnectionCompte.SessionToken);

            using (UnityWebRequest www = UnityWebRequest.Post(BaseUrl + endpointFileName, form))
            {
                yield return www.SendWebRequest();

                // Covers connection and HTTP errors; the JSON body is read only on success.
                if (www.result != UnityWebRequest.Result.Success)
                {
                    onError?.Invoke("Erreur reseau : " + www.error);
                    yield break;
                }

                string raw = www.downloadHandler.text;

                ErrorEnvelope envelope;
                try { envelope = JsonUtility.FromJson<ErrorEnvelope>(raw); }
                catch (System.Exception ex)
                {
                    onError?.Invoke("Reponse serveur illisible : " + ex.Message);
                    yield break;
                }

                // Null comes from an empty body; a missing ok field deserializes as false and so
                // counts as an error.
                if (envelope == null || !envelope.ok)
                {
                    onError?.Invoke(envelope != null && !string.IsNullOrEmpty(envelope.error)
                        ? envelope.error : "Erreur inconnue du serveur.");
                    yield break;
                }

                // The caller gets the raw text and parses it again into its own type.
                onSuccess?.Invoke(raw);
            }
        }

        /// <summary>
        /// Reads only ok and error; JsonUtility ignores the other fields such as data.
        /// </summary>
        [System.Serializable]
        private class ErrorEnvelope
        {
            public bool ok;
            public string error;
        }
    }
}
