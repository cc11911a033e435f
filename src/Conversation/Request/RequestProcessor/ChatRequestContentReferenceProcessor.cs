/*
 * Attaches code from the active editor to an outgoing chat request, driven by the
 * content-reference settings of the current slash command. SupportAsync gates the processor: it
 * runs only when the command has a content reference and either references are required or an
 * editor file is open, and that file check happens on the UI thread. ProcessAsync picks the code,
 * which is the selection, or the whole document capped at 8000 characters when nothing is selected
 * and no range is given. It can then add snippet messages, and either render a template into an
 * extra user message or record a CodeReferences entry. Finally it reports where the code came from
 * through the context's progress callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Conversation.Request.Provider;
using WelriFen.Extension.CustomExceptions;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.ProductConfig;
using static WelriFen.Extension.Web.Contracts.FetchChatCompletionMessage;
using static WelriFen.Extension.Web.Contracts.FetchChatCompletionPartialMessage;
using WelriFen.Extension.Web.Models;

using Microsoft.VisualStudio.Shell;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor
{
    internal class ChatRequestContentReferenceProcessor : IChatRequestProcessor
    {
        public int Priority => ChatRequestProcessorPriority.CONTENT_REFERENCE;
        /// <summary>
        /// Snippets are computed only in the branch with no selection and no range.
        /// </summary>
        private readonly SnippetService SnippetService = new SnippetService();
        private readonly IProductionConfigurationManager ProductionConfigManager;
        /// <summary>
        /// Cap used only when the whole document stands in for an empty selection: a
        /// 12,000-character file keeps its first 8000 characters, while a real selection is never
        /// truncated.
        /// </summary>
        private const int MAX_CHAR_COUNT = 8000;

        public ChatRequestContentReferenceProcessor(IProductionConfigurationManager productionConfigManager)
        {
            this.ProductionConfigManager = productionConfigManager;
        }

        public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            // When the request has no list, a fresh local list is used, so anything added to it is
            // not seen through the request.
            var messages = request?.Messages ?? new List<ChatAgentRequestChatMessage>();
            var msgs = request?.Msgs ?? new List<ChatConfigMsg>();
            var references = request?.References ?? new List<CodeReferences>();
            var chatExtra = request?.ChatExtra ?? new ChatExtra();
            var progress = ctx?.Progress;
            var wholeRange = ctx?.WholeRange;
            var command = ctx?.Request?.SlashCommand;
            var contentReference = command?.ContentReference;
            var editorFileInfo = ctx?.EditorFileInfo;

            // This check comes before the no-file return below, so a command that needs references
            // fails with a message instead of silently doing nothing.
            if (editorFileInfo == null && contentReference?.ReferencesRequired == true)
            {
                throw new ChatMessageException($"使用命令 /{command?.Name} 时需要打开文件或者选中代码片段", true, false);
            }

            if (editorFileInfo == null)
            {
                return;
            }

            var selectionCode = editorFileInfo?.Selection?.Text;
            // A selection of only whitespace counts as empty.
            var emptySelection = string.IsNullOrWhiteSpace(selectionCode);
            // When no strategy is configured, it defaults to "visibleRanges", which is handled the
            // same as "all" below.
            var emptySelectionStrategy = contentReference?.EmptySelectionStrategy ?? "visibleRanges";

            // The default agent gets no automatic code context unless the user actually selected
            // something.
            if (ctx?.Agent?.IsDefault == true && emptySelection)
            {
                return;
            }

            // The context range is kept unless the empty-selection branch below replaces it; if a
            // range exists but the selection is blank, codeContent stays blank and nothing is
            // attached further down.
            CodeActionChatRequestRange requestRange = wholeRange;
            string codeContent = editorFileInfo?.Selection?.Text ?? "";
            if (wholeRange == null && emptySelection)
            {
                if (emptySelectionStrategy == "none")
                {
                    return;
                }
                if (emptySelectionStrategy == "all" || emptySelectionStrategy == "visibleRanges")
                {
                    requestRange = new CodeActionChatRequestRange
                    {
                        Start = new CodeActionChatRequestRangePosition
                        {
                            Character = 0,
                            Line = 0
                        },
                        End = new CodeActionChatRequestRangePosition
                        {
                            Character = editorFileInfo.DocEnd.Character,
                            Line = editorFileInfo.DocEnd.Line
                        }
                    };
                    codeContent = ctx.EditorFileInfo?.Content ?? "";
                }

                // Truncation only; for example, a 300-character document is kept whole because
                // Math.Min picks 300.
                codeContent = codeContent.Substring(0, Math.Min(MAX_CHAR_COUNT, codeContent.Length));

                // The progress notice is shown only when a snippet context is set and at least one
                // snippet message exists, but snippets are calculated below either way.
                if (contentReference?.SnippetContext != null)
                {
                    if (contentReference?.SnippetMessages != null && contentReference.SnippetMessages.Count > 0)
                    {
                        progress?.Report?.Invoke(new FetchChatCompletionPartialParams
                        {
                            Message = "Scanning context of the file"
                        });
                    }
                }

                var snippetMessages = contentReference?.SnippetMessages ?? new List<Contracts.Product.SnippetMessage>();
                var snippets = await SnippetService.CalculateSnippetsAsync(ctx);

                foreach (var snippetMessage in snippetMessages)
                {
                    var template = snippetMessage.Template ?? "";
                    // Snippet messages with a blank template are skipped entirely.
                    if (!string.IsNullOrWhiteSpace(template))
                    {
                        // Each template only receives snippets whose Type matches its SnippetType.
                        var filteredSnippets = snippets
                            .Where(c => c.Type == snippetMessage.SnippetType)
                            .ToList();
                        foreach (var snippet in filteredSnippets)
                        {
                            // Because "{file}" includes its closing brace, replacing it first does
                            // not disturb "{fileName}" or "{filePath}".
                            var content = template.Replace("{file}", snippet.FileName)
                                .Replace("{fileName}", snippet.FileName ?? "")
                                .Replace("{filePath}", snippet.FilePath ?? "")
                                .Replace("{language}", snippet.Language ?? "")
                                .Replace("{snippet}", snippet.Snippet ?? "")
                                .Replace("{code}", snippet.Snippet ?? "");
                            // Every matching snippet becomes its own Additional user message, in
                            // snippet order.
                            messages.Add(new ChatAgentRequestChatMessage
                            {
                                Role = ChatAgentRequestChatMessageRoleType.User,
                                Content = content,
                                Type = ChatAgentRequestChatMessageType.Additional
                            });
                        }
                    }
                }

            }

            var codeReferenceLocations = new List<CodeReferenceLocation>();
            // Blank code adds no message, no reference and no displayed location.
            if (!string.IsNullOrWhiteSpace(codeContent))
            {
                // A missing AppendToMessage setting counts as true, so code goes into a message by
                // default.
                if (contentReference?.AppendToMessage ?? true)
                {
                    var defaultTemplate = contentReference?.DefaultTemplate ?? "Active selection: \nExcerpt from {file}, lines {start} to {end}: \n```{language}\n{code}\n```\n\nThe cursor is on line: {cursor}";
                    // A real selection switches to the selection template, which has no
                    // line-number placeholders by default.
                    if (!emptySelection)
                    {
                        defaultTemplate = contentReference.SelectionTemplate ?? "Active selection:\n\n\nFrom the file: {file}\n```{language}\n{code}\n```\n\n";

                    }

                    var activeSelection = "Active selection:";
                    var isActive = false;
                    // Whether to record an ActiveSelection is decided from the template's literal
                    // prefix, before placeholders are filled.
                    if (defaultTemplate.StartsWith(activeSelection))
                    {
                        isActive = true;
                    }
                    if (request?.UserConfig != null)
                    {
                        if (request?.UserConfig?.Extra != null)
                        {
                            // Code is reset first, so the value is always just this code plus a
                            // trailing newline.
                            request.UserConfig.Extra.Code = "";
                            request.UserConfig.Extra.Code += $"{codeContent}\n";
                            request.UserConfig.Extra.Path = editorFileInfo?.FileName ?? "";
                            // The "name-var" command is renamed to "replaceVariable" in the user
                            // config.
                            if (request.UserConfig.Extra.Cmd == "name-var")
                            {
                                request.UserConfig.Extra.Cmd = "replaceVariable";
                            }
                        }
                    }
                    defaultTemplate = defaultTemplate.Replace("{file}", editorFileInfo?.FileName ?? "")
                        .Replace("{filePath}", editorFileInfo?.FilePath ?? "")
                        .Replace("{language}", editorFileInfo?.Language ?? "")
                        .Replace("{code}", codeContent)
                        .Replace("{start}", requestRange?.Start?.Line != null ? (requestRange.Start.Line + 1)?.ToString() ?? "" : "")
                        .Replace("{end}", requestRange?.End?.Line != null ? (requestRange.End.Line + 1)?.ToString() ?? "" : "")
                        .Replace("{cursor}", requestRange?.End?.Line != null ? (requestRange.End.Line + 1)?.ToString() ?? "" : "")
                        .Replace("{document}", editorFileInfo?.Content ?? "")
                        .Replace("{documentVisible}", codeContent)
                        .Replace("{documentStartLine}", $"1")
                        .Replace("{documentEndLine}", editorFileInfo == null ? "" : editorFileInfo.LineCount.ToString() ?? "")
                        .Replace("{selectionLanguage}", editorFileInfo?.Language ?? "")
                        .Replace("{selectionCode}", codeContent)
                        .Replace("{selectionStartLine}", requestRange?.Start?.Line != null ? (requestRange.Start.Line + 1)?.ToString() ?? "" : "")
                        .Replace("{selectionStartColumn}", requestRange?.Start?.Character != null ? (requestRange.Start.Character + 1)?.ToString() ?? "" : "")
                        .Replace("{selectionEndLine}", requestRange?.End?.Line != null ? (requestRange.End.Line + 1)?.ToString() ?? "" : "")
                        .Replace("{selectionEndColumn}", requestRange?.End?.Character != null ? (requestRange.End?.Character + 1)?.ToString() ?? "" : "");

 
                    if ( isActive )
                    {
                        // The list is created lazily, so earlier selections already on chatExtra
                        // are kept.
                        if (chatExtra.ActiveSelections == null)
                        {
                            chatExtra.ActiveSelections = new List<ActiveSelection>();
                        }
                        chatExtra.ActiveSelections.Add(new ActiveSelection
                        {
                            Text = codeContent,
                            Language = editorFileInfo?.Language ?? "",
                            Filename = editorFileInfo?.FileName ?? "",
                            Range =  new ActiveSelectionRange
                            {
                                Start = requestRange?.Start?.Line != null ? (requestRange.Start.Line + 1) : 0,
                                End = requestRange?.End?.Line != null ? (requestRange.End.Line + 1) : 0
                            },
                            Cursor = requestRange?.End?.Line != null ? (requestRange.End.Line + 1) : 0
                        }) ;
                    }

                    // The rendered template is added after any snippet messages.
                    messages.Add(new ChatAgentRequestChatMessage
                    {
                        Content = defaultTemplate,
                        Role = ChatAgentRequestChatMessageRoleType.User,
                        Type = ChatAgentRequestChatMessageType.Additional
                    });

                    // For fix and explain, the command text itself goes in as a default-agent
                    // message carrying the code and path.
                    if (new string[] { "fix", "explain" }.Contains(command.Name))
                    {
                        msgs.Add(new ChatConfigMsg
                        {
                            Content = $"/{command.Name}",
                            Role = ChatAgentRequestChatMessageRoleType.User.ToString().ToLowerInvariant(),
                            Extra = new ChatConfigExtra
                            {
                                Agent = "default",
                                Cmd = "default",
                                RelatedFile = new Dictionary<string, string> { },
                                Context = new Dictionary<string, string> { },
                                Code = codeContent,
                                Path = editorFileInfo?.FilePath ?? ""
                            }
                        });
                    }
                    else if (new string[] { "comments", "tests" }.Contains(command.Name))
                    {
                        // For comments and tests, the message content is empty and the command
                        // name travels in Cmd instead.
                        msgs.Add(new ChatConfigMsg
                        {
                            Content = "",
                            Role = ChatAgentRequestChatMessageRoleType.User.ToString().ToLowerInvariant(),
                            Extra = new ChatConfigExtra
                            {
                                Agent = "default",
                                Cmd = command.Name,
                                RelatedFile = new Dictionary<string, string> { },
                                Context = new Dictionary<string, string> { },
                                Code = codeContent,
                                Path = editorFileInfo?.FilePath ?? ""
                            }
                        });
                    }
                }
                else
                {
                    // When AppendToMessage is false, the code is passed as a reference instead. It
                    // carries the full document content and zero-based line numbers, unlike the
                    // one-based numbers in the template.
                    references.Add(new CodeReferences
                    {
                        FileName = editorFileInfo?.FileName ?? "",
                        StartLine = requestRange?.Start?.Line ?? 0,
                        EndLine = requestRange?.End?.Line ?? 0,
                        Content = editorFileInfo?.Content ?? "",
                        Language = editorFileInfo?.Language ?? ""
                    });
                }


                // ShouldShow defaults to true, so the source location is displayed unless it is
                // turned off explicitly.
                if (contentReference.ShouldShow ?? true)
                {
                    codeReferenceLocations.Add(new CodeReferenceLocation
                    {
                        Uri = new WebUri
                        {
                            Scheme = editorFileInfo?.Uri?.Scheme ?? "",
                            Authority = editorFileInfo?.Uri?.Authority ?? "",
                            Path = editorFileInfo?.Uri?.ToString() ?? "",
                            Query = editorFileInfo?.Uri?.Query ?? "",
                            Fragment = editorFileInfo?.Uri?.Fragment ?? "",
                            FsPath = editorFileInfo?.Uri?.LocalPath ?? "",
                        },
                        Range = requestRange
                    });
                }
            }

            if (codeReferenceLocations.Count > 0)
            {
                foreach (var location in codeReferenceLocations)
                {
                    // Each collected location is reported to the progress callback with the flag
                    // set to true.
                    progress?.Reference?.Invoke(location, true);
                }
            }

            // When enabled, this adds an instruction asking the model to put a "// FILEPATH:" line
            // first in each code block. It is added even if no code was attached, as long as an
            // editor file exists and no early return happened.
            if (contentReference.FilepathRequiredInResponseCodeBlock ?? false)
            {
                messages.Add(new ChatAgentRequestChatMessage
                {
                    Content = "在返回的代码块中，请将文件路径输出在代码块的第一行，如果当前代码块没有确定的文件路径，可以不写。\n格式应该是 ```{language}\n// FILEPATH: {filePath}\n{code}\n```\n举个例子：```typescript\n// FILEPATH: /test/index.ts\nfunction main(){}\n```",

                    Role = ChatAgentRequestChatMessageRoleType.User,
                    Type = ChatAgentRequestChatMessageType.Additional
                });
            }

            // This completes immediately; the only real await in the method is the snippet
            // calculation.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Tells the pipeline whether ProcessAsync should run for this request.
        /// </summary>
        public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            var command = ctx?.Request?.SlashCommand;
            if (command?.ContentReference == null)
            {
                return false;
            }
           
            // This returns true without checking for a file, so that ProcessAsync can raise the
            // "file required" error itself.
            if (command?.ContentReference?.ReferencesRequired == true)
            {
                return true;
            }

            // The code moves to the main thread before EditorFileInfo is read, and the switch is
            // cancelled if the shell shuts down.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

            return ctx.EditorFileInfo != null;
        }
    }
}
