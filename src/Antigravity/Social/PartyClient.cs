using System;
using System.Collections;
using UnityEngine;

namespace Antigravity.Social
{
    /// <summary>
    /// Etat reseau de la party (report_join_code.php) : l'hote publie le join code Relay de sa
    /// session, que la sync renvoie ensuite aux autres membres (SocialSyncManager.PartyJoinCode).
    /// </summary>
    public static class PartyClient
    {
        public static IEnumerator ReportJoinCode(string joinCode, Action onSuccess, Action<string> onError)
        {
            var form = new WWWForm();
            form.AddField("join_code", joinCode ?? "");
            yield return SocialApiClient.Post("report_join_code.php", form, _ => onSuccess?.Invoke(), onError);
        }
    }
}
