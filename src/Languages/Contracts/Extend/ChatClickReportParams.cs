/*
 * JSON payload for reporting a click on a chat message, linking the message and conversation ids
 * with the content that was clicked.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    /// <summary>
    /// Content has no initializer, unlike the two ids, but as a string property it still starts as
    /// null.
    /// </summary>
    internal class ChatClickReportParams
    {
        /// <summary>
        /// 被点击消息的ID，不再消息列表中的消息无法进行点击报告
        /// </summary>
        [JsonProperty("messageId")]
        public string MessageId { get; set; } = null;

        /// <summary>
        /// 会话ID，用于关联会话上下文
        /// </summary>
        [JsonProperty("conversationId")]
        public string ConversationId { get; set; } = null;

        /// <summary>
        /// 点击的内容
        /// </summary>
        [JsonProperty("content")]
        public string Content { get; set; }
    }
}
