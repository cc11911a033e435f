/*
 * Fills prompt templates: fixed placeholders are replaced with resource strings or editor details,
 * then each ext key is replaced literally.
 */
using WelriFen.Extension.Conversation.Model;
using WelriFen.Resources;
using System.Collections.Generic;

namespace WelriFen.Extension.Utilities
{
    internal class MessageUtilities
    {
        public static string Render(string content, ChatAgentContext ctx, Dictionary<string, string> ext = null)
        {
            // Missing context or editor info gives empty text, and the locale falls back to zh-cn.
            var result = content.Replace("{name}", CopilotResource.ChatTranslations_AssistantName)
                .Replace("{country}", CopilotResource.Country)
                .Replace("{company}", CopilotResource.Company)
                .Replace("{language}", ctx?.EditorFileInfo?.Language ?? "" )
                .Replace("{file}", ctx?.EditorFileInfo?.FileName ?? "")
                .Replace("{filePath}", ctx?.EditorFileInfo?.FilePath ?? "")
                .Replace("{locale}", ctx?.Locale ?? "zh-cn")
                .Replace("{hostName}", CopilotResource.ProductName);
            // Keys match literally, braces included, as in "{code}". They run last, so a value
            // containing {file} stays as written.
            if(ext != null && ext.Count > 0)
            {
                foreach (var key in ext.Keys)
                {
                    var value = ext[key];
                    result = result.Replace(key, value);
                }
            }
            return result;
        }
    }
}
