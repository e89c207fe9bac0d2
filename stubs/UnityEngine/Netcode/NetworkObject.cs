// Stand-in for the Unity engine's networking packages (Netcode for GameObjects): NetworkObject,
// NetworkBehaviour and the RPC attributes. The scene's objects are spawned when a session starts (the
// game spawns nothing itself); an RPC method runs where Netcode runs it (NetworkSession), else where it
// is called.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        /// <summary>False lets any client call the RPC, not only the object's owner (kept, not checked).</summary>
        public bool RequireOwnership { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
    }

    [DisallowMultipleComponent]
    public sealed class NetworkObject : MonoBehaviour
    {
        [NonSerialized] bool _spawned;
        [NonSerialized] ulong _id;
        [NonSerialized] ulong _owner;
        [NonSerialized] NetworkManager _manager;

        public bool IsSpawned => _spawned;
        public ulong NetworkObjectId => _id;
        public bool IsOwner
        {
            get
            {
                var nm = _spawned ? _manager : NetworkManager.Singleton;
                return nm != null && _owner == nm.LocalClientId;
            }
        }

        internal ulong OwnerClientIdInternal => _owner;
        internal NetworkManager ManagerInternal => _spawned ? _manager : NetworkManager.Singleton;

        /// <summary>Spawns the object on the running server (NetworkManager.Singleton), or a scene object on a peer of the session: gives it an id and puts it in SpawnedObjects.</summary>
        internal void SpawnInternal(ulong ownerClientId = 0, NetworkManager sceneSession = null)
        {
            var nm = sceneSession ?? NetworkManager.Singleton;
            if (nm == null || sceneSession == null && !nm.IsServer) throw new InvalidOperationException("Only a running server or host can spawn a NetworkObject.");
            if (_spawned) return;
            _manager = nm;
            _id = nm.NextObjectIdInternal();
            _owner = ownerClientId;
            _spawned = true;
            nm.SpawnManager.SpawnedObjects[_id] = this;
        }

        internal void DespawnInternal()
        {
            if (!_spawned) return;
            if (_manager != null) _manager.SpawnManager.SpawnedObjects.Remove(_id);
            _spawned = false;
            _manager = null;
        }

        void OnDestroy() => DespawnInternal();

        internal override string DescribeInternal() =>
            _spawned ? $"spawned id {_id}, owner {_owner}" : "not spawned";
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>The start of every RPC method, woven in at build: true when the call went to the peers that run it.</summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected bool __RpcStandIn(string method, object[] args) => NetworkSession.Route(this, method, args);

        public NetworkObject NetworkObject => gameObject != null ? GetComponentInParent<NetworkObject>(true) : null;
        public NetworkManager NetworkManager
        {
            get
            {
                var no = NetworkObject;
                return no != null ? no.ManagerInternal : NetworkManager.Singleton;
            }
        }

        public bool IsSpawned
        {
            get
            {
                var no = NetworkObject;
                return no != null && no.IsSpawned;
            }
        }
        public bool IsOwner
        {
            get
            {
                var no = NetworkObject;
                return no != null && no.IsOwner;
            }
        }
        public bool IsServer
        {
            get
            {
                var nm = NetworkManager;
                return nm != null && nm.IsServer;
            }
        }
        public bool IsClient
        {
            get
            {
                var nm = NetworkManager;
                return nm != null && nm.IsClient;
            }
        }
        public bool IsHost
        {
            get
            {
                var nm = NetworkManager;
                return nm != null && nm.IsHost;
            }
        }
    }
}
