using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WelriFen.Extension.Languages.Contracts.Helper;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Text;
using WelriFen.Extension.Web.Contracts.FetchChatCompletionMessage;
using Microsoft.VisualStudio.Shell;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor;

/// <summary>
/// Adds a tab-indented outline of at most MAX_FILE_COUNT solution entries as an extra user message.
/// Files and folders both count toward that limit.
/// </summary>
internal class ChatRequestPartialWorkspaceProcessor : IChatRequestProcessor
{
    private const int MAX_FILE_COUNT = 60;
    public int Priority => 9996;

    public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
    {
        await Task.CompletedTask;

        if (string.IsNullOrWhiteSpace(ctx?.EditorFileInfo?.Language))
        {
            return false;
        }

        var showMainLanguage = ctx?.Request?.SlashCommand?.ShowMainLanguage;
        return showMainLanguage ?? false;
    }

    public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
    {
        var messages = request.Messages;
        var chatExtra = request?.ChatExtra ?? new ChatExtra();

        // Reading the solution folder needs the UI thread; no path, or an empty one, means nothing
        // is added.
        var path = await GetWorkspaceFolderPathAsync();

        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // Any failure while reading the tree leaves both the messages and
        // ChatExtra.WorkspaceStructure untouched.
        try
        {
            var structure = GetPartialWorkspaceStructure(path);
            if (!string.IsNullOrEmpty(structure))
            {
                var content = new[]
                {
                    "# Partial Workspace Structure",
                    "",
                    "```",
                    structure,
                    "```",
                };
                messages.Add(new ChatAgentRequestChatMessage
                {
                    Content = string.Join("\n", content),
                    Role = ChatAgentRequestChatMessageRoleType.User,
                    Type = ChatAgentRequestChatMessageType.Additional
                });
                // This is only kept when the request already has a ChatExtra. The fallback
                // instance created above is discarded.
                chatExtra.WorkspaceStructure = structure;
            }
        }
        catch (Exception ex)
        {
        }
    }

    protected string GetPartialWorkspaceStructure(string path)
    {
        var paths = GetPartialWorkspacePaths(path, MAX_FILE_COUNT);
        var lines = GetPartialWorkspaceStructureRecursive(path, paths, 0);

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Breadth-first walk that collects entries until maxCount is reached. Shallow entries
    /// therefore always win over deep ones. For example, with a limit of 60 and 70 top-level
    /// entries, only 60 top-level entries are kept.
    /// </summary>
    protected List<string> GetPartialWorkspacePaths(string path, int maxCount)
    {
        if (!Directory.Exists(path))
        {
            return new List<string>();
        }

        var result = new List<string>();
        var traverseQueue = new Queue<(string, List<string>)>();
        var rootChildren = GetFolderChildren(path);
        traverseQueue.Enqueue((path, rootChildren));

        while (traverseQueue.Count > 0)
        {
            (_, var children) = traverseQueue.Dequeue();
            foreach (var child in children)
            {
                // The limit is checked before adding, so the result never exceeds maxCount. A
                // folder can be cut off partway through its children.
                if (result.Count >= maxCount)
                {
                    return result;
                }

                if (File.Exists(child))
                {
                    result.Add(child);
                }

                if (Directory.Exists(child))
                {
                    result.Add(child);
                    traverseQueue.Enqueue((child, GetFolderChildren(child)));
                }
                // 广度优先遍历
            }
        }

        return result;
    }

    /// <summary>
    /// Files come before subfolders, in that fixed order. The outline builder depends on the same
    /// order to find where a cut-off happens.
    /// </summary>
    private static List<string> GetFolderChildren(string path)
    {
        var result = new List<string>();
        result.AddRange(Directory.GetFiles(path).ToList());
        result.AddRange(Directory.GetDirectories(path).ToList());
        return result;
    }

    // 递归获取结构
    protected List<string> GetPartialWorkspaceStructureRecursive(string path, List<string> paths, int depth)
    {
        // A plain prefix test. A folder with no collected entries beneath it produces no lines.
        var hasItem = paths.Any(p => p.StartsWith(path));
        if (!hasItem || !Directory.Exists(path))
        {
            return new List<string>();
        }

        var children = GetFolderChildren(path);
        var result = new List<string>();

        foreach (var child in children)
        {
            // The collected children of each folder form a prefix of GetFolderChildren. The first
            // child that was not collected therefore marks where the walk stopped, and "..."
            // stands for the rest.
            if (!paths.Contains(child))
            {
                result.Add(new string('\t', depth) + "...");
                break;
            }

            if (Directory.Exists(child))
            {
                // Folders get a trailing "/". Depth 2 gives two tab characters of indent.
                result.Add(new string('\t', depth) + Path.GetFileName(child) + "/");
                result.AddRange(GetPartialWorkspaceStructureRecursive(child, paths, depth + 1));
            }
            else
            {
                result.Add(new string('\t', depth) + Path.GetFileName(child));
            }
        }

        return result;

    }

    private async Task<string> GetWorkspaceFolderPathAsync()
    {
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

        return ProjectUtilities.GetSolutionFolderPath() ?? "";
    }
}
