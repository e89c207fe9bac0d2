// Stand-in for the Unity engine's networking packages (Unity Gaming Services Core and Authentication):
// in-process stand-ins of the sign-in services. InitializeAsync marks the services initialized;
// an anonymous sign-in gives this process a new random player id.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initializing,
        Initialized,
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; } = ServicesInitializationState.Uninitialized;

        public static Task InitializeAsync()
        {
            // The state goes straight to Initialized with no Initializing step; Unity's
            // initialization runs asynchronously and can fail.
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }

        /// <summary>Back to a fresh process: services not initialized, nobody signed in (tests).</summary>
        internal static void ResetInternal()
        {
            State = ServicesInitializationState.Uninitialized;
            Unity.Services.Authentication.AuthenticationService.s_instance.SignOutInternal();
        }
    }
}

namespace Unity.Services.Authentication
{
    using Unity.Services.Core;

    public class SignInOptions
    {
    }

    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        Task SignInAnonymouslyAsync(SignInOptions options = null);
    }

    public static class AuthenticationService
    {
        internal static readonly AnonymousAuthentication s_instance = new AnonymousAuthentication();

        public static IAuthenticationService Instance
        {
            get
            {
                if (UnityServices.State != ServicesInitializationState.Initialized)
                    throw new InvalidOperationException("Unity Services are not initialized: call UnityServices.InitializeAsync() first.");
                return s_instance;
            }
        }
    }

    internal sealed class AnonymousAuthentication : IAuthenticationService
    {
        const string IdChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public bool IsSignedIn => PlayerId != null;
        public string PlayerId { get; private set; }

        /// <summary>
        /// The options are ignored and no session token is cached, so each sign-in gives a new
        /// player id. Unity reuses a cached session token and keeps the same player.
        /// </summary>
        public async Task SignInAnonymouslyAsync(SignInOptions options = null)
        {
            if (IsSignedIn) throw new InvalidOperationException("Invalid state for this operation: the player is already signed in.");
            var bytes = new byte[28];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var id = new StringBuilder(28);
            foreach (byte b in bytes) id.Append(IdChars[b % IdChars.Length]);
            PlayerId = id.ToString();
        }

        internal void SignOutInternal() => PlayerId = null;
    }
}
