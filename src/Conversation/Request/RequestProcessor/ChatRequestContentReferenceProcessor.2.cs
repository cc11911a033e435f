using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Conversation.Request.Provider;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.CustomExceptions;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Web.Contracts.FetchChatCompletionMessage;
using WelriFen.Extension.Web.Models;
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static WelriFen.Extension.Web.Contracts.FetchChatCompletionPartialMessage;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor;

internal class ChatRequestContentReferenceProcessor : IChatRequestProcessor
{
    private readonly IProductionConfigurationManager ProductionConfigManager;
    public ChatRequestContentReferenceProcessor(IProductionConfigurationManager productionConfigManager)
    {
        ProductionConfigManager = productionConfigManager;
    }

    private readonly SnippetService SnippetService = new ();

    /// <summary>
    /// Priority decides this processor's place among the IChatRequestProcessor implementations.
    /// </summary>
    public int Priority => 9995;

    private const int MAX_CHAR_COUNT = 8000;
    public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
    {
        var messages = request?.Messages ?? new List<ChatAgentRequestChatMessage>();
        var references = request?.References ?? new List<CodeReferences>();
        var chatExtra = request?.ChatExtra ?? new ChatExtra();
        var progress = ctx?.Progress;
        var reportRange = ctx?.WholeRange;
        var editorInfo = ctx?.EditorFileInfo;
        var contentReference = ctx?.Request?.SlashCommand?.ContentReference;

        // This check runs before the null-editor return, so commands that require references fail
        // with a user-visible error instead of silently sending no context.
        if (editorInfo == null && contentReference?.ReferencesRequired == true)
        {
            var cmdName = ctx?.Request?.SlashCommand?.Name;
            throw new ChatMessageException($"使用命令 /{cmdName} 时需要打开文件或者选中代码片段", true, false);
        }

        if (editorInfo == null)
        {
            return;
        }

        bool selectionNoContext = string.IsNullOrWhiteSpace(editorInfo?.Selection?.Text);
        var emptySelectionStrategy = contentReference?.EmptySelectionStrategy ?? "visibleRanges";
        // The default agent never attaches whole-file context. With no selection it sends nothing
        // from the editor.
        if (ctx?.Agent?.IsDefault == true && selectionNoContext)
        {
            return;
        }
        var selection = reportRange;
        var selectedText = editorInfo?.Selection?.Text ?? "";
        if (reportRange == null && selectionNoContext)
        {
            if (emptySelectionStrategy == "none")
            {
                return;
            }
            else if (emptySelectionStrategy == "all" || emptySelectionStrategy == "visibleRanges")
            {
                // Both "all" and "visibleRanges" build the same whole-document range from line 0,
                // column 0 to DocEnd; any other strategy string leaves selection as reportRange
                // (null here) and the text empty, so nothing is added below.
                selection = new CodeActionChatRequestRange
                {
                    Start = new CodeActionChatRequestRangePosition
                    {
                        Character = 0,
                        Line = 0,
                    },
                    End = new CodeActionChatRequestRangePosition
                    {
                        Character = editorInfo.DocEnd.Character,
                        Line = editorInfo.DocEnd.Line,
                    }
                };
                selectedText = ctx.EditorFileInfo?.Content ?? "";
            }
            // Truncation to MAX_CHAR_COUNT happens only on this empty-selection path; an explicit
            // selection of any length is sent whole. Example: a 12000-character file becomes its
            // first 8000 characters.
            selectedText = selectedText[..Math.Min(MAX_CHAR_COUNT, selectedText.Length)];

            if (contentReference?.SnippetContext != null && contentReference?.SnippetMessages != null && contentReference.SnippetMessages.Count > 0)
            {
                progress?.Report?.Invoke(new FetchChatCompletionPartialParams { Message = "Scanning context of the file" });
            }
            // Snippets are computed and turned into messages only on the empty-selection path. A
            // template with none of the placeholders is added unchanged once per matching snippet.
            List<SnippetMessage> snippetMessages = contentReference?.SnippetMessages ?? new List<SnippetMessage>();
            List<CodeSnippet> snippets = await SnippetService.CalculateSnippetsAsync(ctx);
            foreach (var snippetMessage in snippetMessages)
            {
                var template = snippetMessage.Template ?? "";
                if (string.IsNullOrWhiteSpace(template)) { continue; }
                var snippetsFiltered = snippets.Where(c => c.Type == snippetMessage.SnippetType).ToList();
                foreach (var snippet in snippetsFiltered)
                {
                    string content = template.Replace("{file}", snippet.FileName)
                        .Replace("{fileName}", snippet.FileName ?? "")
                        .Replace("{filePath}", snippet.FilePath ?? "")
                        .Replace("{language}", snippet.Language ?? "")
                        .Replace("{snippet}", snippet.Snippet ?? "")
                        .Replace("{code}", snippet.Snippet ?? "");
                    messages.Add(new ChatAgentRequestChatMessage
                    {
                        Role = ChatAgentRequestChatMessageRoleType.User,
                        Content = content,
                        Type = ChatAgentRequestChatMessageType.Additional
                    });
                }
            }
        }
        var range = new List<CodeReferenceLocation>();
        if (!string.IsNullOrWhiteSpace(selectedText))
        {
            // AppendToMessage must be explicitly false to send the whole file as a structured
            // reference. A null or true value falls through to the templated message path.
            if (contentReference?.AppendToMessage == false)
            {
                // Lines stay zero-based here, unlike the one-based values in the message text and
                // ActiveSelections. Content is the full document, not the selected text.
                references.Add(new CodeReferences
                {
                    FileName = editorInfo?.FileName ?? "",
                    StartLine = selection.Start.Line ?? 0,
                    EndLine = selection.End.Line ?? 0,
                    Content = editorInfo?.Content ?? "",
                    Language = editorInfo?.Language ?? "",
                });
            }
            else
            {
                var selectionTemplate = contentReference?.DefaultTemplate ?? "Active selection: \nExcerpt from {file}, lines {start} to {end}: \n```{language}\n{code}\n```\n\nThe cursor is on line: {cursor}";
                // A non-empty selection uses SelectionTemplate, and DefaultTemplate only covers
                // the empty-selection case. When contentReference is null, selectionNoContext must
                // be true for this path to be reached without a null dereference on
                // SelectionTemplate.
                if (!selectionNoContext)
                {
                    selectionTemplate = contentReference.SelectionTemplate ?? "Active selection:\n\n\nFrom the file: {file}\n```{language}\n{code}\n```\n\n";
                }

                // Only templates beginning with "Active selection:" also record the selection in
                // ChatExtra.ActiveSelections. A custom template without that prefix still sends
                // its message but leaves ActiveSelections untouched.
                var needActiveSelections = false;
                const string prefix = "Active selection:";
                if (selectionTemplate.StartsWith(prefix))
                {
                    needActiveSelections = true;
                }
                if (request?.UserConfig != null)
                {
                    if (request?.UserConfig?.Extra != null)
                    {
                        // Extra.Code is reset before appending, so repeated processing of the same
                        // request holds one copy of the selection rather than accumulating copies.
                        request.UserConfig.Extra.Code = "";
                        request.UserConfig.Extra.Code += selectedText + "\n";
                        request.UserConfig.Extra.Path = editorInfo?.FileName ?? "";
                        // A "nameVariable" command is rewritten once code is attached, so the
                        // downstream handler treats it as a replacement over the attached
                        // selection.
                        if (request.UserConfig.Extra.Cmd == "nameVariable")
                        {
                            request.UserConfig.Extra.Cmd = "replaceVariable";
                        }
                    }
                }
                string content = selectionTemplate.Replace("{file}", editorInfo?.FileName ?? "")
                    .Replace("{filePath}", editorInfo?.FilePath ?? "")
                    .Replace("{language}", editorInfo?.Language ?? "")
                    .Replace("{code}", selectedText)
                    .Replace("{start}", selection?.Start?.Line == null ? "" : (((selection.Start.Line) + 1).ToString() ?? ""))
                    .Replace("{end}", selection?.End?.Line == null ? "" : (((selection.End.Line) + 1).ToString() ?? ""))
                    .Replace("{cursor}", selection?.End?.Line == null ? "" : (((selection.End.Line) + 1).ToString() ?? ""))
                    .Replace("{document}", editorInfo?.Content ?? "")
                    .Replace("{documentVisible}", selectedText)
                    .Replace("{documentStartLine}", "1")
                    .Replace("{documentEndLine}", editorInfo == null ? "" : (editorInfo.LineCount).ToString() ?? "")
                    .Replace("{selectionLanguage}", editorInfo?.Language ?? "")
                    .Replace("{selectionCode}", selectedText)
                    .Replace("{selectionStartLine}", selection?.Start?.Line == null ? "" : (((selection.Start.Line) + 1).ToString() ?? ""))
                    .Replace("{selectionStartColumn}", selection?.Start?.Character == null ? "" : (((selection.Start.Character) + 1).ToString() ?? ""))
                    .Replace("{selectionEndLine}", selection?.End?.Line == null ? "" : (((selection.End.Line) + 1).ToString() ?? ""))
                    .Replace("{selectionEndColumn}", selection?.End?.Character == null ? "" : ((selection.End?.Character + 1).ToString() ?? ""));
                if (needActiveSelections)
                {
                    if (chatExtra.ActiveSelections == null)
                    {
                        chatExtra.ActiveSelections = new List<ActiveSelection>();
                    }
                    chatExtra.ActiveSelections.Add(new ActiveSelection
                    {
                        Text = selectedText,
                        Language = editorInfo?.Language ?? "",
                        Filename = editorInfo?.FileName ?? "",
                        Range = new ActiveSelectionRange
                        {
                            Start = selection?.Start?.Line == null ? 0 : ((selection.Start.Line) + 1),
                            End = selection?.End?.Line == null ? 0 : ((selection.End.Line) + 1),
                        },
                        Cursor = selection?.End?.Line == null ? 0 : ((selection.End.Line) + 1),
                    });
                }

                messages.Add(new ChatAgentRequestChatMessage
                {
                    Content = content,
                    Role = ChatAgentRequestChatMessageRoleType.User,
                    Type = ChatAgentRequestChatMessageType.Additional
                });
            }

            // Only an explicit false hides the reference. Null counts as shown.
            if (contentReference?.ShouldShow != false)
            {
                range.Add(new CodeReferenceLocation
                {
                    Uri = new WebUri
                    {
                        Scheme = editorInfo?.Uri?.Scheme ?? "",
                        Authority = editorInfo?.Uri?.Authority ?? "",
                        Path = editorInfo?.Uri?.ToString() ?? "",
                        Query = editorInfo?.Uri?.Query ?? "",
                        Fragment = editorInfo?.Uri?.Fragment ?? "",
                        FsPath = editorInfo?.Uri.LocalPath ?? "",
                    },
                    Range = selection,
                });
            }
        }
        if (range.Count > 0)
        {
            foreach (var codeReferenceLocation in range)
            {
                progress?.Reference?.Invoke(codeReferenceLocation, true);
            }
        }

        // contentReference is dereferenced without a null check here. It can be null when the
        // processor is run without the SupportAsync gate, since ProcessAsync only returns early on
        // a missing editor or a default agent with an empty selection.
        if (contentReference.FilepathRequiredInResponseCodeBlock == true)
        {
            messages.Add(new ChatAgentRequestChatMessage
            {
                Content = @"在返回的代码块中，请将文件路径输出在代码块的第一行，如果当前代码块没有确定的文件路径，可以不写。
格式应该是 ```{language}
// FILEPATH: {filePath}
{code}
```
举个例子：```typescript
// FILEPATH: /test/index.ts
function main(){}
```",
                Role = ChatAgentRequestChatMessageRoleType.User,
                Type = ChatAgentRequestChatMessageType.Additional
            });
        }

        await Task.CompletedTask;
    }

    public async Task<bool> SupportAsync(
        ChatAgentContext ctx,
        ChatAgentRequest request)
    {
        ChatAgentSlashCommand? slashCommand = ctx?.Request?.SlashCommand;
        if (slashCommand?.ContentReference == null)
        {
            return false;
        }
        if (slashCommand?.ContentReference?.ReferencesRequired == true)
        {
            return true;
        }

        // SupportAsync reads the editor state after switching to the main thread. A shutdown
        // cancels the switch by throwing instead of returning false.
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(Microsoft.VisualStudio.Shell.VsShellUtilities.ShutdownToken);
        return ctx.EditorFileInfo != null;
    }

}
