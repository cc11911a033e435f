/*
 * Sends the sign-in HTTP requests to the runtime endpoint from the product configuration and
 * unwraps their JSON responses. The private URL helpers append a path, switching to a
 * "/plugin"-prefixed form when IsExternalLinkV2Auth is on; the device and QR-code paths have only
 * one form. Each request method turns a null header dictionary into an empty one, adds its own
 * headers to it, and calls HttpUtilities. Apart from PostTokenAsync, a response is accepted only
 * when Code is 0 and Data is non-null. Failures come out as a plain Exception whose message
 * carries a label prefix, except a CustomHttpException from LoginToEnterpriseAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelriFen.Extension.Auth.TencentCloudAuth.Model;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Utilities;

namespace WelriFen.Extension.Auth.TencentCloudAuth
{
    internal class AuthHandler
    {
        /// <summary>
        /// Used only by AddDomainHeaderAsync to look up the auth domain.
        /// </summary>
        private readonly IAuthenticationManager AuthManager;
        /// <summary>
        /// Supplies the runtime endpoint for every URL, and the V2 flag that selects paths and
        /// gates the domain header.
        /// </summary>
        private readonly IProductionConfigurationManager ProductConfigManager;

        public AuthHandler(IAuthenticationManager authManager, IProductionConfigurationManager productConfigManager) {
            this.AuthManager = authManager;
            this.ProductConfigManager = productConfigManager;
        }

        private String GetDeviceUrl() {
            return ProductConfigManager.GetRuntimeEndpoint() + "/auth/device";
        }

        private String GetQrCodeUrl()
        {
            return ProductConfigManager.GetRuntimeEndpoint() + "/auth/qrcode";
        }

        private String GetTokenUrl()
        {
            // The flag is queried on each call rather than cached; with it on the path is
            // /plugin/auth/token, otherwise /auth/token.
            return ProductConfigManager.GetRuntimeEndpoint() + (ProductConfigManager.IsExternalLinkV2Auth() ? "/plugin/auth/token" : "/auth/token");
        }

        private String GetAccountsUrl()
        {
            return ProductConfigManager.GetRuntimeEndpoint() + (ProductConfigManager.IsExternalLinkV2Auth()  ? "/plugin/accounts" : "/accounts");
        }

        private String GetLoginToEnterpriseUrl()
        {
            return ProductConfigManager.GetRuntimeEndpoint() + (ProductConfigManager.IsExternalLinkV2Auth() ? "/plugin/login/enterprise" : "/login/enterprise");
        }

        private String GetRefreshTokenUrl()
        {
            return ProductConfigManager.GetRuntimeEndpoint() + (ProductConfigManager.IsExternalLinkV2Auth() ? "/plugin/auth/token/refresh" : "/auth/token/refresh");
        }

        private String GetStateUrl() {
            return ProductConfigManager.GetRuntimeEndpoint() + (ProductConfigManager.IsExternalLinkV2Auth() ? "/plugin/auth/state" : "/auth/state");

        }

        private String GetLoginAccountUrl()
        {
            return ProductConfigManager.GetRuntimeEndpoint() + (ProductConfigManager.IsExternalLinkV2Auth() ? "/plugin/login/account" : "/login/account");
        }

        internal async Task<DeviceAuth> GetAuthDeviceAsync(Dictionary<string, string> headers)
        {
            try
            {
                var url = GetDeviceUrl();
                // Passing null gives a fresh dictionary; a non-null one is changed in place, so
                // any headers added here remain in the caller's dictionary afterwards.
                headers = headers == null ? new Dictionary<string, string>() : headers;
                await AddDomainHeaderAsync(headers);

                // Sends neither a body nor query parameters; the request carries only headers.
                var response = await HttpUtilities.PostAsync<DeviceAuth>(url, null, null, headers);
                if (response.Code == 0 && response.Data != null)
                {
                    return response.Data;
                }

                // This throw sits inside the try, so the catch below wraps it again, and the final
                // message reads "auth device error: auth device response error, url ...".
                throw new Exception("auth device response error, url " + url + ", response: " + JsonUtilities.SerializeObject(response));
            }
            catch (Exception ex) { throw new Exception("auth device error: " + ex.Message); }
        }

        internal async Task<byte[]> GetQrCodeAsync(string verificationUriComplete, string deviceCode, Dictionary<string, string> headers) {
            try
            {
                var url = GetQrCodeUrl();
                headers = headers == null ? new Dictionary<string, string>() : headers;
                await AddDomainHeaderAsync(headers);

                var queryParams = new Dictionary<string, string>()
                {
                    { "verificationUriComplete", verificationUriComplete },
                    { "deviceCode", deviceCode },
                };

                // Returns the raw bytes without any Code check, unlike the methods that unwrap a
                // JsonResponse.
                return await HttpUtilities.GetByteArrayAsync(url, queryParams, headers);
            }
            catch (Exception ex) { throw new Exception("GetQrCodeAsync error: " + ex.Message); }
        }

        /// <summary>
        /// Returns the whole JsonResponse without checking Code or Data, leaving that judgement to
        /// the caller; the device code travels as a query parameter and no body is sent.
        /// </summary>
        internal async Task<JsonResponse<TokenInfo>> PostTokenAsync(string deviceCode, Dictionary<string, string> headers, CancellationToken cancellationToken= default(CancellationToken)) {
            try {
                var url = GetTokenUrl();
                headers = headers == null ? new Dictionary<string, string>() : headers;
                await AddDomainHeaderAsync(headers);

                var queryParams = new Dictionary<string, string>()
                {
                    { "deviceCode", deviceCode },
                };

                return await HttpUtilities.PostAsync<TokenInfo>(url, null, queryParams, headers, cancellationToken);
            }
            catch (Exception ex) { throw new Exception("PostTokenAsync error:" + ex.Message); }
        }

        internal async Task<AccountsData> GetAccountsAsync(string token, Dictionary<string, string> headers)
        {
            try
            {
                var url = GetAccountsUrl();
                headers = headers == null ? new Dictionary<string, string>() : headers;
                // Dictionary.Add throws ArgumentException on an existing key, so a caller
                // dictionary that already holds Authorization fails here, and the catch below
                // wraps that failure.
                headers.Add("Authorization", "Bearer " + token);
                await AddDomainHeaderAsync(headers);

                var response = await HttpUtilities.GetAsync<AccountsData>(url, null, headers);

                if (response.Code == 0 && response.Data != null) {
                    return response.Data;
                }

                throw new Exception("GetAccountsAsync response error, url: " + url + ", response: " + JsonUtilities.SerializeObject(response));
            }
            catch (Exception ex) { throw new Exception("GetAccountsAsync error: " + ex.Message); }
        }

        internal async Task<TokenInfo> LoginToEnterpriseAsync(string token, string refreshToken, string enterpriseId, Dictionary<string, string> headers)
        {
            // CustomHttpException is rethrown unchanged so callers can still catch that type; any
            // other exception keeps only its message inside a new Exception.
            try
            {
                var url = GetLoginToEnterpriseUrl();
                // A blank enterpriseId leaves the base URL; otherwise the id is appended as a path
                // segment, e.g. "7" gives .../login/enterprise/7, or .../plugin/login/enterprise/7
                // in V2 mode.
                url = string.IsNullOrWhiteSpace(enterpriseId) ? url : url + "/" + enterpriseId;
                headers = headers == null ? new Dictionary<string, string>() : headers;
                headers.Add("Authorization", "Bearer " + token);
                headers.Add("X-Refresh-Token", refreshToken);
                // The id is sent as a header whether or not it was appended to the URL.
                headers.Add("X-Enterprise-Id", enterpriseId);
                await AddDomainHeaderAsync(headers);

                var response = await HttpUtilities.PostAsync<TokenInfo>(url, null, null, headers);
                if (response.Code == 0 && response.Data != null)
                {
                    return response.Data;
                }

                throw new Exception("LoginToEnterpriseAsync response error, url: " + url + ", response: " + JsonUtilities.SerializeObject(response));

            }
            catch (CustomHttpException) { throw; }
            catch (Exception ex) { throw new Exception("LoginToEnterpriseAsync error: " + ex.Message); }
        }

        internal async Task<TokenInfo> RefreshTokenAsync(string refreshToken, Dictionary<string, string> headers)
        {
            try
            {
                var url = GetRefreshTokenUrl();
                headers = headers == null ? new Dictionary<string, string>() : headers;
                // The refresh token goes only in the X-Refresh-Token header; unlike
                // LoginToEnterpriseAsync, no Authorization header is added.
                headers.Add("X-Refresh-Token", refreshToken);
                await AddDomainHeaderAsync(headers);

                var response = await HttpUtilities.PostAsync<TokenInfo>(url, null, null, headers);
                if (response.Code == 0 && response.Data != null)
                {
                    return response.Data;
                }

                throw new Exception("LoginToEnterpriseAsync response error, url: " + url + ", response: " + JsonUtilities.SerializeObject(response));
            }
            catch (Exception ex) { throw new Exception("LoginToEnterpriseAsync error: " + ex.Message); }
        }

        internal async Task<AuthStateData> GetAuthStateDataAsync(Dictionary<string, string> headers)
        {
            try {
                var url = GetStateUrl();
                headers = headers == null ? new Dictionary<String, string>() : headers;
                await AddDomainHeaderAsync(headers);

                // A POST with no body; the platform value is the only query parameter.
                var queryParams = new Dictionary<string, string>
                {
                    { "platform", "visual-studio" },
                };
                var response = await HttpUtilities.PostAsync<AuthStateData>(url, null, queryParams, headers);
                if (response.Code == 0 && response.Data != null)
                {
                    return response.Data;
                }

                throw new Exception("get auth state data error, url: " + url + ", response: " + JsonUtilities.SerializeObject(response));
            }

            catch (Exception ex) { throw new Exception("GetAuthStateData error: " + ex.Message); }
        }

        internal async Task<TokenInfo> GetTokenWithStateAsync(string state, Dictionary<string, string> headers, CancellationToken cancellationToken= default(CancellationToken))
        {
            try
            {
                // Shares the token URL with PostTokenAsync but sends a GET with the state as a
                // query parameter, and unwraps the response, throwing unless Code is 0 with data.
                var url = GetTokenUrl();
                var queryParams = new Dictionary<string, string>()
                {
                    { "state", state }
                };

                headers = headers == null ? new Dictionary<string, string>() : headers;
                await AddDomainHeaderAsync(headers);
                var response = await HttpUtilities.GetAsync<TokenInfo>(url, queryParams, headers, cancellationToken);
                if(response.Code == 0 && response.Data != null)
                {
                    return response.Data;
                }

                throw new Exception("post token with state error, url: " + url + ", response: " + JsonUtilities.SerializeObject(response));
            }
            catch (Exception ex) { throw new Exception("PostTokenWithStateAsync error: " + ex.Message); }
        }

        /// <summary>
        /// Skips AddDomainHeaderAsync and sets X-Domain from its domain argument whatever the V2
        /// flag says.
        /// </summary>
        public async Task<AccountInfo> GetLoginAccountAsync(string state, string token, string domain, Dictionary<string, string> headers,CancellationToken cancellationToken= default(CancellationToken))
        {
            try {
                var url = GetLoginAccountUrl();
                headers = headers == null ? new Dictionary<string, string>() : headers;
                headers.Add("Authorization", "Bearer " + token);
                // Added with Add, so a caller dictionary that already contains X-Domain or
                // Authorization makes this call throw.
                headers.Add("X-Domain", domain);
                var queryParams = new Dictionary<string, string>()
                {
                    { "state", state }
                };

                var response = await HttpUtilities.GetAsync<AccountInfo>(
                        url,
                        queryParams,
                        headers,
                        cancellationToken
                        );
                if(response.Code == 0 && response.Data != null)
                {
                    return response.Data;
                }
                throw new Exception("get login account error, url: " + url + ", response: " + JsonUtilities.SerializeObject(response));
            }
            catch (Exception ex) { throw new Exception("GetLoginAccounAsync error: " + ex.Message); }
        }

        /// <summary>
        /// Adds X-Domain only when the auth domain is non-blank, the header is not already present
        /// and V2 auth is on; e.g. domain "corp" with V2 off leaves the headers untouched.
        /// </summary>
        private async Task AddDomainHeaderAsync(Dictionary<string, string> headers)
        {
            // Any exception, including one from GetAuthDomainAsync, is swallowed, so the request
            // goes on without the domain header instead of failing.
            try {
                if (headers == null)
                {
                    return;
                }

                // The domain is fetched before the flag is checked, so AuthManager is queried even
                // when V2 auth is off.
                string domain = await AuthManager.GetAuthDomainAsync();

                if (string.IsNullOrWhiteSpace(domain) || headers.ContainsKey("X-Domain") || !ProductConfigManager.IsExternalLinkV2Auth())
                {
                    return;
                }

                headers.Add("X-Domain", domain);
            }
            catch{ }

        }
    }
}
