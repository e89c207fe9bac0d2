using Unity.Netcode;
using UnityEngine;

namespace Antigravity.IA.Networking
{
    /// <summary>
    /// Relais du chat MJ en partie en ligne : le message d'un joueur passe par l'hôte, qui le renvoie
    /// à tous les joueurs. Chacun l'affiche (sauf son auteur, qui l'a déjà affiché) et le donne à sa
    /// propre IA, pour que chaque MJ local garde le même historique.
    /// </summary>
    public class NetworkedChatRelay : NetworkBehaviour
    {
        public static NetworkedChatRelay Instance { get; private set; }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Envoie le message du joueur local à tous les joueurs de la session.</summary>
        public void SubmitPlayerMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            ulong senderId = NetworkManager != null ? NetworkManager.LocalClientId : 0;
            string senderName = string.IsNullOrEmpty(ConnectionCompte.LoggedInUser) ? $"Joueur {senderId}" : ConnectionCompte.LoggedInUser;

            // L'hôte relaie directement ; un client passe par l'hôte.
            if (IsServer)
                RelayPlayerMessageClientRpc(senderId, senderName, message);
            else
                SubmitPlayerMessageServerRpc(senderId, senderName, message);
        }

        [ServerRpc(RequireOwnership = false)]
        private void SubmitPlayerMessageServerRpc(ulong senderId, string senderName, string message)
        {
            RelayPlayerMessageClientRpc(senderId, senderName, message);
        }

        [ClientRpc]
        private void RelayPlayerMessageClientRpc(ulong senderId, string senderName, string message)
        {
            OllamaChat chat = OllamaChat.Instance;
            if (chat == null)
            {
                Debug.LogWarning("[NetworkedChatRelay] OllamaChat absent : message réseau ignoré.");
                return;
            }
            // L'auteur a déjà affiché son propre message (OllamaChat.OnSendButtonClicked).
            if (NetworkManager == null || senderId != NetworkManager.LocalClientId)
                chat.DisplayRemotePlayerMessage(senderName, message);
            chat.ProcessRemotePlayerMessageForAI(message);
        }
    }
}
