using Newtonsoft.Json;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// 提示信息配置
    /// </summary>
    internal class PromptMessagesConfiguration
    {
        /// <summary>
        /// 用于提交信息的系统消息
        /// </summary>
        [JsonProperty("systemMessageForCommit")]
        public string SystemMessageForCommit { get; set; }

        /// <summary>
        /// 用于自动提交的消息
        /// </summary>
        [JsonProperty("messageForAutoCommit")]
        public string MessageForAutoCommit { get; set; }

        /// <summary>
        /// 用于默认提交的消息
        /// </summary>
        [JsonProperty("messageForDefaultCommit")]
        public string MessageForDefaultCommit { get; set; }

        /// <summary>
        /// 用于常规提交的消息
        /// </summary>
        [JsonProperty("messageForConventionalCommit")]
        public string MessageForConventionalCommit { get; set; }

        /// <summary>
        /// 用于知识库的消息
        /// </summary>
        [JsonProperty("messageForKnowledgeBase")]
        public string MessageForKnowledgeBase { get; set; }

        /// <summary>
        /// 用于代码库的关键字的消息
        /// </summary>
        [JsonProperty("messageForCodebaseKeyword")]
        public string MessageForCodebaseKeyword { get; set; }

        /// <summary>
        /// 用于代码库提示符                    codebase-keyword
        /// </summary>
        [JsonProperty("messageForCodebaseKeywordPrompt")]
        public string MessageForCodebaseKeywordPrompt { get; set; }

        /// <summary>
        /// 用于CodeBase的系统消息           codebase-keyword
        /// </summary>
        [JsonProperty("messageForCodebaseSystemMessage")]
        public string MessageForCodebaseSystemMessage { get; set; }

        /// <summary>
        /// 用于inlineChat的默认系统消息
        /// </summary>
        [JsonProperty("inlineChatDefaultSystemMessage")]
        public string InlineChatDefaultSystemMessage { get; set; }

        /// <summary>
        /// 用于chat的默认系统消息
        /// </summary>
        [JsonProperty("defaultSystemMessage")]
        public string DefaultSystemMessage { get; set; }
    }
}
