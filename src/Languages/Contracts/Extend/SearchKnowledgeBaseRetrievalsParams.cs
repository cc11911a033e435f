/*
 * Request and response shapes for searching knowledge-base retrievals. The request names a
 * message, an enterprise, the knowledge bases to search and the query text. The response returns a
 * list of KnowledgeReference items, and both item types come from the static import of
 * CurrentChatSessionMessage.
 */
using static WelriFen.Extension.Web.Contracts.CurrentChatSessionMessage;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    internal class SearchKnowledgeBaseRetrievalsParams
    {
        [JsonProperty("messageId")]
        public string MessageId { get; set; } = null;

        [JsonProperty("enterpriseId")]
        public string EnterpriseId { get; set; } = null;

        [JsonProperty("items")]
        public List<KnowledgeBase> Items { get; set; } = null;

        [JsonProperty("query")]
        public string Query { get; set; } = null;
    }

    internal class SearchKnowledgeBaseRetrievalsResponse
    {
        [JsonProperty("items")]
        public List<KnowledgeReference> Items { get; set; } = null;
    }
}
