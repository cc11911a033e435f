using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Logging;
using WelriFen.Resources;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;

namespace WelriFen.Extension.Utilities
{
    internal class MessageUtilities
    {
        /// <summary>
        /// Placeholders are replaced in a fixed order; a resource value that itself contains a
        /// later placeholder gets replaced again. Missing file info becomes "", and a missing
        /// locale becomes "zh-cn".
        /// </summary>
        public static string Render(string content, ChatAgentContext ctx, Dictionary<string, string> ext = null)
        {
            var result =
                content.Replace("{name}", CopilotResource.ChatTranslations_AssistantName)
                       .Replace("{country}", CopilotResource.Country)
                       .Replace("{company}", CopilotResource.Company)
                       .Replace("{language}", ctx?.EditorFileInfo?.Language ?? "")
                       .Replace("{file}", ctx?.EditorFileInfo?.FileName ?? "")
                       .Replace("{filePath}", ctx?.EditorFileInfo?.FilePath ?? "")
                       .Replace("{locale}", ctx?.Locale ?? "zh-cn")
                       .Replace("{hostName}", CopilotResource.ProductName);
            // ext keys are replaced literally, braces included, in the dictionary's order, after
            // the built-in placeholders.
            if (ext != null && ext.Count > 0)
            {
                foreach (var k in ext.Keys)
                {
                    var v = ext[k];
                    result = result.Replace(k, v);
                }
            }
            return result;
        }
    }
}
