using System.Collections.Generic;

namespace WelriFen.Extension.Languages
{
    /// <summary>
    /// Maps proxy method names to the server's JSON-RPC method names.
    /// </summary>
    internal class RPCMethodProxyMapping
    {
        public static readonly Dictionary<string, string> NameMapping = new Dictionary<string, string>() {
            {"OAuthDeviceCodeAsync", "telralio/oauth-device-code"},
            {"OAuthDeviceTokenAsync", "telralio/oauth-device-token"},
            {"PkceOAuthAsync", "telralio/pkce-oauth"},
            {"AuthenticationAsync", "telralio/authentication"},
            {"StreamCompletionsAsync", "telralio/stream-completions" },
            { "ServerLogNotification", "telralio/server-log" },
            {"ChatAsync", "telralio/chat"},
            {"RatingAsync", "telralio-telemetry/rating"},
            {"LogoutAsync", "telralio/logout" },
            { "GetProductConfigAsync", "telralio/product-configuration"},
            {"CheckUpdateAsync", "telralio/check_update"},
            {"ChatClickReportAsync", "telralio-telemetry/chat-click-report"},
            {"FetchKnowledgeBaseListAsync", "telralio/fetchKnowledgeBaseList"},
            {"SearchKnowledgeBaseRetrievalsAsync", "telralio/searchKnowledgeBaseRetrievals"}
        };

        public static string ResolveRPCMethod(string method)
        {
            // Names not in the table pass through unchanged, e.g. "ChatAsync" becomes
            // "telralio/chat" while "Foo" stays "Foo".
            return NameMapping.TryGetValue(method, out var mappedName) == false ? method : mappedName;
        }
    }
}
