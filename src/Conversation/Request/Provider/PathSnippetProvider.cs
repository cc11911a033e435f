/*
 * Produces one path-only snippet naming the active editor file relative to the solution folder,
 * and reports itself applicable only when the request's slash command asks to collect path info.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Conversation.Model;
using Microsoft.VisualStudio.Shell;

namespace WelriFen.Extension.Conversation.Request.Provider;

// 路径
internal class PathSnippetProvider : ISnippetProvider
{
    public int Priority => SnippetProviderPriority.PATH;
    public async Task<List<CodeSnippet>> GetSnippetsAsync(ChatAgentContext context)
    {
        // 在主线程上执行异步操作
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

        var basePath = ProjectUtilities.GetSolutionFolderPath();
        // Without a solution folder no relative path can be formed, so an empty list is returned
        // rather than null.
        if (string.IsNullOrWhiteSpace(basePath))
        {
            return new List<CodeSnippet>();
        }

        var filePath = context?.EditorFileInfo?.FilePath ?? "";
        var fileName = context?.EditorFileInfo?.FileName ?? "";
        // Replace strips every occurrence of the base, leaving the leading separator: base C:\Sol
        // and file C:\Sol\src\A.cs give \src\A.cs.
        var relativePath = filePath.Replace(basePath, "");

        var title = $"Path: {relativePath}";

        var codeSnippet = new CodeSnippet
        {
            Type = "PATH",
            FileName = fileName,
            FilePath = filePath,
            Snippet = "",
            Score = 1,
            Title = title
        };

        return new List<CodeSnippet>
        {
            codeSnippet
        };
    }

    public async Task<bool> SupportAsync(ChatAgentContext context)
    {
        // Comparing with true turns a null anywhere in the chain into false.
        var isCollectPathInfo = context?.Request?.SlashCommand?.ContentReference?.SnippetContext?.IsCollectPathInfo == true;

        await Task.CompletedTask;

        return isCollectPathInfo;
    }
}
