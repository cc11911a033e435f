/*
 * Saves and restores one sign-in as a Visual Studio credential under a fixed target name with type
 * "OAuth". StoreAuthenticationAsync writes either the bare access token or, when a refresh token
 * exists, a JSON GFAuthInfo object. TryRestoreAuthenticationAsync reads that value back and tries
 * the JSON form first. ResetAuthenticationAsync removes the stored entry. All three reach the
 * store through GetCredentialStorageServiceAsync, which looks the service up from the injected
 * async provider on first use and caches it.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using WelriFen.Resources;
using WelriFen.Extension.Contracts;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Connected.CredentialStorage;
using Microsoft.VisualStudio.Shell.Interop;
using WelriFen.Extension.Utilities;
using Newtonsoft.Json;

namespace WelriFen.Extension.Auth
{
    /// <summary>
    /// This class manages the credentials store.
    /// </summary>
    [Export(typeof(CredentialManager))]
    internal class CredentialManager
    {
        /// <summary>
        /// A unique string used to retrieve credentials from the Windows Credentials Store.
        /// </summary>
        private static readonly string CredentialTargetName = CopilotResource.CredentialTargetName;

        /// <summary>
        /// Stays null until the first GetCredentialStorageServiceAsync call, so the other methods
        /// read it only through that helper.
        /// </summary>
        private IVsCredentialStorageService m_credentialStorageService;
        private readonly IAsyncServiceProvider ServiceProvider;

        /// <summary>
        /// Only keeps the provider; the storage service is looked up later, on first use.
        /// </summary>
        [ImportingConstructor]
        public CredentialManager([Import(typeof(SAsyncServiceProvider))] IAsyncServiceProvider serviceProvider)
        {
            this.ServiceProvider = serviceProvider;
        }

        /// <summary>
        /// This method tries to restore the last authentication context.
        /// If the restore fails, it returns null.
        /// </summary>
        internal async Task<AuthenticationContext> TryRestoreAuthenticationAsync()
        {
            // Restore returns all credentials it finds under the target name.
            // There is only at most one.
            var foundCredentials = (await GetCredentialStorageServiceAsync()).RetrieveAll(CredentialTargetName).ToArray();
            // No credential under the target name means nothing was stored, so there is nothing to
            // restore.
            if (foundCredentials.Count() == 0)
            {
                return null;
            }
            var gfAuthCredential = foundCredentials.First(cred => cred.Type == "OAuth");
            if (gfAuthCredential == null)
            {
                return null;
            }
            // TokenValue holds whatever StoreAuthenticationAsync wrote: either a JSON GFAuthInfo
            // object or a bare access token.
            var gfAuthInfoStr = gfAuthCredential.TokenValue;
            if (string.IsNullOrEmpty(gfAuthInfoStr))
            {
                return null;
            }

            // Takes all four fields from the JSON only when it deserializes to an object with a
            // non-empty refreshToken; a null result or an empty refresh token falls through to
            // treating the whole value as an access token, with the user name taken from the
            // credential itself.
            var gfAuthInfo = JsonUtilities.DeserializeObject<GFAuthInfo>(gfAuthInfoStr);
            if (gfAuthInfo != null && !string.IsNullOrEmpty(gfAuthInfo.RefreshToken))
            {
                return AuthenticationContext.Create(
                    gfAuthInfo.Username,
                    gfAuthInfo.AccessToken,
                    gfAuthInfo.RefreshToken,
                    gfAuthInfo.Domain
                    );
            }

            // v1 鉴权方式
            return AuthenticationContext.Create(
                gfAuthCredential.UserName,
                gfAuthInfoStr,
                "", // refresh token
                ""  // domain
                );
        }

        /// <summary>
        /// Stores an authentication context in Credentials Store.
        /// </summary>
        internal async Task<bool> StoreAuthenticationAsync(AuthenticationContext authenticationContext)
        {
            // Obtained outside the try, so a failure to get the service propagates as an exception
            // rather than a false result.
            var credentialStorageService = await GetCredentialStorageServiceAsync();

            try
            {
                // The key combines the fixed target name, the user name and the type "OAuth";
                // restore and reset select a credential by that type.
                var credentialKey = credentialStorageService.CreateCredentialKey(CredentialTargetName, "VisualStudio",
                    authenticationContext.Username, "OAuth");

                var accessToken = authenticationContext.GetAccessTokenString();
                // Only a context with a refresh token is wrapped as JSON; without one the bare
                // access token is stored, and restore reads it back through its fallback with an
                // empty refresh token and domain.
                if (!string.IsNullOrEmpty(authenticationContext.GetRefreshTokenString()))
                {
                    var gfAuthInfo = new GFAuthInfo
                    {
                        Username = authenticationContext.Username,
                        AccessToken = authenticationContext.GetAccessTokenString(),
                        RefreshToken = authenticationContext.GetRefreshTokenString(),
                        Domain = authenticationContext.Domain
                    };
                    accessToken = JsonUtilities.SerializeObject(gfAuthInfo);
                }

                credentialStorageService.Add(
                    credentialKey,
                    accessToken);
            }
            catch (Exception)
            {
                // Any failure while building the key, serializing or adding is reported as false
                // instead of being thrown.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resets the current authentication by deleting it from stored credentials if any.
        /// </summary>
        internal async Task<bool> ResetAuthenticationAsync()
        {
            var credentialStorageService = await GetCredentialStorageServiceAsync();

            var foundCredentials = credentialStorageService.RetrieveAll(CredentialTargetName).ToArray();
            // Nothing stored counts as a successful reset.
            if (foundCredentials.Count() == 0)
            {
                return true;
            }

            var foundCredential = foundCredentials.First(cred => cred.Type == "OAuth");
            if (foundCredential == null)
            {
                return false;
            }

            // The storage service's own Remove result becomes this method's result.
            return credentialStorageService.Remove(foundCredential);
        }

        private async Task<IVsCredentialStorageService> GetCredentialStorageServiceAsync()
        {
            // The service is requested from the provider once and cached in the field; later calls
            // reuse that reference.
            if (m_credentialStorageService == null)
            {
                var serviceObject = await ServiceProvider.GetServiceAsync(typeof(SVsCredentialStorageService));
                m_credentialStorageService = (IVsCredentialStorageService)serviceObject;
            }

            return m_credentialStorageService;
        }
    }

    /// <summary>
    /// Shape of the JSON written as the token value when a refresh token exists; the JsonProperty
    /// names fix the camelCase keys, and changing them would leave values already in the store
    /// unreadable by TryRestoreAuthenticationAsync.
    /// </summary>
    internal class GFAuthInfo
    {
        [JsonProperty("userName")]
        public string Username { get; set; }

        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("domain")]
        public string Domain { get; set; }

    }

}
