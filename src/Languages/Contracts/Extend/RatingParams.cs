/*
 * JSON payload for rating a chat exchange: a float score, the original chat request and response
 * item, and the conversation and message ids that tie it to a session.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    internal class RatingParams
    {
        /// <summary>
        /// Score is 0 when the caller does not set it.
        /// </summary>
        [JsonProperty("score")]
        public float Score { get; set; } = 0.0f;

        [JsonProperty("request")]
        public ChatParams Request { get; set; } = null;

        [JsonProperty("response")]
        public ChatItem Response { get; set; } = null;

        /// <summary>
        /// 会话ID，用于关联会话上下文
        /// </summary>
        [JsonProperty("conversationId")]
        public string ConversationId { get; set; }

        /// <summary>
        /// 消息ID
        /// </summary>
        [JsonProperty("messageId")]
        public string MessageId { get; set; }
    }
}
