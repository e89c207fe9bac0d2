using System;
using System.Collections;
using UnityEngine;

namespace Antigravity.Social
{
    /// <summary>
    /// Invitations de partie : l'envoi porte le join code Relay de la session deja hebergee,
    /// la reponse (accept/refus) renvoie le code a rejoindre (InviteRespondData.join_code).
    /// </summary>
    public static class InviteClient
    {
        /// <summary>Invite l'ami toUserId a rejoindre la session joinCode ; onSuccess recoit l'id de l'invitation.</summary>
        public static IEnumerator SendInvite(int toUserId, string joinCode, Action<int> onSuccess, Action<string> onError)
        {
            var form = new WWWForm();
            form.AddField("to_user_id", toUserId);
            form.AddField("join_code", joinCode ?? "");
            yield return SocialApiClient.Post("send_invite.php", form,
                raw =>
                {
                    var response = JsonUtility.FromJson<InviteSendResponse>(raw);
                    onSuccess?.Invoke(response.data != null ? response.data.invite_id : -1);
                },
                onError);
        }

        /// <summary>
        /// Accepte ou refuse une invitation recue. Un accept appelle onAccepted avec le join code a
        /// rejoindre (null si le serveur n'en a pas), un refus appelle onDeclined.
        /// </summary>
        public static IEnumerator Respond(int inviteId, bool accept, Action<string> onAccepted, Action onDeclined,
                                          Action<string> onError)
        {
            var form = new WWWForm();
            form.AddField("invite_id", inviteId);
            form.AddField("accept", accept ? 1 : 0);
            yield return SocialApiClient.Post("respond_invite.php", form,
                raw =>
                {
                    if (!accept) { onDeclined?.Invoke(); return; }
                    var response = JsonUtility.FromJson<InviteRespondResponse>(raw);
                    onAccepted?.Invoke(response.data != null && !string.IsNullOrEmpty(response.data.join_code)
                        ? response.data.join_code : null);
                },
                onError);
        }
    }
}
