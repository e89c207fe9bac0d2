// Stand-in for the Unity engine's networking packages (Unity Gaming Services Relay): an in-process
// relay service. An allocation gets a join code, and JoinAllocationAsync accepts only a known code.
// The allocations live in a small JSON file in the system temp folder, so two processes on this
// machine share join codes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unity.Services.Authentication;
using Unity.Services.Relay.Models;

namespace Unity.Services.Relay
{
    public interface IRelayService
    {
        Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null);
        Task<string> GetJoinCodeAsync(Guid allocationId);
        Task<JoinAllocation> JoinAllocationAsync(string joinCode);
    }

    public static class RelayService
    {
        static readonly LocalRelayService s_instance = new LocalRelayService();

        public static IRelayService Instance => s_instance;
    }

    internal sealed class LocalRelayService : IRelayService
    {
        static readonly object s_lock = new object();
        const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>The file holding the allocations; tests may point it elsewhere.</summary>
        internal static string StateFileInternal = Path.Combine(Path.GetTempPath(), "antigravity-relay-stand-in.json");

        sealed class Store
        {
            public List<Record> allocations = new List<Record>();
        }

        sealed class Record
        {
            public Guid allocationId;
            public string joinCode;
            public string region;
            public int maxConnections;
            public int port;
            public string hostPlayerId;
            public int joined;
            public DateTime createdUtc;
        }

        public async Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null)
        {
            string player = RequirePlayer();
            var record = new Record
            {
                allocationId = Guid.NewGuid(),
                region = string.IsNullOrEmpty(region) ? "local" : region,
                maxConnections = maxConnections,
                port = 10000 + RandomInt(50000),
                hostPlayerId = player,
                createdUtc = DateTime.UtcNow,
            };
            Update(store => store.allocations.Add(record));
            return new Allocation(record.allocationId, record.region, Endpoints(record.port));
        }

        public async Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            RequirePlayer();
            return Update(store =>
            {
                var record = store.allocations.FirstOrDefault(r => r.allocationId == allocationId);
                if (record == null) throw new InvalidOperationException($"Relay: allocation {allocationId} not found.");
                if (record.joinCode == null)
                {
                    string code;
                    do code = NewCode(); while (store.allocations.Any(r => r.joinCode == code));
                    record.joinCode = code;
                }
                return record.joinCode;
            });
        }

        public async Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            RequirePlayer();
            string code = (joinCode ?? "").Trim().ToUpperInvariant();
            return Update(store =>
            {
                var record = store.allocations.FirstOrDefault(r => code.Length > 0 && r.joinCode == code);
                if (record == null) throw new InvalidOperationException($"Relay: join code \"{joinCode}\" not found (no allocation holds it).");
                record.joined++;
                return new JoinAllocation(Guid.NewGuid(), record.region, Endpoints(record.port), record.allocationId, (ulong)record.joined);
            });
        }

        static string RequirePlayer()
        {
            var auth = AuthenticationService.s_instance;
            if (!auth.IsSignedIn) throw new InvalidOperationException("Relay: the player is not signed in (call AuthenticationService.Instance.SignInAnonymouslyAsync() first).");
            return auth.PlayerId;
        }

        static List<RelayServerEndpoint> Endpoints(int port) =>
            new[] { ("udp", false), ("dtls", true), ("ws", false), ("wss", true) }
                .Select(t => new RelayServerEndpoint(t.Item1, "127.0.0.1", port, t.Item2)).ToList();

        static int RandomInt(int max)
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)max);
        }

        static string NewCode()
        {
            var chars = new char[6];
            for (int i = 0; i < chars.Length; i++) chars[i] = CodeChars[RandomInt(CodeChars.Length)];
            return new string(chars);
        }

        static void Update(Action<Store> change) => Update<object>(store => { change(store); return null; });

        /// <summary>
        /// Reads the file, applies the change and writes it back while holding a lock on the file's
        /// first byte (an OS record lock, so other processes wait for it and it goes with a dead process).
        /// </summary>
        static T Update<T>(Func<Store, T> change)
        {
            lock (s_lock)
            {
                using (var stream = new FileStream(StateFileInternal, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    var deadline = DateTime.UtcNow.AddSeconds(10);
                    while (true)
                    {
                        try { stream.Lock(0, 1); break; }
                        catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(10); }
                    }
                    try
                    {
                        var bytes = new byte[stream.Length];
                        for (int read = 0; read < bytes.Length; ) read += stream.Read(bytes, read, bytes.Length - read);
                        string json = Encoding.UTF8.GetString(bytes);
                        var store = (string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<Store>(json)) ?? new Store();
                        store.allocations.RemoveAll(r => r.createdUtc < DateTime.UtcNow.AddDays(-1));
                        T result = change(store);
                        bytes = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(store, Formatting.Indented));
                        stream.SetLength(0);
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush();
                        return result;
                    }
                    finally
                    {
                        stream.Unlock(0, 1);
                    }
                }
            }
        }
    }
}

namespace Unity.Services.Relay.Models
{
    public class RelayServerEndpoint
    {
        public string ConnectionType { get; }
        public string Host { get; }
        public int Port { get; }
        public bool Secure { get; }

        public RelayServerEndpoint(string connectionType, string host, int port, bool secure)
        {
            ConnectionType = connectionType;
            Host = host;
            Port = port;
            Secure = secure;
        }
    }

    public class Allocation
    {
        public Guid AllocationId { get; }
        public string Region { get; }
        public List<RelayServerEndpoint> ServerEndpoints { get; }

        internal Allocation(Guid allocationId, string region, List<RelayServerEndpoint> endpoints)
        {
            AllocationId = allocationId;
            Region = region;
            ServerEndpoints = endpoints;
        }
    }

    public class JoinAllocation
    {
        public Guid AllocationId { get; }
        public string Region { get; }
        public List<RelayServerEndpoint> ServerEndpoints { get; }
        internal Guid HostAllocationId { get; }
        internal ulong ClientIdInternal { get; }

        internal JoinAllocation(Guid allocationId, string region, List<RelayServerEndpoint> endpoints, Guid hostAllocationId, ulong clientId)
        {
            AllocationId = allocationId;
            Region = region;
            ServerEndpoints = endpoints;
            HostAllocationId = hostAllocationId;
            ClientIdInternal = clientId;
        }
    }
}
