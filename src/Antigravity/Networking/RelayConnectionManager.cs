using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Networking.Transport.Relay;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;

namespace Antigravity.Networking
{
    /// <summary>
    /// Wrapper de session Unity Gaming Services Relay a la demande (sessions ephemeres).
    /// HostAsync cree une allocation fraiche + join code a chaque appel, JoinAsync se connecte
    /// via un join code.
    /// Transport DTLS via Unity Netcode for GameObjects.
    /// </summary>
    public class RelayConnectionManager : MonoBehaviour
    {
        public const int MaxPlayers = 8;

        public static RelayConnectionManager Instance { get; private set; }

        /// <summary>Join code de la session courante, a afficher dans le lobby.</summary>
        public string CurrentJoinCode { get; private set; }

        public bool IsHosting => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening && NetworkManager.Singleton.IsHost;
        public bool IsConnected => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening;

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            if (transform.parent != null) transform.SetParent(null);
            DontDestroyOnLoad(gameObject);

            // Requires a NetworkManager already present when this Awake runs; connection approval
            // must also be enabled on it for this callback to be used.
            NetworkManager.Singleton.ConnectionApprovalCallback = ApprovalCheck;
        }

        private void ApprovalCheck(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            // The connected count includes the host, so at 8 connected the ninth connection is
            // refused.
            if (NetworkManager.Singleton.ConnectedClientsIds.Count >= MaxPlayers)
            {
                response.Approved = false;
                response.Reason = "Session complète (8 joueurs max).";
                response.CreatePlayerObject = false;
            }
            else
            {
                response.Approved = true;
                response.CreatePlayerObject = true;
            }
            // Answered synchronously, so the request is never left pending.
            response.Pending = false;
        }

        /// <summary>Crée une session fraîche (allocation + join code) et démarre le host NGO.</summary>
        public async Task<string> HostAsync()
        {
            // The allocation counts joining peers only, hence one slot less than MaxPlayers for
            // the host.
            Allocation allocation = await RelayService.Instance.CreateAllocationAsync(MaxPlayers - 1);
            string joinCode = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);
            // Transport must be pointed at the relay before StartHost, or the host would listen on
            // the transport's direct address instead.
            NetworkManager.Singleton.GetComponent<UnityTransport>().SetRelayServerData(new RelayServerData(allocation, "dtls"));
            if (!NetworkManager.Singleton.StartHost()) throw new System.Exception("Échec du démarrage NGO en mode hôte.");
            // Stored only after the host starts, so a failed start leaves no stale code.
            CurrentJoinCode = joinCode;
            Debug.Log($"[RelayConnectionManager] Session hébergée. Join code = {joinCode}");
            return joinCode;
        }

        /// <summary>Rejoint une session via son join code.</summary>
        public async Task JoinAsync(string joinCode)
        {
            if (string.IsNullOrWhiteSpace(joinCode)) throw new System.ArgumentException("Code de session vide.");
            // The trimmed code is used for the relay, but the untrimmed one is stored, so
            // EnsureJoinedAsync compares against the input as given.
            JoinAllocation allocation = await RelayService.Instance.JoinAllocationAsync(joinCode.Trim());
            NetworkManager.Singleton.GetComponent<UnityTransport>().SetRelayServerData(new RelayServerData(allocation, "dtls"));
            if (!NetworkManager.Singleton.StartClient()) throw new System.Exception("Échec du démarrage NGO en mode client.");
            CurrentJoinCode = joinCode;
            Debug.Log("[RelayConnectionManager] Session rejointe.");
        }

        /// <summary>
        /// Coupe proprement NGO (host ou client) et attend la fin effective du shutdown :
        /// Shutdown() est asynchrone (non bloquant a la fin de frame) et StartHost()/StartClient()
        /// jugent "deja en etat actif" si ShutdownInProgress est encore vrai, ce qui casserait
        /// un hebergement force juste derriere (EnsureHostingAsync).
        /// </summary>
        public async Task DisconnectAsync()
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;
            NetworkManager.Singleton.Shutdown(discardMessageQueue: false);
            while (NetworkManager.Singleton.ShutdownInProgress) await Task.Yield();
            CurrentJoinCode = null;
        }

        /// <summary>
        /// Garantit le statut de host : reutilise l'etat courant s'il est deja host, coupe
        /// proprement le client precedent sinon, puis cree une session fraiche.
        /// </summary>
        public async Task<string> EnsureHostingAsync()
        {
            // Already hosting keeps the existing session and code instead of creating a new
            // allocation.
            if (IsHosting) return CurrentJoinCode;
            await DisconnectAsync();
            return await HostAsync();
        }

        /// <summary>
        /// Garantit le statut de client de la session donnee. Idempotent si deja connecte
        /// a la meme session.
        /// </summary>
        public async Task EnsureJoinedAsync(string joinCode)
        {
            // Only a pure client on the same code is reused; a host asked to join is disconnected
            // first.
            if (IsConnected && !NetworkManager.Singleton.IsHost && CurrentJoinCode == joinCode) return;
            await DisconnectAsync();
            await JoinAsync(joinCode);
        }
    }
}
