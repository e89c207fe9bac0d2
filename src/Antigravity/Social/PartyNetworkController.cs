using Antigravity.Networking;
using UnityEngine;
namespace Antigravity.Social
{
    /// <summary>
    /// Pont Colyseus <-> Relay pour l'hebergement automatique de partie.
    ///
    /// Le backend social (social/_lib.php assignEmptyPartyHost) designe l'hote de la party
    /// des que les membres y sont deux ou plus. Ce composant, attache une seule fois a la
    /// scene du lobby (AutoLobby), fait reellement le travail cote client :
    /// - si LE membre assigne comme hote est soi-meme -> cree une allocation Relay (RelayConnectionManager.EnsureHostingAsync)
    ///   et rapporte le join code au backend via PartyClient.ReportJoinCode ;
    /// - sinon (partie une fois demarree, l'hote rapporte quand meme le code de jeu) et si le code
    ///   rapporte n'est pas deja celui de notre connexion courante -> rejoint cette allocation cote client
    ///   (RelayConnectionManager.EnsureJoinedAsync), via SocialSyncManager.OnStateUpdated.
    /// </summary>
    public class PartyNetworkController : MonoBehaviour
    {
        /// <summary>
        /// Join code of the relay session this client last hosted or joined; a guest skips a code
        /// equal to it while its session is that code, so each new code is joined only once.
        /// </summary>
        private string _lastAppliedJoinCode;
        /// <summary>
        /// Set while a host or join await is running; state updates arriving meanwhile are dropped
        /// so two relay transitions never overlap.
        /// </summary>
        private bool _transitionInFlight;
        /// <summary>
        /// Guards against subscribing twice, since both OnEnable and Update call TrySubscribe.
        /// </summary>
        private bool _subscribed;

        private void OnEnable() { TrySubscribe(); }
        private void Update()
        {
            // TrySubscribe() ne reussit que si SocialSyncManager.Instance est deja defini au moment
            // ou ce composant s'active. Si SocialSyncManager est cree plus tard, on retente a chaque
            // frame jusqu'a ce que l'abonnement reussisse.
            if (!_subscribed) TrySubscribe();
        }
        private void OnDisable()
        {
            // Instance can already be gone on scene teardown; the flag is reset either way so a
            // later OnEnable subscribes again.
            if (_subscribed && SocialSyncManager.Instance != null)
                SocialSyncManager.Instance.OnStateUpdated -= OnSocialStateUpdated;
            _subscribed = false;
        }

        private void TrySubscribe()
        {
            if (SocialSyncManager.Instance == null) return;
            SocialSyncManager.Instance.OnStateUpdated += OnSocialStateUpdated;
            _subscribed = true;
        }

        /// <summary>
        /// Runs on every sync tick, so each branch must do nothing when the relay state already
        /// matches the party state.
        /// </summary>
        private void OnSocialStateUpdated()
        {
            if (_transitionInFlight) return;

            var social = SocialSyncManager.Instance;
            var relay = RelayConnectionManager.Instance;
            // An empty member list means no party, so nothing is hosted or joined.
            if (social == null || relay == null || social.PartyMembers.Length == 0) return;

            // The network host wins; before the backend has designated one (-1), the invite leader
            // is treated as the host.
            int effectiveHost = social.PartyHostId != -1 ? social.PartyHostId : social.PartyLeaderId;
            if (effectiveHost == -1) return;

            if (effectiveHost == GroupPanelUI.LocalPlayerId)
            {
                // Also runs while already hosting (the invite started the session) until the party
                // shows this session's code: EnsureHostingAsync then keeps the session and only the
                // report is sent, so no second allocation is made.
                if (!relay.IsHosting || social.PartyJoinCode != relay.CurrentJoinCode) BecomeHost(relay);
            }
            else
            {
                string joinCode = social.PartyJoinCode;
                // An empty code means the host has not reported yet; the next update carrying a
                // code triggers the join.
                if (!string.IsNullOrEmpty(joinCode) && (joinCode != _lastAppliedJoinCode || relay.CurrentJoinCode != joinCode))
                    JoinNewHost(relay, joinCode);
            }
        }
        /// <summary>
        /// async void: exceptions must be caught here, since nothing awaits this call.
        /// </summary>
        private async void BecomeHost(RelayConnectionManager relay)
        {
            _transitionInFlight = true;
            try
            {
                string code = await relay.EnsureHostingAsync();
                // Remembered before reporting, so a failed report does not cause this client to
                // re-host.
                _lastAppliedJoinCode = code;
                StartCoroutine(PartyClient.ReportJoinCode(code,
                    () => { },
                    err => Debug.LogWarning($"[PartyNetworkController] Rapport du join code echoue : {err}")));
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[PartyNetworkController] Hebergement automatique echoue : {ex}");
            }
            finally
            {
                _transitionInFlight = false;
            }
        }

        private async void JoinNewHost(RelayConnectionManager relay, string code)
        {
            _transitionInFlight = true;
            // Set before the await so updates arriving during the join do not start it again.
            _lastAppliedJoinCode = code;
            try
            {
                await relay.EnsureJoinedAsync(code);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[PartyNetworkController] Connexion automatique au nouvel hote echouee : {ex}");
                // Cleared on failure so the same code is retried when the next sync re-emits it.
                _lastAppliedJoinCode = null; // autoriser une nouvelle tentative si SocialSync re-emet
            }
            finally
            {
                _transitionInFlight = false;
            }
        }
    }
}
