// Stand-in for the Unity engine's networking packages (Netcode for GameObjects / Unity Transport):
// UnityTransport, the component beside NetworkManager that keeps the relay server data it is given,
// and RelayServerData, built from a relay allocation for one connection type ("udp", "dtls", "ws", "wss").
using System;
using System.Linq;
using Unity.Networking.Transport.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : MonoBehaviour
    {
        [NonSerialized] internal RelayServerData? _relayData;

        public void SetRelayServerData(RelayServerData serverData)
        {
            _relayData = serverData;
        }

        internal override string DescribeInternal() =>
            _relayData.HasValue
                ? $"relay {_relayData.Value.ConnectionType} {_relayData.Value.Host}:{_relayData.Value.Port}, allocation {_relayData.Value.AllocationId}"
                : "no relay data";
    }
}

namespace Unity.Networking.Transport.Relay
{
    public struct RelayServerData
    {
        internal readonly string ConnectionType;
        internal readonly string Host;
        internal readonly int Port;
        internal readonly bool IsSecure;
        internal readonly Guid AllocationId;
        internal readonly Guid HostAllocationId;
        /// <summary>The client id this peer gets: 0 for the allocation's host, 1, 2... for the peers who joined it.</summary>
        internal readonly ulong ClientId;

        public RelayServerData(Allocation allocation, string connectionType)
            : this(allocation.ServerEndpoints, connectionType, allocation.AllocationId, allocation.AllocationId, 0)
        {
        }

        public RelayServerData(JoinAllocation allocation, string connectionType)
            : this(allocation.ServerEndpoints, connectionType, allocation.AllocationId, allocation.HostAllocationId, allocation.ClientIdInternal)
        {
        }

        RelayServerData(System.Collections.Generic.List<RelayServerEndpoint> endpoints, string connectionType,
            Guid allocationId, Guid hostAllocationId, ulong clientId)
        {
            var endpoint = endpoints?.FirstOrDefault(e => string.Equals(e.ConnectionType, connectionType, StringComparison.OrdinalIgnoreCase));
            if (endpoint == null)
                throw new ArgumentException($"The relay allocation has no endpoint for connection type \"{connectionType}\".", nameof(connectionType));
            ConnectionType = endpoint.ConnectionType;
            Host = endpoint.Host;
            Port = endpoint.Port;
            IsSecure = endpoint.Secure;
            AllocationId = allocationId;
            HostAllocationId = hostAllocationId;
            ClientId = clientId;
        }
    }
}
