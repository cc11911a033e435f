/*
 * Maps the method names used inside the extension to the JSON-RPC method names sent to the
 * language server, and returns any name without an entry unchanged.
 */
using System.Collections.Generic;

namespace WelriFen.Extension.Languages
{
    internal class RPCMethodProxyMapping
    {
        /// <summary>
        /// Keys are case-sensitive because the dictionary uses the default string comparer. Most
        /// targets start with "telralio/", but the rating and chat-click entries use
        /// "telralio-telemetry/".
        /// </summary>
        public static readonly Dictionary<string, string> NameMapping = new Dictionary<string, string>
        {
            {"OAuthDeviceCodeAsync", "telralio/oauth-device-code"},
            {"OAuthDeviceTokenAsync", "telralio/oauth-device-token"},
            {"PkceOAuthAsync", "telralio/pkce-oauth"},
            {"AuthenticationAsync", "telralio/authentication"},
            {"StreamCompletionsAsync", "telralio/stream-completions"},
            {"ServerLogNotification", "telralio/server-log"},
            {"ChatAsync", "telralio/chat"},
            {"RatingAsync", "telralio-telemetry/rating"},
            {"LogoutAsync", "telralio/logout"},
            {"GetProductConfigAsync","telralio/product-configuration"},
            {"CheckUpdateAsync","telralio/check_update"},
            {"ChatClickReportAsync","telralio-telemetry/chat-click-report"},
            {"FetchKnowledgeBaseListAsync","telralio/fetchKnowledgeBaseList"},
            {"SearchKnowledgeBaseRetrievalsAsync","telralio/searchKnowledgeBaseRetrievals"},
            {"SetCurrentChatModelAsync","telralio/setCurrentChatModel"},
        };

        /// <summary>
        /// "ChatAsync" resolves to "telralio/chat", and a name with no entry, such as "Foo", comes
        /// back as it was. A null argument makes TryGetValue throw ArgumentNullException.
        /// </summary>
        public static string ResolveRPCMethod(string method)
        {
            return NameMapping.TryGetValue(method, out string newMethod) ? newMethod : method;
        }
    }
}
