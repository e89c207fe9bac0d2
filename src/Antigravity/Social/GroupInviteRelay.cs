using System;
using Unity.Netcode;

namespace Antigravity.Social
{
    /// <summary>
    /// Demande d'invitation d'un membre au chef, dans la session du groupe (le chef l'héberge) : la
    /// demande part à l'hôte, qui montre Autoriser / Refuser ; la réponse revient au seul demandeur, chez
    /// qui onApproved / onRefused s'exécutent.
    /// </summary>
    public class GroupInviteRelay : NetworkBehaviour
    {
        public static GroupInviteRelay Instance { get; private set; }

        private Action _onApproved, _onRefused;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Vrai quand la demande est partie au chef ; faux hors session ou chez l'hôte, où le chef est ce joueur.</summary>
        public bool TrySend(string message, Action onApproved, Action onRefused)
        {
            if (!IsSpawned || IsServer) return false;
            _onApproved = onApproved;
            _onRefused = onRefused;
            RequestInviteServerRpc(NetworkManager.LocalClientId, message);
            return true;
        }

        [ServerRpc(RequireOwnership = false)]
        private void RequestInviteServerRpc(ulong requesterId, string message)
        {
            var parent = GroupPanelUI.Instance != null ? GroupPanelUI.Instance.transform : transform;
            ConfirmationPopupUI.Show(parent, message, "Autoriser", "Refuser",
                () => AnswerInviteClientRpc(requesterId, true), () => AnswerInviteClientRpc(requesterId, false));
        }

        [ClientRpc]
        private void AnswerInviteClientRpc(ulong requesterId, bool approved)
        {
            if (requesterId != NetworkManager.LocalClientId) return;
            (approved ? _onApproved : _onRefused)?.Invoke();
        }
    }
}
