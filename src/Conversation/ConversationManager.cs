/*
 * Runs one chat turn from the web view to the language server and back. FetchChatAsync checks
 * sign-in and then builds a ChatAgentContext: knowledge search, agent and slash command, the
 * cleaned prompt, editor file and selection, and locale. BuildRequest turns that context into a
 * ChatAgentRequest with history and a system prompt, and the request processors run over it.
 * BuildChatParamsAsync maps the result to ChatParams, and the server chat call is awaited under a
 * per-task cancellation source. Streamed chunks arrive in OnProgress, which appends them to a
 * shared buffer, records them for rating and forwards each one to the web view. Failures become
 * cancel, 401, model-switch or generic failure messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WelriFen.Extension.Web.Contracts;
using WelriFen.Extension.Web;
using OpenTelemetry.Trace;
using ProductConfiguration = WelriFen.Extension.Contracts.Product.ProductConfiguration;
using ModelConfiguration = WelriFen.Extension.Contracts.Product.ModelConfiguration;
using AgentConfig = WelriFen.Extension.Contracts.Product.AgentConfig;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Conversation.Agent;
using WelriFen.Extension.Conversation.Request.RequestProcessor;
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Conversation.Request;
using WelriFen.Extension.Conversation.Utils;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Languages;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Task = System.Threading.Tasks.Task;
using System.Threading;
using System.Text.RegularExpressions;
using WelriFen.Extension.Languages.Contracts;
using WelriFen.Extension.Status;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Auth.TencentCloudAuth;
using WelriFen.Extension.Notifications;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Telemetry;
using ChatParams = WelriFen.Extension.Languages.Contracts.Extend.ChatParams;

namespace WelriFen.Extension.Conversation;
internal class ConversationManager
{
    #region [Constant]
    
    /// <summary>
    /// Static, so every instance shares one buffer. FetchChatAsync clears it before each request
    /// and OnProgress appends each streamed chunk, so it holds the whole answer so far; chunks "He"
    /// then "llo" leave "Hello".
    /// </summary>
    private static readonly StringBuilder ChatProgress = new StringBuilder();
    /// <summary>
    /// Used only to pick Seed.
    /// </summary>
    private static readonly Random Random = new Random();
    /// <summary>
    /// Keyed by message id. Each entry holds the ChatParams sent and the latest accumulated
    /// assistant reply for that message; CreateNewChatSession empties it.
    /// </summary>
    private readonly Dictionary<string, RatingParams> RatingMap = new Dictionary<string, RatingParams>();
    private readonly IProductionConfigurationManager ProductConfigManager;
    private readonly ICopilotChatManager CopilotChatManager;
    private readonly ILanguageClientManager ClientManager;
    private readonly IVsEditorAdaptersFactoryService AdapterService;
    private readonly IStatusManager StatusManager;
    private readonly ICopilotOutputWindow OutputWindow;
    private readonly IAuthenticationManager AuthManager;
    private readonly INotificationManager NotificationManager;
    /// <summary>
    /// Created in the constructor from the product configuration; FetchChatAsync runs its
    /// processors over each ChatAgentRequest before the request is mapped to ChatParams.
    /// </summary>
    private readonly ChatRequestProcessorManager RequestProcessorManager;
    /// <summary>
    /// Streamed chunk handling (OnProgress) and the done message (FetchChatAsync) are both pushed
    /// through this queue rather than run inline.
    /// </summary>
    private readonly IMessageQueue ChatMessageQueue;
    /// <summary>
    /// Maps the web view's task id to the cancellation source whose token was passed to the server
    /// chat call, so CancelMessage can stop that call.
    /// </summary>
    private readonly Dictionary<int, CancellationTokenSource> PendingTasks = new();
    /// <summary>
    /// Drawn once per process from 0 to 999999 and sent with every ChatParams, so all requests made
    /// while the process runs carry the same seed.
    /// </summary>
    private static readonly int Seed = Random.Next(1000000);
    #endregion

    /// <summary>
    /// Stores the injected services; only the request processor manager is created here.
    /// </summary>
    public ConversationManager(ICopilotOutputWindow outputWindow, IStatusManager statusManager, IProductionConfigurationManager productConfigManager, ICopilotChatManager copilotChatManager, ILanguageClientManager clientManager, IVsEditorAdaptersFactoryService adapterService, IMessageQueue chatMessageQueue, IAuthenticationManager authManager, INotificationManager notificationManager)
    {
        OutputWindow = outputWindow;
        StatusManager = statusManager;
        ProductConfigManager = productConfigManager;
        CopilotChatManager = copilotChatManager;
        ClientManager = clientManager;
        AdapterService = adapterService;
        ChatMessageQueue = chatMessageQueue;
        AuthManager = authManager;
        NotificationManager = notificationManager;
        RequestProcessorManager = new ChatRequestProcessorManager(ProductConfigManager);
    }

    /// <summary>
    /// Cancels the token handed to ClientManager.ChatAsync for this task id and drops the entry. An
    /// unknown id does nothing, so a second cancel for the same id is a no-op.
    /// </summary>
    public void CancelMessage(int taskId)
    {
        // 检查是否存在键为指定值的任务
        var pendingTasks = PendingTasks;
        if (pendingTasks.ContainsKey(taskId))
        {
            // 调用 Cancel 方法取消任务
            pendingTasks[taskId]?.Cancel();

            // 从字典中移除已取消的任务
            pendingTasks.Remove(taskId);
        }
    }

    /// <summary>
    /// Returns true, after telling the web view the request failed as canceled with zero cost and a
    /// log-in prompt, when the web view is not signed in; callers must stop on true.
    /// </summary>
    private bool FailIfNotAuthenticated()
    {
        if (!CopilotChatManager.WebviewIsAuth())
        {
            var fetchChatCompletionFailMessage = new FetchChatCompletionFailMessage
            {
                Payload = new()
                {
                    Error = "请先登录",
                    IsCanceled = true,
                    Cost = 0
                }
            };
            // The send is started but not awaited, so the method returns before the web view has
            // the message.
            var task = CopilotChatManager.SendMessageToWebAsync(fetchChatCompletionFailMessage, true);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Merges into one entry per message id: a null request or response keeps the value already
    /// stored. FetchChatAsync stores the request and OnProgress later fills in the response of the
    /// same entry. An empty id is ignored.
    /// </summary>
    private void UpdateRatingMap(string messageId, Languages.Contracts.Extend.ChatParams? request, Languages.Contracts.Extend.ChatItem? response)
    {
        if (string.IsNullOrEmpty(messageId))
        {
            return;
        }
        // Starts from the stored entry, or a fresh one when there is none, so the first update
        // creates the entry.
        var ratingParams = GetRatingParams(messageId);
        
        if (request != null)
        {
            ratingParams.Request = request;
        }
        if (response != null)
        {
            ratingParams.Response = response;
        }
        
        RatingMap[messageId] = ratingParams;
    }
    /// <summary>
    /// Never returns null. For an empty or unknown id it returns a new empty RatingParams that is
    /// not added to the map.
    /// </summary>
    public RatingParams GetRatingParams(string messageId)
    {
        RatingParams? result = null;
        if (!string.IsNullOrEmpty(messageId) && RatingMap.ContainsKey(messageId))
        {
            RatingMap.TryGetValue(messageId, out result);
        }

        if (result == null)
        {
            result = new RatingParams();
        }

        return result;
    }
    /// <summary>
    /// Handles a streamed chunk from the language server. The work runs later on the message queue;
    /// the web view receives only the new text, while the rating map receives the whole answer so
    /// far.
    /// </summary>
    public void OnProgress(object sender, ProgressResponse progress)
    {
        ChatMessageQueue.Enqueue(() =>
        {
            // A serialize-then-deserialize round trip reads the untyped progress value as a
            // ChatItem; a value that does not map to one is dropped.
            var chatItem = progress.Value.SerializeObject().DeserializeObject<ChatItem>();
            if (chatItem == null)
            {
                return;
            }
            // The buffer now holds every chunk since the last FetchChatAsync cleared it, and that
            // full text becomes the stored assistant reply.
            ChatProgress.Append(chatItem.Content);
            var response = new ChatItem
            {
                Role = "assistant",
                Content = ChatProgress.ToString()
            };
            // The progress token is the rating key. BuildChatParamsAsync sets that token from
            // Trace, then MessageId, so it lands on the entry FetchChatAsync wrote only when no
            // trace is set.
            UpdateRatingMap(progress.Token, null, response);
            var chatCompletionPartialMessage = new FetchChatCompletionPartialMessage
            {
                Payload = new()
                {
                    Content = chatItem.Content,
                }
            };
            // Only the delta is sent; the web view builds the full answer from the chunks.
            var task = CopilotChatManager.SendMessageToWebAsync(chatCompletionPartialMessage, true);
        });
    }

    /// <summary>
    /// Used as the Report delegate in the context's progress object, so code given the context can
    /// push partial messages to the web view. The send runs on the joinable task factory and is not
    /// awaited.
    /// </summary>
    public void OnReport(FetchChatCompletionPartialMessage.FetchChatCompletionPartialParams chatProgress)
    {
        ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
        {
            await CopilotChatManager.SendMessageToWebAsync(new FetchChatCompletionPartialMessage
            {
                Payload = chatProgress,
            }, true);
        });
    }

    /// <summary>
    /// Converts a code reference into a partial message whose Range is a two-point list, start then
    /// end, and passes the request-stage flag through unchanged.
    /// </summary>
    public void OnReference(
        CodeReferenceLocation reference,
        bool isRequestStage = false)
    {
        OnReport(new FetchChatCompletionPartialMessage.FetchChatCompletionPartialParams
        {
            Uri = reference.Uri,
            Range = new()
            {
                new()
                {
                    Line = reference.Range.Start.Line,
                    Character = reference.Range.Start.Character,
                },
                new()
                {
                    Line = reference.Range.End.Line,
                    Character = reference.Range.End.Character,
                }
            },
            IsRequestStage = isRequestStage
        });
    }

    /// <summary>
    /// Starting a new session only clears the rating map, so ratings for earlier messages can no
    /// longer be looked up.
    /// </summary>
    public void CreateNewChatSession(CreateNewSessionMessage.CreateNewSessionParams requestParam)
    {
        RatingMap.Clear();
    }

    /// <summary>
    /// Runs one chat turn in this order: sign-in check, context, request, processors, ChatParams,
    /// rating entry, cancellation registration, server call, editor location message, queued done
    /// message. Any exception is turned into a failure message and logged with the trace id.
    /// </summary>
    public async Task FetchChatAsync(FetchChatCompletionMessage.FetchChatCompletionParams requestParam)
    {
        // 1. 检查认证状态
        if (FailIfNotAuthenticated())
        {
            return;
        }

        if (!CopilotChatManager.WebviewIsAuth())
        {
            await CopilotChatManager.BeginAuthAsync();
        }

        TelemetrySpan? chatSpan = null;

        try
        {
            // Root span for the whole turn; each stage below opens a child span under it.
            chatSpan = TelemetryHelper.Instance?.StartRootSpan("fetch chat completion");
            
            // Clears the shared stream buffer so the chunks of this answer do not follow the
            // previous one.
            ChatProgress.Clear();
            
            var chatContextBuildSpan = TelemetryHelper.Instance?.StartSpan("build chat agent context", parentSpan: chatSpan);
            var context = await BuildChatAgentContextAsync(requestParam);
            TelemetryHelper.Instance?.EndSpan(chatContextBuildSpan);
            
            // The file and visible range are captured now so they can be sent to the web view
            // after the server call finishes.
            var uri = context?.EditorFileInfo?.Uri;
            var range = context?.EditorFileInfo?.VisibleRange;
            
            // 构建 ChatAgentRequest
            var chatRequestBuildSpan = TelemetryHelper.Instance?.StartSpan("build chat agent request", parentSpan: chatSpan);
            var chatAgentRequest = BuildRequest(requestParam, context);
            TelemetryHelper.Instance?.EndSpan(chatRequestBuildSpan);

            // 处理 ChatAgentRequest
            var requestProcessorSpan = TelemetryHelper.Instance?.StartSpan("request processor", parentSpan: chatSpan);
            // Runs before BuildChatParamsAsync, so whatever the processors set on chatAgentRequest
            // is what gets mapped into ChatParams.
            await RequestProcessorManager.RunProcessorsAsync(chatAgentRequest, context);
            TelemetryHelper.Instance?.EndSpan(requestProcessorSpan);

            // 构建 ChatParams
            var chatParamsSpan = TelemetryHelper.Instance?.StartSpan("build chat param", parentSpan: chatSpan);
            var chatParams = await BuildChatParamsAsync(context, chatAgentRequest, requestParam);
            TelemetryHelper.Instance?.EndSpan(chatParamsSpan);
            // Taken after the params are built, so the done message's Cost counts the server call
            // and queue wait but not context or request building.
            var beginTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            // Stores the request under the message id before the call, so the streamed response
            // recorded by OnProgress can join it.
            UpdateRatingMap(requestParam.MessageId, chatParams, null);

            // Each call gets a fresh source. When the task id is already present, the old source
            // is replaced without being canceled.
            var cancellationTokenSource = new CancellationTokenSource();
            var taskId = requestParam.TaskId;
            var pendingTasks = PendingTasks;
            if (pendingTasks.ContainsKey(taskId))
            {
                pendingTasks[taskId] = cancellationTokenSource;
            }
            else
            {
                pendingTasks.Add(taskId, cancellationTokenSource);
            }

            // 调用 LSP 
            var fetchChatLspSpan = TelemetryHelper.Instance?.StartSpan("fetch chat from LSP", parentSpan: chatSpan);
            // Awaits the whole server chat. While it runs, chunks arrive through OnProgress, and
            // CancelMessage for this task id cancels the token.
            await ClientManager.ChatAsync(chatParams, cancellationTokenSource.Token);
            TelemetryHelper.Instance?.EndSpan(fetchChatLspSpan);

            // 更新 webview
            if (uri != null)
            {
                var chatCompletionPartialMessage = new FetchChatCompletionPartialMessage
                {
                    Payload = new()
                    {
                        Uri = new Web.Models.WebUri()
                        {
                            Scheme = uri.Scheme ?? "",
                            Authority = uri.Authority ?? "",
                            Path = uri.ToString() ?? "",
                            Query = uri.Query ?? "",
                            Fragment = uri.Fragment ?? "",
                            FsPath = uri.LocalPath ?? ""
                        },
                        Range = new()
                        {
                            new()
                            {
                                Line = range?.Start?.Line,
                                Character = range?.Start?.Character,
                            },
                            new()
                            {
                                Line = range?.End?.Line,
                                Character = range?.End?.Character,
                            }
                        },
                        IsSourceFile = true,
                        Hidden = true,
                    }
                };
                var _ = CopilotChatManager.SendMessageToWebAsync(chatCompletionPartialMessage, true);
            }
                
            // 发送 done 消息
            void SendDoneMessage()
            {
                var chatCompletionDoneMessage = new FetchChatCompletionDoneMessage
                {
                    Payload = new()
                    {
                        Cost = DateTimeOffset.Now.ToUnixTimeMilliseconds() - beginTime,
                        Msgs = chatAgentRequest.Msgs ?? new(),
                        MessagesV3 = new List<object>()
                    }
                };
                var task = CopilotChatManager.SendMessageToWebAsync(chatCompletionDoneMessage, true);
            }

            // 通过队列处理 chat 完成消息
            ChatMessageQueue.Enqueue(SendDoneMessage);
                
            TelemetryHelper.Instance?.EndSpan(chatSpan);
        }
        catch (Exception e)
        {
            // Defaults for the generic failure message: not canceled, cost -1, no tip.
            var error = ExceptionUtilities.GetExceptionMessageSimple(e);
            var errorTip = "";
            bool isCanceled = false;
            int cost = -1;
            
            // 检查是否是模型不可用异常
            var currentModel = (ProductConfigManager.GetModelsConfig() ?? new List<ModelConfiguration>()).FirstOrDefault(
                m => m.Name == requestParam.SelectedChatModel);
            // True only when model switching is enabled, a model was selected, and that model
            // exists in the configuration without being the default. For example, selecting a
            // configured non-default model "m2" that fails makes the handler offer the default
            // model instead.
            var handleModelError = (ProductConfigManager.GetFeaturesConfig()?.SwitchChatModel ?? false) &&
                                   !string.IsNullOrEmpty(requestParam.SelectedChatModel) &&
                                   currentModel != null && currentModel.IsDefault != true;

            // 先检查e是否为null且Message不为null
            if (!string.IsNullOrEmpty(e?.Message) && e.Message.Contains("CanceledError: canceled"))
            {
                // User cancelled the request - with specific error message
                await HandleUserCancelErrorAsync(chatSpan);
            }
            else if (!string.IsNullOrEmpty(e?.Message) && e.Message.Contains("AxiosError: Request failed with status code 401"))
            {
                // User got kicked out
                await Handle401Async();
            }
            else if (handleModelError)
            {
                // Sends nothing when no default chat model is configured.
                await HandleSwitchModelErrorAsync(requestParam, chatSpan);
            }
            else
            {
                // Generic failure carrying the simplified exception text.
                var fetchChatCompletionFailMessage = new FetchChatCompletionFailMessage
                {
                    Payload = new()
                    {
                        Error = error,
                        ErrorTip = errorTip,
                        IsCanceled = isCanceled,
                        Cost = cost
                    }
                };
                await CopilotChatManager.SendMessageToWebAsync(fetchChatCompletionFailMessage, true);
            }

            // Logged without awaiting; the trace id lets the log line be matched to the span.
            OutputWindow.LogMessageAsync($"FetchChatAsync error: {ExceptionUtilities.GetExceptionMessageSimple(e)}.[TraceID: {chatSpan?.Context.TraceId}", true,
                nameof(ConversationManager));
            chatSpan?.AddEvent(e.Message);
            // The root span is closed here with error status instead of at the end of the try
            // block.
            TelemetryHelper.Instance?.EndSpan(chatSpan, TraceSpanStatus.ERROR);
        }
    }
    
    /// <summary>
    /// 处理模型切换错误的方法
    /// </summary>
    private async Task HandleSwitchModelErrorAsync(FetchChatCompletionMessage.FetchChatCompletionParams requestParam, TelemetrySpan? chatSpan)
    {
        // 切换模型错误的基本信息
        {
            // With no name given, GetProductModel returns the configured default model of type
            // "chat", or null.
            var defaultModel = GetProductModel("chat");
            if (defaultModel is not null)
            {
                var errMsg = $"当前模型 {requestParam.SelectedChatModel} 不可用，请检查或重新配置，也可以切换到 {defaultModel.Name} 模型。\n[TraceID:{chatSpan?.Context.TraceId}]";
                var error = "";
                var isCanceled = false;
                var cost = -1;

                // 创建重新生成按钮
                var button = new FetchChatCompletionFailMessage.FetchChatCompletionFailButton
                {
                    Text = $"用 {defaultModel.Name} 模型回答",
                    Link = "javascript:void(0);",
                    Emit = "regenerateResponse",
                    EmitParams = new FetchChatCompletionFailMessage.FetchChatCompletionFailButtonEmitParams
                    {
                        Model = defaultModel.Name
                    }
                };

                // 添加按钮到错误消息
                var chatCompletionFailMessage = new FetchChatCompletionFailMessage
                {
                    Payload = new()
                    {
                        Error = error,
                        ErrorTip = errMsg,
                        IsCanceled = isCanceled,
                        Cost = cost,
                        Button = button
                    }
                };
                await CopilotChatManager.SendMessageToWebAsync(chatCompletionFailMessage, true);
            }
        }
    }
    
    /// <summary>
    /// 处理用户取消请求的方法
    /// </summary>
    private async Task HandleUserCancelErrorAsync(TelemetrySpan? chatSpan)
    {
        // 用户取消 - 指定错误消息
        var error = "Canceled";
        var isCanceled = true;
        if (ProductConfigManager.GetFeatureTogglesConfig()?.ShowTraceInfoWhenError ?? true)
        {
            error = $"Canceled \n[TraceID:{chatSpan?.Context.TraceId}]";
        }
        var cost = -1;
        
        var chatCompletionFailMessage = new FetchChatCompletionFailMessage
        {
            Payload = new()
            {
                Error = error,
                ErrorTip = "",
                IsCanceled = isCanceled,
                Cost = cost
            }
        };
        await CopilotChatManager.SendMessageToWebAsync(chatCompletionFailMessage, true);
    }

    /// <summary>
    /// 处理用户登出的方法
    /// </summary>
    private async Task Handle401Async()
    {
        var msg = "权限校验失败，请尝试重新登录";
        if (!string.IsNullOrEmpty(ThisAssembly.Authentication?.EnterpriseName))
        {
            msg = $"您在 {ThisAssembly.Authentication?.EnterpriseName} 的账号已被禁用，请重新登录，如有疑问，请联系企业管理员";
        }

        await NotificationManager.ShowInfoBarAsync(msg,
            new KeyValuePair<string, Action>("重新登录",
                () => { AuthManager.DoLogin(); }));
        await AuthManager.DoLogoutAsync();
    }

    /// <summary>
    /// Maps the processed ChatAgentRequest to the server's ChatParams. Blank messages are dropped,
    /// roles become lowercase strings with unknown roles sent as "user", and a non-blank system
    /// message goes first. Missing ids get fresh UUIDs and ChatSource defaults to "user". The model
    /// engine is set only when switching is enabled.
    /// </summary>
    private async Task<ChatParams> BuildChatParamsAsync(ChatAgentContext? context, ChatAgentRequest request, FetchChatCompletionMessage.FetchChatCompletionParams webRequestParam)
    {
        var messages = request.Messages ?? new List<ChatAgentRequestChatMessage>();
        var featureToggles = ProductConfigManager.GetFeatureTogglesConfig();
        var chatHistoryDeletable = featureToggles?.ChatHistoryDeletable ?? false;
        var alternateMessage = featureToggles?.AlternateMessage ?? false;
        var systemToUserRequestPostProcessor = featureToggles?.SystemToUserRequestPostProcessor ?? false;

        // Messages whose content is null, empty or whitespace are skipped before mapping, so they
        // never reach the server.
        var chatMessages = messages
                    .Where(m => !string.IsNullOrWhiteSpace(m.Content))
                    .Select(msg => new ChatItem
                    {
                        Content = msg.Content,
                        Role = msg.Role switch
                        {
                            ChatAgentRequestChatMessageRoleType.System => "system",
                            ChatAgentRequestChatMessageRoleType.User => "user",
                            ChatAgentRequestChatMessageRoleType.Assistant => "assistant",
                            _ => "user"
                        },
                        Deletable = chatHistoryDeletable
                    })
                    .ToList();

        var systemMessage = request?.SystemMessage;
        if (!string.IsNullOrWhiteSpace(systemMessage?.Content))
        {
            // Inserted at index 0 so the system prompt precedes the history.
            chatMessages.Insert(0, new ChatItem
            {
                Role = "system",
                Content = systemMessage.Content
            });
        }
        // The solution URI is read on the main thread; the rest of this method then runs on the
        // main thread too.
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
        var uri = ProjectUtilities.GetSolutionUri();
        var workspaceUri = uri == null ? "" : uri.ToString();

        // MaxTokens is fixed at 4096. PartialResultToken prefers Trace, then MessageId, then a new
        // UUID; OnProgress receives it back as the progress token.
        var chatParams = new ChatParams
        {
            Seed = Seed,
            Messages = chatMessages,
            MaxTokens = 4096,
            MessageId = !string.IsNullOrWhiteSpace(request?.MessageId) ?
                request.MessageId : CommonUtilities.GenerateUuid(),
            ConversationId = !string.IsNullOrEmpty(request?.ConversationId) ?
                request.ConversationId : CommonUtilities.GenerateUuid(),
            PartialResultToken = request?.Trace ?? request?.MessageId ?? CommonUtilities.GenerateUuid(),
            References = request?.References,
            Extra = request?.Extra,
            Topic = request?.AgentName,
            Instruction = request?.CommandName,
            Source = request?.Source,
            ChatSource = string.IsNullOrWhiteSpace(request.ChatSource) ? "user" : request.ChatSource,
            Uri = request?.Uri,
            WorkspaceUri = workspaceUri,
            ChatExtra = request?.ChatExtra?.ToDictionary(),
            Msgs = request?.Msgs, // Record chat history
        };
        // 需要在 messageParams 中设置提供的模型标识符
        if ((ProductConfigManager.GetFeaturesConfig()?.SwitchChatModel ?? false)  && !string.IsNullOrEmpty(webRequestParam.SelectedChatModel))
        {
            // Without this the server picks its own model, since Engine is left unset.
            chatParams.Engine = webRequestParam.SelectedChatModel;
        }
        return chatParams;
    }

    /// <summary>
    /// Looks for a model of the given type with the given name first, then for the default model of
    /// that type; returns null when no models are configured or neither matches. For example, type
    /// "chat" with an unknown name falls back to the default chat model.
    /// </summary>
    public ModelConfiguration GetProductModel(string type, string name = "")
    {
        var models = ProductConfigManager.GetModelsConfig();
        if (models == null || models.Count == 0)
        {
            return null;
        }
        ModelConfiguration defaultModel = null;
        if (!string.IsNullOrWhiteSpace(name))
        {
            defaultModel = models.Find(m => m.Type == type && m.Name == name);
        }
        defaultModel ??= models.Find(m => m.Type == type && (m?.IsDefault ?? false));
        return defaultModel;
    }
    /// <summary>
    /// Matching is exact and lowercase; any other string, including null, maps to User.
    /// </summary>
    private ChatAgentRequestChatMessageRoleType ConvertChatRole(string role)
    {
        return role switch
        {
            "system" => ChatAgentRequestChatMessageRoleType.System,
            "user" => ChatAgentRequestChatMessageRoleType.User,
            "assistant" => ChatAgentRequestChatMessageRoleType.Assistant,
            _ => ChatAgentRequestChatMessageRoleType.User
        };
    }

    /// <summary>
    /// The editor file info is read on the main thread.
    /// </summary>
    private async Task<EditorFileInfo> GetEditorFileInfoAsync()
    {
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
        return ProjectUtilities.GetEditorFileInfo(AdapterService);
    }

    /// <summary>
    /// The IDE locale is read on the main thread.
    /// </summary>
    private async Task<string> GetCurrentLocaleAsync()
    {
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
        return CommonUtilities.GetVsLocale();
    }

    /// <summary>
    /// Builds the context used for the rest of the turn. It runs the optional knowledge search,
    /// resolves the agent configuration, chat agent and slash command, strips routing prefixes from
    /// the prompt, and reads the editor file, selection and locale. It then wires progress
    /// callbacks back to OnReport and OnReference.
    /// </summary>
    private async Task<ChatAgentContext> BuildChatAgentContextAsync(FetchChatCompletionMessage.FetchChatCompletionParams requestParam)
    {
        // 知识库搜索
        List<CurrentChatSessionMessage.KnowledgeReference> knowledgeReferences = new();
        // Searches only when knowledge items were sent. The pending notice is started without
        // awaiting, so the web view can show a searching state.
        if (requestParam.Knowledge != null && requestParam.Knowledge.Count > 0)
        {
            CopilotChatManager.SendMessageToWebAsync(
                new FetchChatSearchKnowledgeBasePendingMessage { }, true);
            // 发起搜索请求
            var enterpriseId = TencentCloudAuthManager.Instance.GetEnterpriseId() ?? "";
            var knowledgeBaseRetrievalsResp = await ClientManager.SearchKnowledgeBaseRetrievalsAsync(
                new SearchKnowledgeBaseRetrievalsParams
                {
                    MessageId = requestParam?.MessageId ?? "",
                    EnterpriseId = enterpriseId,
                    Items = requestParam.Knowledge ?? new(),
                    Query = requestParam.Prompt ?? "",
                });

            // When the search returns items they become the context's references and are shown in
            // the web view; otherwise the reference list stays empty.
            if (knowledgeBaseRetrievalsResp?.Items != null)
            {
                knowledgeReferences = knowledgeBaseRetrievalsResp.Items;
                CopilotChatManager.SendMessageToWebAsync(
                        new FetchChatSearchKnowledgeBaseResultMessage
                        {
                            Payload = new()
                            {
                                List = knowledgeBaseRetrievalsResp.Items,
                            }
                        }, true);
            }
        }

        // 开始构造 ChatAgentContext
        var chatConfig = ProductConfigManager.GetChatConfig();
        // Follow-up question suggestions are disabled unless the features configuration enables
        // them; a missing configuration disables them.
        var disableQuestionRecommendation = !(ProductConfigManager.GetFeaturesConfig()?.FollowupEnabled ?? false);
        List<AgentConfig>? agentList = chatConfig?.Agents ?? new List<AgentConfig>();

        // Matches the topic against agent name or id, falls back to the agent named "default", and
        // may still be null.
        AgentConfig? agentConfig = agentList.Find(a => a.Name == requestParam.Topic || a.Id == requestParam.Topic) ??
                                   agentList.Find(a => a.Name == "default");

        ChatAgent chatAgent = ChatAgentManager.Instance.GetAgent(requestParam.Topic);
        List<ChatAgentSlashCommand>? slashCommands = chatAgent.SlashCommands ?? new List<ChatAgentSlashCommand>();

        // The fallback command is the one named "default", else the agent's first command, else a
        // blank placeholder, so a command object always exists.
        ChatAgentSlashCommand defaultSlashCommand = slashCommands.Find(c => c.Name == "default") ??
                                                    slashCommands.FirstOrDefault() ??
                                                    new ChatAgentSlashCommand
                                                    {
                                                        Name = "",
                                                        Description = ""
                                                    };
        
        // The requested instruction wins when the agent has a command of that name.
        ChatAgentSlashCommand chatAgentSlashCommand = slashCommands.Find(c =>
                                                          c.Name == requestParam.Instruction) ??
                                                      defaultSlashCommand;
        chatAgentSlashCommand.DisableQuestionRecommendation = disableQuestionRecommendation;

        var codeBaseVariable = requestParam.Variables.FirstOrDefault(variable => variable.Type == "codebase");

        var prompt = requestParam.Prompt ?? "";
        var newPrompt = prompt;

        // Prompts starting with this prefix are sent unchanged. Other prompts lose a leading
        // "@topic ", a leading "/command" with its trailing spaces, and the codebase variable's
        // "#label ". For example, "@agent /explain #repo what" with topic "agent" and label "repo"
        // becomes "what".
        if (prompt.StartsWith("/专属奖励"))
        {
            newPrompt = prompt;
        }
        else
        {
            // 去掉prompt中的可能带有的“@xxx”和“/xxx”
            newPrompt = Regex.Replace(newPrompt, $"^@{requestParam.Topic} ", "");
            newPrompt = Regex.Replace(newPrompt, @"^/[\w-_]*\s*", "");
            newPrompt = Regex.Replace(newPrompt, codeBaseVariable != null ? @$"#{codeBaseVariable.Value.Label} " : "", "");
        }

        var editorFileInfo = await GetEditorFileInfoAsync();
        var locale = await GetCurrentLocaleAsync();

        // Picks the range sent with the request, or else the editor's selection.
        var selectedRange = GetSelectedRange(requestParam.SelectedRange, editorFileInfo);
        
        var language = editorFileInfo?.Language ?? "";

        // The knowledge, references, variables and slash command resolved above travel to
        // BuildRequest in this request object; the prompt is the stripped one.
        var request = new ChatAgentContextRequest()
        {
            Knowledge = requestParam.Knowledge ?? new(),
            KnowledgeReferences = knowledgeReferences,
            Variables = requestParam.Variables ?? new(),
            SlashCommand = chatAgentSlashCommand,
            Command = null,
            Prompt = newPrompt,
        };

        // Copies the web view's extra fields, using empty strings for missing ones. Language comes
        // from the editor file and RequestSource defaults to "chat".
        var chatExtra = new FetchChatCompletionMessage.ChatExtra
        {
            PluginVersion = requestParam?.ChatExtra?.PluginVersion ?? "",
            IdeVersion = requestParam?.ChatExtra?.IdeVersion ?? "",
            UserInput = requestParam?.ChatExtra?.UserInput ?? "",
            Language = language,
            WorkspaceStructure = requestParam?.ChatExtra?.WorkspaceStructure ?? "",
            ActiveSelections = requestParam?.ChatExtra?.ActiveSelections ?? null!,
            ModelOutputLanguage = requestParam?.ChatExtra?.ModelOutputLanguage ?? "",
            RequestSource = requestParam?.ChatExtra?.RequestSource ?? "chat",
            Model = requestParam?.ChatExtra?.Model ?? ""
        };

        // Lets agents and processors stream partial text and code references back to the web view
        // through OnReport and OnReference.
        var progress = new ChatAgentContextProgress
        {
            Report = new ProgressReport(OnReport),
            Reference = new ProgressReference(OnReference),
        };

        // History starts empty, so BuildConversationId finds no turn metadata for this context and
        // produces a fresh UUID.
        var context = new ChatAgentContext
        {
            ChatAgent = chatAgent,
            Request = request,
            Context = new ChatAgentHistoryContext
            {
                History = new List<Turn>(),
            },
            Followup = new(),
            Agent = agentConfig,
            WholeRange = selectedRange,
            ChatExtra = chatExtra,
            EditorFileInfo = editorFileInfo,
            Locale = locale,
            Progress = progress
        };
        return context;
    }

    /// <summary>
    /// The untyped range is tried in two shapes. A selection-shaped object with Start and End wins
    /// over a two-point list. When neither shape applies, the editor selection is used, but only if
    /// its text is not blank; otherwise the result is null.
    /// </summary>
    private FetchChatCompletionMessage.CodeActionChatRequestRange? GetSelectedRange(object range, EditorFileInfo editorFileInfo)
    {
        // Round-tripping through serialization reinterprets the untyped value as each candidate
        // shape.
        var rangeFromMessageRef = range.SerializeObject().DeserializeObject<CurrentChatSessionMessage.RefRange>();
        var rangeFromMessageActiveSelection = range.SerializeObject()
            .DeserializeObject<FetchChatCompletionMessage.CodeActionChatRequestRange>();
        FetchChatCompletionMessage.CodeActionChatRequestRange? finalRange = null;
        if (rangeFromMessageRef != null)
        {
            // Only a list of exactly two points becomes a range; a missing point or field becomes
            // 0.
            if (rangeFromMessageRef.Count == 2)
            {
                var start = rangeFromMessageRef[0];
                var end = rangeFromMessageRef[1];
                finalRange = new FetchChatCompletionMessage.CodeActionChatRequestRange()
                {
                    Start = new()
                    {
                        Line = start?.Line ?? 0,
                        Character = start?.Character ?? 0,
                    },
                    End = new()
                    {
                        Line = end?.Line ?? 0,
                        Character = end?.Character ?? 0,
                    },
                };
            }
        }

        // Overrides any range built from the two-point list.
        if (rangeFromMessageActiveSelection != null)
        {
            finalRange = rangeFromMessageActiveSelection;
        }

        if (finalRange != null)
        {
            return finalRange;
        }

        FetchChatCompletionMessage.CodeActionChatRequestRange? editorFileInfoRange = null;
        // Falls back to the live editor selection; an empty or whitespace-only selection yields no
        // range.
        if (editorFileInfo?.Selection != null)
        {
            if (!string.IsNullOrWhiteSpace(editorFileInfo?.Selection?.Text))
            {
                editorFileInfoRange = new()
                {
                    Start = new()
                    {
                        Line = editorFileInfo.Selection.Start.Line,
                        Character = editorFileInfo.Selection.Start.Character,
                    },
                    End = new()
                    {
                        Line = editorFileInfo.Selection.End.Line,
                        Character = editorFileInfo.Selection.End.Character,
                    },
                };
            }
        }

        return editorFileInfoRange;
    }

    /// <summary>
    /// Turns the context into the ChatAgentRequest that the processors work on. It generates
    /// missing ids, copies recent history when the slash command asks for it, chooses and renders
    /// the system prompt, and carries over the range, URI, extras, trace and knowledge references.
    /// </summary>
    private ChatAgentRequest BuildRequest(FetchChatCompletionMessage.FetchChatCompletionParams requestParam, ChatAgentContext context)
    {
        var chatAgentContextRequest = context.Request;
        var chatAgent = context.ChatAgent;
        var chatExtra = context.ChatExtra;
        var slashCommand = chatAgentContextRequest?.SlashCommand;
        
        var history = requestParam?.Messages ?? new List<FetchChatCompletionMessage.ChatMessage>();
        var messages = new List<ChatAgentRequestChatMessage>();
        var msgs = new List<ChatConfigMsg>();
        var messageId = string.IsNullOrWhiteSpace(requestParam.MessageId) ? CommonUtilities.GenerateUuid() : requestParam.MessageId;
        // A missing conversation id is taken from turn metadata, or newly generated.
        var conversationId = string.IsNullOrWhiteSpace(requestParam.ConversationId) ? BuildConversationId(context) : requestParam.ConversationId;
        // History is copied only when the command enables it, keeping the last N messages with a
        // default N of 8. For example, 12 earlier messages with no configured limit leave the last
        // 8.
        if (slashCommand is { History: true })
        {
            var maxHistoryMessageCount = slashCommand?.MaxHistoryMessageCount ?? 8;
            var lastNItems = history.GetLastNItems(maxHistoryMessageCount);
            messages = lastNItems.Select(msg => new ChatAgentRequestChatMessage
            {
                Role = ConvertChatRole(msg.Role),
                Content = msg.Content ?? ""
            }).ToList();
            // Msgs records the same history with roles as lowercase enum names, which the done
            // message later returns to the web view.
            msgs = lastNItems.Select(msg => new ChatConfigMsg
            {
                Role = ConvertChatRole(msg.Role).ToString().ToLowerInvariant(),
                Content = msg.Content ??  ""
            }).ToList();
        }
        
        // 根据智能体构造系统消息
        var range = chatAgentContextRequest?.Range;
        string? uri = chatAgentContextRequest?.Uri;
        string agentName = chatAgent?.Name;
        
        // 增加回退默认系统消息处理逻辑
        string systemPrompt = "";
        // 根据agent的name判断使用哪个prompt
        if (agentName == "inlineChat")
        {
            // 使用product.json中的InlineChatDefaultSystemMessage
            var promptConfig = ProductConfigManager.GetPromptMessagesConfig();
            string inlineSystemPrompt = promptConfig?.InlineChatDefaultSystemMessage ?? "";
            
            if (string.IsNullOrEmpty(inlineSystemPrompt))
            {
                // 当配置为空时，使用默认的inlineChat prompt
                systemPrompt = "You are an AI programming assistant.\nWhen asked for your name, you must respond with \"{name}\".\nFollow the user's requirements carefully & to the letter.\nThe user has a {language} file opened in a code editor.\nThe user includes some code snippets from the file.\nEach code block starts with ``` and // FILEPATH.\nAnswer with a single {language} code block.\nIf you modify existing code, you will use the // BEGIN: and // END: markers.\nYour expertise is strictly limited to software development topics.\nFollow {company} content policies.\nAvoid content that violates copyrights.\nFor questions not related to software development, simply give a reminder that you are an AI programming assistant.\nKeep your answers short and impersonal.";
            }
            else
            {
                systemPrompt = inlineSystemPrompt;
            }
        }
        else
        {
            // 使用product.json中的DefaultSystemMessage
            var promptConfig = ProductConfigManager.GetPromptMessagesConfig();
            string defaultSystemPrompt = promptConfig?.DefaultSystemMessage ?? "";
            
            if (string.IsNullOrEmpty(defaultSystemPrompt))
            {
                // 当配置为空时，使用默认的prompt
                systemPrompt = "You are an AI programming assistant.\nWhen asked for your name, you must respond with \"{name}\".\nFollow the user's requirements carefully & to the letter.\nYour expertise is strictly limited to software development topics.\nFollow {country} content policies.\nFollow {company} content policies.\nAvoid content that violates copyrights.\nKeep your answers short and impersonal.\nFirst think step-by-step - describe your plan for what to build in pseudocode, written out in great detail.\nThen output the code in a single code block.\nMinimize any other prose.\nKeep your answers short and impersonal.\nUse Markdown formatting in your answers.\nMake sure to include the programming language name at the start of the Markdown code blocks.\nAvoid wrapping the whole response in triple backticks.\nThe user works in an IDE called {hostName} which has a concept for editors with open files, integrated unit test support, an output pane that shows the output of running the code as well as an integrated terminal.\nThe active document is the source code the user is looking at right now.\nYou can only give one reply for each conversation turn.\nYou should always generate short suggestions for the next user turns that are relevant to the conversation and not offensive.\nRespond in the following locale: {locale}";
            }
            else
            {
                systemPrompt = defaultSystemPrompt;
            }
        }
        
        // The command's own system prompt replaces the chosen one, and its additional prompt is
        // appended after four newlines. When the command has message templates, the system prompt
        // is cleared entirely.
        if (!string.IsNullOrWhiteSpace(slashCommand?.SystemPrompt))
        {
            systemPrompt = slashCommand.SystemPrompt;
        }
        if (!string.IsNullOrWhiteSpace(slashCommand?.AdditionalSystemPrompt))
        {
            systemPrompt = systemPrompt + "\n\n\n\n" + slashCommand.AdditionalSystemPrompt;
        }

        if (slashCommand?.MessageTemplates != null && slashCommand.MessageTemplates.Count > 0)
        {
            // 关掉默认的系统消息行为
            systemPrompt = "";
        }
        
        // 获取知识库提示词
        var promptConfigForKnowledgeBase = ProductConfigManager.GetPromptMessagesConfig();
        // The knowledge-base prompt is rendered against the same context as the system prompt.
        string systemPromptForKnowledge = promptConfigForKnowledgeBase?.MessageForKnowledgeBase ?? "";

        // Both system messages are rendered against the context here; ProgressMessages is read
        // from slashCommand without a null check.
        return new ChatAgentRequest
        {
            SystemMessage = new ChatAgentRequestChatMessage
            {
                Role = ChatAgentRequestChatMessageRoleType.System,
                Content = MessageUtilities.Render(systemPrompt, context)
            },
            KnowledgeSystemMessage = new ChatAgentRequestChatMessage
            {
                Role = ChatAgentRequestChatMessageRoleType.System,
                Content = MessageUtilities.Render(systemPromptForKnowledge, context)
            },
            ChatSource = string.IsNullOrWhiteSpace(requestParam.ChatSource) ? "user" : requestParam.ChatSource,
            Source = "webview",
            MessageId = messageId,
            ConversationId = conversationId,
            Messages = messages,
            References = new List<CodeReferences>(),
            Streaming = true,
            Model = "",
            ProgressMessages = slashCommand.ProgressMessages,
            Headers = new Dictionary<string, string>(),
            ChatExtra = new FetchChatCompletionMessage.ChatExtra()
            {
                PluginVersion = chatExtra.PluginVersion,
                IdeVersion = chatExtra.IdeVersion,
                UserInput = chatExtra.UserInput,
                Language = chatExtra.Language,
                WorkspaceStructure = chatExtra.WorkspaceStructure,
                ActiveSelections = chatExtra.ActiveSelections,
                ModelOutputLanguage = chatExtra.ModelOutputLanguage,
                RequestSource = string.IsNullOrEmpty(chatExtra?.RequestSource) ? "chat" : chatExtra.RequestSource,
                Model = chatExtra.Model
            },
            Range = range,
            Uri = uri,
            Trace = requestParam?.Trace,
            Msgs = msgs,
            // The passages the knowledge search found; null when none, so the prompt processor
            // takes its knowledge path only when there is something to cite.
            KnowledgeReferences = chatAgentContextRequest?.KnowledgeReferences?.Count > 0 ? chatAgentContextRequest.KnowledgeReferences : null,
        };
    }

    /// <summary>
    /// Returns the conversationId stored in the first history turn that has one, or a fresh UUID
    /// when no turn carries it.
    /// </summary>
    private string BuildConversationId(ChatAgentContext context)
    {
        var turns = context.Context.History;
        // Try to get existing conversationId from metadata
        var conversationId = CommonUtilities.GenerateUuid();
        foreach (var turn in turns)
        {
            if (turn.Result != null)
            {
                var id = ChatResultUtils.GetMetadata<string>(turn.Result, "conversationId");
                if (!string.IsNullOrWhiteSpace(id))
                {
                    conversationId = id;
                    break;
                }
            }
        }
        return conversationId;
    }
}
