/*
 * Adds a tab-indented outline of the solution folder to the request when the editor reports a
 * language and the slash command asks for the main language. GetWorkspaceFolderPathAsync finds the
 * folder, GetPartialWorkspacePaths picks up to sixty entries breadth-first, and
 * GetPartialWorkspaceStructureRecursive walks the tree again and prints only the picked entries.
 * The outline goes into request.Messages as an additional user message and into request.Msgs as a
 * workspace config entry, and ChatExtra receives the bare outline.
 */
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Utilities;
using static WelriFen.Extension.Web.Contracts.FetchChatCompletionMessage;
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor
{
    internal class ChatRequestPartialWorkspaceProcessor : IChatRequestProcessor
    {
        /// <summary>
        /// Files and folders both count toward this limit; entries past it are cut and appear as
        /// "..." in the outline.
        /// </summary>
        private const int MAX_FILE_COUNT = 60;
        public int Priority => ChatRequestProcessorPriority.PARTIAL_WORKSPACE;

        public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            await Task.CompletedTask;
            if (string.IsNullOrWhiteSpace(ctx?.EditorFileInfo?.Language))
            {
                return false;
            }
            return ctx?.Request?.SlashCommand?.ShowMainLanguage == true;
        }

        public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            var messages = request.Messages;
            var msgs = request?.Msgs ?? new List<ChatConfigMsg>();
            var chatExtra = request?.ChatExtra ?? new ChatExtra();
            // An empty path means no solution folder was found, and the request is left unchanged.
            var path = await GetWorkspaceFolderPathAsync();
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            // Any exception while reading the disk or adding messages is swallowed, so this step
            // never fails the request, though it may leave it partly updated.
            try
            {
                var workspaceStructure = GetPartialWorkspaceStructure(path);
                if (!string.IsNullOrEmpty(workspaceStructure))
                {
                    var content = string.Join("\n", new[] {
                        "# Partial Workspace Structure",
                        "",
                        "```",
                        workspaceStructure,
                        "```"
                    });
                    messages.Add(new ChatAgentRequestChatMessage()
                    {
                        Content = content,
                        Role = ChatAgentRequestChatMessageRoleType.User,
                        Type = ChatAgentRequestChatMessageType.Additional
                    });

                    // Keeps the outline without the markdown heading and code fence used in the
                    // message text.
                    chatExtra.WorkspaceStructure = workspaceStructure;
                    msgs.Add(new ChatConfigMsg()
                    {
                        Content = content,
                        Role = ChatAgentRequestChatMessageRoleType.User.ToString().ToLowerInvariant(),
                        Extra = new ChatConfigExtra()
                        {
                            Agent = "workspace",
                            Cmd = "default"
                        }
                    });
                }
            }
            catch
            {
                // ignore
            }
        }

        protected string GetPartialWorkspaceStructure(string path)
        {
            var paths = GetPartialWorkspacePaths(path, MAX_FILE_COUNT);
            return string.Join("\n", GetPartialWorkspaceStructureRecursive(path, paths, 0));
        }

        /// <summary>
        /// Breadth-first walk in which each folder lists its files before its subfolders, and a
        /// subfolder is queued as soon as it is picked. For a root holding a.cs, b.cs and folder
        /// src, the first three picks are a.cs, b.cs and src, and only then src's children; the
        /// walk returns as soon as maxCount paths are collected.
        /// </summary>
        protected List<string> GetPartialWorkspacePaths(string path, int maxCount)
        {
            if (!Directory.Exists(path))
            {
                return new List<string>();
            }

            var paths = new List<string>();
            var queue = new Queue<(string path, List<string> fileNames)>();
            var fileNames = GetFolderChildren(path);
            queue.Enqueue((path, fileNames));

            while (queue.Count > 0)
            {
                var item = queue.Dequeue();

                foreach (var targetPath in item.fileNames)
                {
                    if (paths.Count >= maxCount)
                    {
                        return paths;
                    }

                    if (File.Exists(targetPath))
                    {
                        paths.Add(targetPath);
                    }
                    if (Directory.Exists(targetPath))
                    {
                        paths.Add(targetPath);
                        queue.Enqueue((targetPath, GetFolderChildren(targetPath)));
                    }
                }
            }

            return paths;
        }

        private static List<string> GetFolderChildren(string path)
        {
            var result = new List<string>();
            result.AddRange(Directory.GetFiles(path).ToList());
            result.AddRange(Directory.GetDirectories(path).ToList());
            return result;
        }

        /// <summary>
        /// Writes one line per picked child, indented by depth tabs, with a trailing "/" on
        /// folders, and recurses into folders. Children come in the same files-then-folders order
        /// used by the breadth-first pick, so the first unpicked child means the rest were cut: a
        /// single "..." line is written and the folder's listing ends.
        /// </summary>
        protected List<string> GetPartialWorkspaceStructureRecursive(string path, List<string> paths, int depth)
        {
            // A plain string-prefix test: a folder with no picked entry under it produces no
            // lines.
            if (!paths.Any(p => p.StartsWith(path)) || !Directory.Exists(path))
            {
                return new List<string>();
            }

            var fileNames = GetFolderChildren(path);
            var result = new List<string>();

            foreach (var name in fileNames)
            {
                if (!paths.Contains(name))
                {
                    result.Add(new string('\t', depth) + "...");
                    break;
                }

                if (Directory.Exists(name))
                {
                    result.Add(new string('\t', depth) + Path.GetFileName(name) + "/");
                    result.AddRange(GetPartialWorkspaceStructureRecursive(name, paths, depth + 1));
                }
                else
                {
                    result.Add(new string('\t', depth) + Path.GetFileName(name));
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the solution folder after switching to the main thread with the shell shutdown
        /// token, and maps a null result to an empty string.
        /// </summary>
        private async Task<string> GetWorkspaceFolderPathAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
            var solutionFolderPath = ProjectUtilities.GetSolutionFolderPath();
            return solutionFolderPath ?? "";
        }
    }
}
