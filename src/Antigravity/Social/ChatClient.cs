using System;
using System.Collections;
using UnityEngine;

namespace Antigravity.Social
{
    /// <summary>
    /// Chuchotement vers un ami (send_message.php). Les messages recus n'arrivent pas ici mais par
    /// SocialSyncManager.OnMessageReceived (messages_since de la sync).
    /// </summary>
    public static class ChatClient
    {
        /// <summary>Envoie body a l'ami toUserId ; onSuccess recoit l'id du message enregistre.</summary>
        public static IEnumerator SendMessage(int toUserId, string body, Action<int> onSuccess, Action<string> onError)
        {
            var form = new WWWForm();
            form.AddField("to_user_id", toUserId);
            form.AddField("body", body);
            yield return SocialApiClient.Post("send_message.php", form,
                raw =>
                {
                    var response = JsonUtility.FromJson<ChatSendResponse>(raw);
                    onSuccess?.Invoke(response.data != null ? response.data.message_id : -1);
                },
                onError);
        }
    }
}
