using System;
using System.Collections;
using UnityEngine;

namespace Antigravity.Social
{
    /// <summary>
    /// Appels amis de /unity/social/ : demande d'ami par pseudo, reponse a une demande recue,
    /// suppression et favori. Chaque appel est une coroutine (StartCoroutine cote UI) qui poste son
    /// propre WWWForm via SocialApiClient.Post ; le resultat arrive par onSuccess / onError.
    /// </summary>
    public static class FriendsClient
    {
        /// <summary>Envoie une demande d'ami au joueur de ce pseudo ; onSuccess recoit son id.</summary>
        public static IEnumerator SendRequest(string pseudo, Action<int> onSuccess, Action<string> onError)
        {
            var form = new WWWForm();
            form.AddField("username", pseudo);
            yield return SocialApiClient.Post("send_friend_request.php", form,
                raw =>
                {
                    var response = JsonUtility.FromJson<FriendRequestSentResponse>(raw);
                    onSuccess?.Invoke(response.data != null ? response.data.sent_to_user_id : -1);
                },
                onError);
        }

        /// <summary>Accepte ou refuse une demande recue (request_id de la sync).</summary>
        public static IEnumerator Respond(int requestId, bool accept, Action onSuccess, Action<string> onError)
        {
            var form = new WWWForm();
            form.AddField("request_id", requestId);
            form.AddField("accept", accept ? 1 : 0);
            yield return SocialApiClient.Post("respond_friend_request.php", form, _ => onSuccess?.Invoke(), onError);
        }

        /// <summary>Retire cet ami de la liste (des deux cotes).</summary>
        public static IEnumerator Remove(int friendId, Action onSuccess, Action<string> onError)
        {
            var form = new WWWForm();
            form.AddField("friend_id", friendId);
            yield return SocialApiClient.Post("remove_friend.php", form, _ => onSuccess?.Invoke(), onError);
        }

        /// <summary>Marque ou demarque cet ami comme favori (propre a chaque joueur).</summary>
        public static IEnumerator SetFavorite(int friendId, bool favorite, Action onSuccess, Action<string> onError)
        {
            var form = new WWWForm();
            form.AddField("friend_id", friendId);
            form.AddField("favorite", favorite ? 1 : 0);
            yield return SocialApiClient.Post("set_favorite.php", form, _ => onSuccess?.Invoke(), onError);
        }
    }
}
