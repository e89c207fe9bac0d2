using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using UnityEngine;

namespace Antigravity.Networking
{
    /// <summary>
    /// Bootstrap UGS, persistant entre les scènes.
    /// - Initialise UGS a l'Awake et connecte le joueur de maniere anonyme.
    /// - La connexion effective a Relay reste declenchee a la demande par
    ///   RelayConnectionManager.HostAsync()/JoinAsync().
    /// </summary>
    public class NetworkBootstrap : MonoBehaviour
    {
        public static NetworkBootstrap Instance { get; private set; }

        public bool IsUgsReady { get; private set; }

        private async void Awake()
        {
            // A duplicate from reloading the scene destroys itself before running initialisation
            // again.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // DontDestroyOnLoad only works on root objects, hence the detach.
            if (transform.parent != null) transform.SetParent(null);
            DontDestroyOnLoad(gameObject);

            // async void: an exception from initialisation or sign-in is not caught here and
            // IsUgsReady then stays false.
            await InitializeUgsAsync();
        }

        private async Task InitializeUgsAsync()
        {
            // Both steps are guarded so a second bootstrap or an earlier sign-in elsewhere does
            // not repeat them.
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                await UnityServices.InitializeAsync();
            }

            if (!AuthenticationService.Instance.IsSignedIn)
            {
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
            }

            // Set only after sign-in completes; Relay calls need an authenticated player.
            IsUgsReady = true;
            Debug.Log($"[NetworkBootstrap] UGS prêt. PlayerId = {AuthenticationService.Instance.PlayerId}");
        }
    }
}
