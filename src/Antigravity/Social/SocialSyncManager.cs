using System;
using System.Collections;
using UnityEngine;

namespace Antigravity.Social
{
    /// <summary>
    /// Singleton place dans DontDestroyOnLoad (pattern SettingsManager.cs) : polle
    /// sync.php tant que la session dure (ConnectionCompte.SessionToken non vide), quel que soit
    /// le panneau ouvert ou la scene courante. A la difference du polling TTL 30 s qu'il
    /// remplace, les events remontent sous 3 s (pollIntervalSeconds) et sans rechargement de
    /// page. Tous les composants de panneau s'abonnent ici au lieu de poller eux-memes.
    /// </summary>
    public class SocialSyncManager : MonoBehaviour
    {
        public static SocialSyncManager Instance { get; private set; }

        [Tooltip("Intervalle entre deux appels sync.php pendant que le panneau amis/chat est ouvert.")]
        [SerializeField] private float pollIntervalSeconds = 3f;

        [Tooltip("Intervalle utilise quand IsPollingActive est desactive (ex: panneau ferme) - repli plus lent plutot qu'un arret total, pour continuer a recevoir les invitations de partie meme panneau ferme.")]
        [SerializeField] private float idlePollIntervalSeconds = 15f;

        // Passe a false/true par le panneau qui ouvre/ferme (FriendsPanelUI / ChatPanelUI).
        public bool IsPollingActive = true;

        // --- Etat courant expose aux composants UI ---
        public FriendInfo[] Friends { get; private set; } = Array.Empty<FriendInfo>();
        public FriendRequestInfo[] IncomingRequests { get; private set; } = Array.Empty<FriendRequestInfo>();
        public GameInviteInfo[] IncomingInvites { get; private set; } = Array.Empty<GameInviteInfo>();
        public PartyMemberInfo[] PartyMembers { get; private set; } = Array.Empty<PartyMemberInfo>();
        public int PartyLeaderId { get; private set; } = -1;

        /// <summary>
        /// Designation d'hote RESEAU (distincte du chef d'invitation, PartyLeaderId), calculee
        /// serveur-side (social/_lib.php assignEmptyPartyHost) des que la party a 2+ membres.
        /// -1 = pas encore designe. Base de la future couche reseau/jeu.
        /// </summary>
        public int PartyHostId { get; private set; } = -1;

        /// <summary>
        /// Code Relay (Unity Transport) publie par l'hote quand la partie demarre -- vide tant que
        /// PartyHostId n'a pas encore rapporte via PartyClient.ReportJoinCode(). Meme chaine
        /// joinCode que RelayConnectionManager.EnsureHostingAsync/EnsureJoinedAsync -- ce sont les
        /// clients non-hotes qui rejoignent cette instance avec.
        /// </summary>
        public string PartyJoinCode { get; private set; }

        /// <summary>
        /// Zero on the first sync, so the first request asks from the start.
        /// </summary>
        private int _cursor = 0;

        /// <summary>
        /// True while a sync waits for its answer: the next one waits for it, then asks from the
        /// cursor it advanced.
        /// </summary>
        private bool _syncInFlight;

        // Tous les abonnements sont executes sur le thread principal (StartCoroutine/WWW).
        public event Action OnStateUpdated;
        public event Action<ChatMessageInfo> OnMessageReceived;
        public event Action<string> OnSyncError;

