/*
 * Reads and writes named properties of one ChatResultMetadataValue stored in a ChatResult's
 * Metadata dictionary under a fixed key. The property is found by name through reflection. Reads
 * return default(T) when anything on that path is missing; writes create the dictionary and the
 * value object as needed.
 */
using System.Collections.Generic;
using System.Reflection;
using WelriFen.Extension.Conversation.Model;

namespace WelriFen.Extension.Conversation.Utils
{
    internal class ChatResultUtils
    {
        /// <summary>
        /// Both methods use this exact string as the dictionary key.
        /// </summary>
        public const string CHAT_RESULT_METADATA = "CAHT_RESULT_METADATA";
        public static T GetMetadata<T>(ChatResult result, string key)
        {
            // 确保结果对象或元数据字典为空时返回默认值
            if (result?.Metadata == null || !result.Metadata.ContainsKey(CHAT_RESULT_METADATA))
            {
                return default;
            }

            // 获取ChatResultMetadataValue对象
            ChatResultMetadataValue metadataValue = result.Metadata[CHAT_RESULT_METADATA];
            if (metadataValue == null)
            {
                return default;
            }

            // 使用属性名从ChatResultMetadataValue中获取属性值
            PropertyInfo property = metadataValue.GetType().GetProperty(key);
            if (property == null)
            {
                return default;
            }

            // The cast throws if the stored type is not T, or if a null value is unboxed to a
            // value-type T.
            return (T)property.GetValue(metadataValue);
        }

        // 设置ChatResultMetadataValue中特定属性的值
        public static void SetMetadata<T>(ChatResult result, string key, T value)
        {
            if (result?.Metadata == null)
            {
                result.Metadata = new Dictionary<string, ChatResultMetadataValue>();
            }

            if (!result.Metadata.ContainsKey(CHAT_RESULT_METADATA))
            {
                result.Metadata.Add(CHAT_RESULT_METADATA, new ChatResultMetadataValue());
            }

            ChatResultMetadataValue metadataValue = result.Metadata[CHAT_RESULT_METADATA];
            PropertyInfo property = metadataValue.GetType().GetProperty(key);

            if (property == null)
            {
                // Unknown property names are ignored without an error.
                return;
            }

            // 如果找到属性，则设置值
            property.SetValue(metadataValue, value);
        }
    }
}
