// Stand-in for the Unity engine's networking packages (Netcode for GameObjects): NetworkManager.
// StartHost/StartServer/StartClient and Shutdown change its state and spawn the scene's NetworkObjects;
// with relay data on the transport, the session connects the Players that joined it (NetworkSession),
// else it stays in one process. The approval callback is only kept.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    [RequireComponent(typeof(UnityTransport))]
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        [NonSerialized] bool _listening, _server, _client, _shutdownInProgress;
        [NonSerialized] ulong _localClientId;
        [NonSerialized] ulong _nextObjectId = 1;
        [NonSerialized] NetworkSpawnManager _spawnManager = new NetworkSpawnManager();
        [NonSerialized] NetworkSession _session;

        internal NetworkSession SessionInternal => _session;

        public bool IsListening => _listening;
        public bool IsServer => _listening && _server;
        public bool IsClient => _listening && _client;
        public bool IsHost => IsServer && IsClient;
        public bool IsConnectedClient => IsClient;
        public ulong LocalClientId => _localClientId;
        public bool ShutdownInProgress => _shutdownInProgress;
        public NetworkSpawnManager SpawnManager => _spawnManager;

        /// <summary>The clients connected to this server: the host's own id 0 and the Players that joined (only the local client on a client).</summary>
        public IReadOnlyList<ulong> ConnectedClientsIds =>
            !_listening ? new ulong[0]
            : _server ? (_client ? new[] { _localClientId } : new ulong[0]).Concat(_session?.ClientIds ?? new List<ulong>()).ToArray()
            : new[] { _localClientId };

        public sealed class ConnectionApprovalRequest
        {
        }

        public sealed class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public bool Pending;
            public string Reason;
        }

        void Awake()
        {
            if (Singleton == null) Singleton = this;
            if (transform.parent == null) DontDestroyOnLoad(gameObject);
        }

        void OnEnable()
        {
            if (Singleton == null) Singleton = this;
        }

        void Update() => _session?.Pump();

        void OnDestroy()
        {
            if (_listening) Shutdown();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        public bool StartHost() => Begin(true, true, 0);
        public bool StartServer() => Begin(true, false, 0);

        public bool StartClient()
        {
            var transport = GetComponent<UnityTransport>();
            ulong id = transport != null && transport._relayData.HasValue ? transport._relayData.Value.ClientId : 1;
            return Begin(false, true, id);
        }

        bool Begin(bool server, bool client, ulong localId)
        {
            string mode = server ? (client ? "host" : "server") : "client";
            if (_listening || _shutdownInProgress)
            {
                Debug.LogWarning($"[Netcode] Cannot start {mode} while an instance is already running.");
                return false;
            }
            var relay = GetComponent<UnityTransport>()?._relayData;
            try
            {
                if (relay.HasValue)
                    _session = server ? NetworkSession.Host(relay.Value.Host, relay.Value.Port)
                        : NetworkSession.Join(relay.Value.Host, relay.Value.Port, localId);
            }
            catch (System.Net.Sockets.SocketException e) when (!server)
            {
                // No host answers (it left, or runs in this same process): the client stays on its own.
                Debug.LogWarning($"[Netcode] No host at {relay.Value.Host}:{relay.Value.Port}: {e.Message}");
            }
            catch (System.Net.Sockets.SocketException e)
            {
                Debug.LogError($"[Netcode] Cannot start {mode}: {e.Message}");
                return false;
            }
            _server = server;
            _client = client;
            _localClientId = localId;
            _listening = true;
            // The scene's NetworkObjects are spawned with the session, on every peer.
            foreach (var no in FindObjectsOfType<NetworkObject>()) no.SpawnInternal(0, this);
            Debug.Log($"[Netcode] Started as {mode} (client id {localId}).");
            return true;
        }

        /// <summary>Stops the host, server or client at once; ShutdownInProgress is true only during the call.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!_listening) return;
            _shutdownInProgress = true;
            try
            {
                foreach (var no in _spawnManager.SpawnedObjects.Values.ToList()) no.DespawnInternal();
                _spawnManager.SpawnedObjects.Clear();
                _session?.Close();
                _session = null;
                _listening = _server = _client = false;
                _localClientId = 0;
                Debug.Log("[Netcode] Shut down.");
            }
            finally
            {
                _shutdownInProgress = false;
            }
        }

        internal ulong NextObjectIdInternal() => _nextObjectId++;

        internal override string DescribeInternal()
        {
            if (!_listening) return "offline";
            string mode = IsHost ? "host" : IsServer ? "server" : "client";
            return $"{mode}, local client {_localClientId}, spawned {_spawnManager.SpawnedObjects.Count}";
        }
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }
}