        private void Awake()
        {
            // A duplicate created by reloading a scene is destroyed, keeping the first instance.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            // DontDestroyOnLoad ne fonctionne que sur une racine de hierarchie (Unity interdit de
            // l'appeler sur un enfant : ce composant est attache a "[SERVICES_RESEAU]", objet enfant
            // de la scene Connexion/Compte), d'ou le detachement avant l'appel - exactement ce que fait SettingsManager.cs.
            if (transform.parent != null) transform.SetParent(null);
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Each OnEnable starts a new loop; the loop never ends on its own and stops only when the
        /// object is disabled or destroyed. A sync cut off there holds no later one.
        /// </summary>
        private void OnEnable() { _syncInFlight = false; StartCoroutine(PollLoop()); }

        private IEnumerator PollLoop()
        {
            while (true)
            {
                float interval = IsPollingActive ? pollIntervalSeconds : idlePollIntervalSeconds;
                // The wait comes before the first sync, so the first data arrives one interval
                // after enabling.
                yield return new WaitForSeconds(interval);
                // Without a session the loop keeps ticking but sends nothing.
                if (!string.IsNullOrEmpty(ConnectionCompte.SessionToken))
                    yield return DoSync();
            }
        }

        private IEnumerator DoSync()
        {
            while (_syncInFlight) yield return null;
            var form = new WWWForm();
            form.AddField("since_cursor", _cursor);

            bool gotError = false;
            string errorMsg = null;
            string rawResponse = null;

            _syncInFlight = true;
            yield return SocialApiClient.Post("sync.php", form,
                raw => rawResponse = raw,
                err => { gotError = true; errorMsg = err; });
            _syncInFlight = false;

            if (gotError)
            {
                OnSyncError?.Invoke(errorMsg);
                yield break;
            }

            SyncResponse response;
            try { response = JsonUtility.FromJson<SyncResponse>(rawResponse); }
            catch (Exception ex) { OnSyncError?.Invoke("Reponse sync illisible : " + ex.Message); yield break; }
            // An ok response without data keeps the previous state and raises no update.
            if (response == null || response.data == null) yield break;
            var data = response.data;

            Friends           = data.friends          ?? Array.Empty<FriendInfo>();
            IncomingRequests  = data.incoming_requests ?? Array.Empty<FriendRequestInfo>();
            IncomingInvites   = data.incoming_invites  ?? Array.Empty<GameInviteInfo>();
            PartyMembers      = data.party_members     ?? Array.Empty<PartyMemberInfo>();
            PartyLeaderId     = data.party_leader_id;
            PartyHostId       = data.party_host_id;
            PartyJoinCode     = data.party_join_code;
            // The cursor only advances after a response that parsed, so a failed sync asks again
            // from the same point.
            _cursor           = data.cursor;

            // Messages nouveaux : emis un par un (event, pas d'etat memorise).
            if (data.messages_since != null)
                foreach (var msg in data.messages_since)
                    OnMessageReceived?.Invoke(msg);

            // Messages are raised before the state update.
            RaiseStateUpdated();
        }

        private void RaiseStateUpdated()
        {
            var handler = OnStateUpdated;
            if (handler == null) return;

            // Un abonne qui lance une exception (ex: UI deja detruite) ne doit casser que son propre
            // callback - on itere manuellement plutot qu'un simple `handler()` pour
            // ne pas laisser une erreur d'un abonne couper la notification des suivants.
            foreach (Action subscriber in handler.GetInvocationList())
            {
                try { subscriber(); }
                catch (Exception ex) { Debug.LogError($"[SocialSyncManager] Abonne OnStateUpdated en erreur : {ex}"); }
            }
        }

        /// <summary>
        /// Force une re-synchronisation immediate (ex: apres une mutation locale, plutot que
        /// d'attendre le prochain tick de pollIntervalSeconds).
        /// </summary>
        public void SyncNow()
        {
            // Waits for a sync of PollLoop still in flight, then asks from the cursor its answer advanced.
            if (!string.IsNullOrEmpty(ConnectionCompte.SessionToken))
                StartCoroutine(DoSync());
        }

        /// <summary>
        /// Quitte la party actuelle cote serveur (leave_party.php) puis la remet a zero localement
        /// et resynchronise. Le chef d'invitation passe automatiquement au prochain membre le plus
        /// ancien au reclassement cote serveur (voir party/leave_party.php + data.php updatePartyLeaderForUser),
        /// sans action supplementaire cote client.
        /// </summary>
        public void LeaveParty()
        {
            if (string.IsNullOrEmpty(ConnectionCompte.SessionToken) || PartyMembers.Length == 0) return;
            StartCoroutine(DoLeaveParty());
        }

        private IEnumerator DoLeaveParty()
        {
            // The local state is cleared before the request, so the UI shows no party even if the
            // server call fails; the sync that follows restores the real state.
            PartyMembers = Array.Empty<PartyMemberInfo>();
            PartyLeaderId = -1;
            PartyHostId = -1;
            PartyJoinCode = null;
            RaiseStateUpdated(); // reflete immediatement cote UI, sans attendre la reponse serveur

            var form = new WWWForm();
            yield return SocialApiClient.Post("leave_party.php", form,
                _ => { /* sortie confirmee - rien d'autre a faire que la re-synchro ci-dessous */ },
                err => Debug.LogWarning($"[SocialSyncManager] Sortie de groupe echouee : {err}"));

            // Runs after both success and failure, so the local state ends up matching the
            // server's.
            yield return DoSync();
        }
    }
}
