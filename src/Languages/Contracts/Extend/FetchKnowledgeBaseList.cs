/*
 * Request and response shapes for fetching knowledge bases, plus string constants naming the
 * platforms that can use them. The request carries an enterprise id and an IDE tag. The response
 * holds a list of KnowledgeBase items, a type brought in by the static import of
 * CurrentChatSessionMessage.
 */
using static WelriFen.Extension.Web.Contracts.CurrentChatSessionMessage;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    internal class FetchKnowledgeBaseListParams
    {
        [JsonProperty("enterpriseId")]
        public string EnterpriseId { get; set; } = null;

        [JsonProperty("ide_tag")]
        public string IdeTag { get; set; } = null;
    }

    /// <summary>
    /// 支持使用知识库的平台
    /// </summary>
    internal class KnowledgeSupportPlatforms
    {
        public const string VSCode = "vscode";
        public const string JetBrains = "jetbrains";
        public const string WebChat = "webchat";
        public const string WXIde = "wxide";
        public const string VS = "visual-studio";
        public const string All = "all";
    }

    internal class FetchKnowledgeBaseListResponse
    {
        [JsonProperty("Knowledge_bases")]
        public List<KnowledgeBase> KnowledgeBases { get; set; } = null;
    }
}
