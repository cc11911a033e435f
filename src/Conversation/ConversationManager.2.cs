using WelriFen.Extension.Auth;
using WelriFen.Extension.Auth.TencentCloudAuth;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.Conversation.Agent;
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Conversation.Request.RequestProcessor;
using WelriFen.Extension.Conversation.Utils;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Notifications;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Extension.Telemetry;
using WelriFen.Extension.Threading;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web;
using WelriFen.Extension.Web.Contracts;
using WelriFen.Extension.Web.Models;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using OpenTelemetry.Trace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PM = WelriFen.Extension.Contracts.Product;
using WebUri = WelriFen.Extension.Web.Models.WebUri;

namespace WelriFen.Extension.Conversation
{

    internal class ConversationManager
    {
        /// <summary>
        /// The buffer is shared by every instance and every request. It is cleared only when a new
        /// fetch starts, so streamed text from two overlapping requests would mix in one buffer.
        /// </summary>
        private static readonly StringBuilder ChatProgress = new StringBuilder();
        private static readonly Random Random = new Random();
        /// <summary>
        /// One seed is picked per process and sent with every chat request, so all requests in a
        /// session share the same sampling seed.
        /// </summary>
        private static readonly int Seed = Random.Next(1000000);

        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly ILanguageClientManager ClientManager;
        private readonly IVsEditorAdaptersFactoryService AdapterService;
        private readonly IStatusManager StatusManager;
        private readonly ICopilotOutputWindow OutputWindow;
        private readonly IAuthenticationManager AuthManager;
        private readonly INotificationManager NotificationManager;
        private readonly ChatRequestProcessorManager RequestProcessorManager;
        private readonly IMessageQueue ChatMessageQueue;

        private readonly Dictionary<string, RatingParams> RatingMap = new Dictionary<string, RatingParams>();
        private readonly Dictionary<int, CancellationTokenSource> PendingTasks = new Dictionary<int, CancellationTokenSource>();

        public ConversationManager(
            ICopilotOutputWindow outputWindow,
            IStatusManager statusManager,
            IProductionConfigurationManager productConfigManager,
            ICopilotChatManager copilotChatManager,
            ILanguageClientManager clientManager,
            IVsEditorAdaptersFactoryService adapterService,
            IMessageQueue chatMessageQueue,
            IAuthenticationManager authManager,
            INotificationManager notificationManager)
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

        public void CancelMessage(int taskId)
        {
            // An unknown task id does nothing. The entry is removed after cancelling, so a second
            // stop on the same id is a no-op.
            if (this.PendingTasks.ContainsKey(taskId))
            {
                this.PendingTasks[taskId]?.Cancel();
                this.PendingTasks.Remove(taskId);
            }
        }

        public async Task FetchChatAsync(FetchChatCompletionMessage.FetchChatCompletionParams requestParam)
        {
            if (FailIfNotAuthenticated())
            {
                return;
            }

            // Failing this check already returned inside FailIfNotAuthenticated, so this branch
            // only runs if the auth state changes between the two calls.
            if (!CopilotChatManager.WebviewIsAuth())
            {
                await this.CopilotChatManager.BeginAuthAsync();
            }

            TelemetrySpan chatSpan = null;
            try
            {
                chatSpan = TelemetryHelper.Instance?.StartRootSpan("fetch chat completion");
                // The buffer is cleared before any await, so partial replies from the previous
                // request no longer pile up into this one's rating response.
                ChatProgress.Clear();

                TelemetrySpan buildChatAgentContextSpan = TelemetryHelper.Instance?.StartSpan("build chat agent context", chatSpan);
                ChatAgentContext context = await BuildChatAgentContextAsync(requestParam);
                TelemetryHelper.Instance?.EndSpan(buildChatAgentContextSpan, TraceSpanStatus.OK);
                Uri uri = context?.EditorFileInfo?.Uri;

                TelemetrySpan buildChatAgentRequestSpan = TelemetryHelper.Instance?.StartSpan("build chat agent request", chatSpan);
                ChatAgentRequest chatAgentRequest = BuildRequest(requestParam, context);
                TelemetryHelper.Instance?.EndSpan(buildChatAgentRequestSpan, TraceSpanStatus.OK);

                TelemetrySpan agentSpan = TelemetryHelper.Instance?.StartSpan("request processor", chatSpan);
                // The processors run after the request is built and before chat params are made,
                // so they may change the request's messages and system message.
                await RequestProcessorManager.RunProcessorsAsync(chatAgentRequest, context);
                TelemetryHelper.Instance?.EndSpan(agentSpan, TraceSpanStatus.OK);

                TelemetrySpan buildChatParamSpan = TelemetryHelper.Instance?.StartSpan("build chat param", chatSpan);
                var param = await BuildChatParamsAsync(context, chatAgentRequest);
                TelemetryHelper.Instance?.EndSpan(buildChatParamSpan, TraceSpanStatus.OK);

                long beginTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

                UpdateRatingMap(requestParam.MessageId, param, null);
               
                // 添加取消任务，用户点击stop
                var cancellationTokenSource = new CancellationTokenSource();
                var taskId = requestParam.TaskId;


                if (this.PendingTasks.ContainsKey(taskId))
                {
                    this.PendingTasks[taskId] = cancellationTokenSource;
                }
                else
                {
                    // The entry is overwritten rather than added, so a reused task id replaces the
                    // earlier token source; CancelMessage then cancels only the latest request for
                    // that id.
                    this.PendingTasks.Add(taskId, cancellationTokenSource);
                }

                TelemetrySpan lspChatSpan = TelemetryHelper.Instance?.StartSpan("fetch chat from LSP", chatSpan);
                await this.ClientManager.ChatAsync(param, cancellationTokenSource.Token);
                TelemetryHelper.Instance?.EndSpan(lspChatSpan, TraceSpanStatus.OK);

                // 回填url
                if (uri != null)
                {
                    // This is sent after ChatAsync completes, not awaited, with Hidden set, so the
                    // source file's URI is attached to the answer without showing visible text.
                    CopilotChatManager.SendMessageToWebAsync(new FetchChatCompletionPartialMessage
                    {
                        Payload = new FetchChatCompletionPartialMessage.FetchChatCompletionPartialParams
                        {
                            Uri = new WebUri
                            {
                                Scheme = uri.Scheme ?? "",
                                Authority = uri.Authority ?? "",
                                Path = uri.ToString() ?? "",
                                Query = uri.Query ?? "",
                                Fragment = uri.Fragment ?? "",
                                FsPath = uri.LocalPath ?? ""
                            },
                            IsSourceFile = true,
                            Hidden = true
                        }
                    }, true, true);
                }

                // The done message is queued rather than sent directly, so it cannot overtake
                // partial replies still waiting in the queue. Cost is measured when the queued
                // action runs, not when ChatAsync returns.
                ChatMessageQueue.Enqueue(() =>
                {
                    var message = new FetchChatCompletionDoneMessage
                    {
                        Payload = new FetchChatCompletionDoneMessage.FetchChatCompletionDoneParams
                        {
                            Cost = DateTimeOffset.Now.ToUnixTimeMilliseconds() - beginTime,
                            Msgs = chatAgentRequest.Msgs ?? new List<ChatConfigMsg>()
                        }
                    };

                    CopilotChatManager.SendMessageToWebAsync(message, true, true);
                });

                TelemetryHelper.Instance?.EndSpan(chatSpan, TraceSpanStatus.OK);
            }
            catch (Exception ex)
            {
                var exceptionMessage = ExceptionUtilities.GetExceptionMessageSimple(ex);
                var errorTip = "";
                var isCanceled = false;
                var cost = -1;
                // 用户取消请求
                if (!string.IsNullOrEmpty(ex?.Message) && ex.Message.Contains("CanceledError: canceled"))
                {
                    // User cancellation sends its own failure message with IsCanceled set. It is
                    // still logged below and ends the span as an error.
                    await this.HandleUserCancelErrorAsync(chatSpan);
                }
                // token过期，单独走重新鉴权 
                else if (!string.IsNullOrEmpty(ex?.Message) && ex.Message.Contains("AxiosError: Request failed with status code 401"))
                {
                    // A 401 shows the re-login bar and logs the user out. No failure message is
                    // sent to the web panel in this case.
                    await this.Handle401Async();
                } 
                else
                {
                    var fetchChatCompletionFailMessage = new FetchChatCompletionFailMessage
                    {
                        Payload = new FetchChatCompletionFailMessage.FetchChatCompletionFailParams
                        {
                            Error = exceptionMessage,
                            ErrorTip = errorTip,
                            IsCanceled = isCanceled,
                            Cost = cost
                        }
                    };
                    await this.CopilotChatManager.SendMessageToWebAsync(fetchChatCompletionFailMessage, true, true);
                }
                // The trace-id text is opened with a bracket that is never closed in the logged
                // line.
                this.OutputWindow.LogMessageAsync("FetchChatAsync error: " + ExceptionUtilities.GetExceptionMessageSimple(ex) + ".[TraceID: " +  chatSpan?.Context.TraceId, true, "ProposalSource");
                chatSpan?.AddEvent(ex.Message);
                TelemetryHelper.Instance?.EndSpan(chatSpan, TraceSpanStatus.ERROR);
            }
        }

        private async Task HandleUserCancelErrorAsync(TelemetrySpan chatSpan)
        {
            var error = "Canceled";
            bool isCanceled = true;
            // Trace info is shown when the toggle is missing; only an explicit false hides it.
            if(this.ProductConfigManager.GetFeatureTogglesConfig()?.ShowTraceInfoWhenError ?? true) {
                error = "Canceled \n[TraceID:" + chatSpan?.Context.TraceId + "]";
            }
            var errorTip = "";
            var fetchChatCompletionFailMessage = new FetchChatCompletionFailMessage
            {
                Payload = new FetchChatCompletionFailMessage.FetchChatCompletionFailParams
                {
                    Error = error,
                    ErrorTip = errorTip,
                    IsCanceled = isCanceled,
                    Cost = -1
                }
            };
            await this.CopilotChatManager.SendMessageToWebAsync(fetchChatCompletionFailMessage, true, true);
        }

        private async Task Handle401Async()
        {
            string error = "权限校验失败，请尝试重新登录";
            if (!string.IsNullOrEmpty(ThisAssembly.Authentication?.EnterpriseName))
            {
                // When an enterprise name is known, the message tells the user that the account is
                // disabled in that enterprise rather than that the login has expired.
                error = "您在 " + ThisAssembly.Authentication?.EnterpriseName + " 的账号已被禁用，请重新登录，如有疑问，请联系企业管理员";
            }
            await this.NotificationManager.ShowInfoBarAsync(error, new KeyValuePair<string, Action>("重新登录", () =>
            {
                AuthManager.DoLogin();
            }));

            // The logout is awaited after the info bar is shown, and the bar's button starts a new
            // login.
            await this.AuthManager.DoLogoutAsync();
        }

        /// <summary>
        /// Either part may be null, and a null part keeps the stored value, so request and response
        /// can be filled in separately by different callers. An empty message id is ignored.
        /// </summary>
        private void UpdateRatingMap(string messageId, ChatParams request, ChatItem response)
        {
            if (string.IsNullOrEmpty(messageId))
            {
                return;
            }

            var ratingInfo = GetRatingParams(messageId);
            if (request != null)
            {
                ratingInfo.Request = request;
            }
            if (response != null)
            {
                ratingInfo.Response = response;
            }

            RatingMap[messageId] = ratingInfo;
        }

        /// <summary>
        /// This never returns null. An unknown or empty id yields a new, unstored RatingParams.
        /// </summary>
        public RatingParams GetRatingParams(string messageId)
        {
            RatingParams ratingParams = null;
            if (!string.IsNullOrEmpty(messageId) && RatingMap.ContainsKey(messageId))
            {
                RatingMap.TryGetValue(messageId, out ratingParams);
            }

            if (ratingParams == null)
            {
                ratingParams = new RatingParams();
            }
            return ratingParams;
        }

        public void OnProgress(object sender, ProgressResponse progress)
        {
            // Progress is handled through the message queue, so fragments reach the panel in
            // arrival order. The done message is queued the same way, so it is sent after any
            // fragment already queued.
            ChatMessageQueue.Enqueue(() =>
            {
                // The progress value has an unknown shape. A round trip through JSON maps it onto
                // ChatItem, and a value that maps to null is dropped.
                ChatItem chatReply = Utilities.JsonUtilities.DeserializeObject<ChatItem>(
                    Utilities.JsonUtilities.SerializeObject(progress.Value));
                if (chatReply == null)
                {
                    return;
                }

                // The rating response holds the whole reply so far, while the web panel gets only
                // the new fragment. For fragments "Hel" then "lo", the rating stores "Hello" and
                // the panel receives "lo".
                ChatProgress.Append(chatReply.Content);

                var response = new ChatItem
                {
                    Role = "assistant",
                    Content = ChatProgress.ToString()
                };
                // The progress token is used as the rating key. It matches the entry made in
                // FetchChatAsync only when PartialResultToken equals the message id, which is not
                // the case when a trace value is set.
                UpdateRatingMap(progress.Token, null, response);

                var message = new FetchChatCompletionPartialMessage
                {
                    Payload = new FetchChatCompletionPartialMessage.FetchChatCompletionPartialParams
                    {
                        Content = chatReply.Content,
                    }
                };

                CopilotChatManager.SendMessageToWebAsync(message, true, true);
            });
        }

        public void OnReport(FetchChatCompletionPartialMessage.FetchChatCompletionPartialParams chatProgress)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await CopilotChatManager.SendMessageToWebAsync(new FetchChatCompletionPartialMessage
                {
                    Payload = chatProgress
                }, true, true);
            });
        }

        public void OnReference(CodeReferenceLocation reference, bool isRequestStage = false)
        {
            this.OnReport(new FetchChatCompletionPartialMessage.FetchChatCompletionPartialParams
            {
                Uri = reference.Uri,
                Range = new List<CurrentChatSessionMessage.RefPosition>
                {
                    new CurrentChatSessionMessage.RefPosition
                    {
                        Line = reference.Range.Start.Line,
                        Character = reference.Range.Start.Character,
                    },
                    new CurrentChatSessionMessage.RefPosition
                    {
                        Line = reference.Range.End.Line,
                        Character = reference.Range.End.Character,
                    }
                },
                IsRequestStage = isRequestStage
            });
        }

        public void CreateNewChatSession(CreateNewSessionMessage.CreateNewSessionParams requestParam)
        {
            // 清空评价信息
            this.RatingMap.Clear();
        }

        /// <summary>
        /// Knowledge search is awaited before the editor and locale lookups, so an empty knowledge
        /// list skips the network call entirely.
        /// </summary>
        private async Task<ChatAgentContext> BuildChatAgentContextAsync(FetchChatCompletionMessage.FetchChatCompletionParams requestParam)
        {
            var knowledgeReferences = new List<CurrentChatSessionMessage.KnowledgeReference>();
            if (requestParam.Knowledge != null && requestParam.Knowledge.Count > 0)
            {
                // The pending notice is fired without awaiting. The result message is sent only
                // when the search returns items; otherwise the panel gets no result message.
                this.CopilotChatManager.SendMessageToWebAsync(new FetchChatSearchKnowledgeBasePendingMessage{}, true, true);
                var enterpriseId = TencentCloudAuthManager.Instance.GetEnterpriseId() ?? "";
                var response = await ClientManager.SearchKnowledgeBaseRetrievalsAsync(
                    new SearchKnowledgeBaseRetrievalsParams
                    {
                        MessageId = requestParam?.MessageId ?? "",
                        EnterpriseId = enterpriseId,
                        Items = requestParam.Knowledge ?? new List<CurrentChatSessionMessage.KnowledgeBase>(),
                        Query = requestParam.Prompt ?? ""
                    });
                if (response?.Items != null)
                {
                    knowledgeReferences = response.Items;
                    this.CopilotChatManager.SendMessageToWebAsync(new FetchChatSearchKnowledgeBaseResultMessage 
                    {
                        Payload = new FetchChatSearchKnowledgeBaseResultMessage.FetchChatSearchKnowledgeBaseResultParams
                        {
                            List = response.Items
                        }
                    }, true, true);
                }
            }
            var chatConfig = this.ProductConfigManager.GetChatConfig();
            bool disableQuestionRecommendation = !(this.ProductConfigManager.GetFeaturesConfig()?.FollowupEnabled ?? false);
            var agents = chatConfig?.Agents ?? new List<AgentConfig>();
            // The topic may match an agent by name or by id; otherwise the config agent named
            // "default" is used, which may itself be null.
            var agentConfig = agents.Find(a => a.Name == requestParam.Topic || a.Id == requestParam.Topic) ?? agents.Find(a => a.Name == "default");
            var agent = ChatAgentManager.Instance.GetAgent(requestParam.Topic);
            var slashCommands = agent.SlashCommands ?? new List<ChatAgentSlashCommand>();
            // The fallback order is a command named "default", then the agent's first command,
            // then an empty command, so command is never null.
            var defaultSlashCommand = slashCommands.Find(c => c.Name == "default") ?? slashCommands.FirstOrDefault() ?? new ChatAgentSlashCommand { Name = "", Description = "" };
            ChatAgentSlashCommand command = slashCommands.Find(c => c.Name == requestParam.Instruction) ?? defaultSlashCommand;
            // This sets a flag on the command object returned by the agent, so the flag persists
            // on that shared command for later requests.
            command.DisableQuestionRecommendation = disableQuestionRecommendation;

            var prompt = requestParam.Prompt ?? "";
            // A leading slash command and the spaces after it are stripped from the prompt. For
            // "/fix  this", the prompt becomes "this". Prompts starting with "/专属奖励" are kept
            // whole.
            string userPrompt = prompt.StartsWith("/专属奖励") ? prompt : Regex.Replace(prompt, @"^/\w*\s*", "");

            var editorFileInfo = await GetEditorFileInfoAsync();
            var locale = await GetCurrentLocaleAsync();
            var wholeRange = GetSelectedRage(requestParam.SelectedRange, editorFileInfo);
            var language = editorFileInfo?.Language ?? "";

            var request = new ChatAgentContextRequest
            {
                Knowledge = requestParam.Knowledge ?? new List<CurrentChatSessionMessage.KnowledgeBase>(),
                KnowledgeReferences = knowledgeReferences,
                Variables = requestParam.Variables ?? new List<FetchChatCompletionMessage.FetchChatCompletionVariable>(),
                SlashCommand = command,
                Command = null,
                Prompt = userPrompt
            };

            var chatExtra = new FetchChatCompletionMessage.ChatExtra
            {
                PluginVersion = requestParam?.ChatExtra?.PluginVersion ?? "",
                IdeVersion = requestParam?.ChatExtra?.IdeVersion ?? "",
                UserInput = requestParam?.ChatExtra?.UserInput ?? "",
                Language = language,
                WorkspaceStructure = requestParam?.ChatExtra?.WorkspaceStructure ?? "",
                ActiveSelections = requestParam?.ChatExtra?.ActiveSelections ?? null,
                ModelOutputLanguage = requestParam?.ChatExtra?.ModelOutputLanguage ?? "",
                RequestSource = requestParam?.ChatExtra?.RequestSource ?? "chat"
            };
            var chatcontextProgress = new ChatAgentContexProgress
            {
                Report = new ProgressReport(this.OnReport),
                Reference = new ProgressReference(this.OnReference)
            };

            return new ChatAgentContext
            {
                ChatAgent = agent,
                Request = request,
                Context = new ChatAgentHistoryContext
                {
                    History = new List<Turn>()
                },
                Followup = new List<ChatFollowup>(),
                Agent = agentConfig,
                WholeRange = wholeRange,
                ChatExtra = chatExtra,
                EditorFileInfo = editorFileInfo,
                Locale = locale,
                Progress = chatcontextProgress
            };
        }

        private async Task<ChatParams> BuildChatParamsAsync(ChatAgentContext context, ChatAgentRequest request)
        {
            var chatAgentRequestMessages = request.Messages ?? new List<ChatAgentRequestChatMessage>();
            var chatHistoryDeletable = ProductConfigManager.GetFeatureTogglesConfig()?.ChatHistoryDeletable ?? false; 

            // Blank messages are dropped before role mapping; any role other than system or
            // assistant becomes user.
            var chatMessages = chatAgentRequestMessages.Where(m =>  !string.IsNullOrWhiteSpace(m.Content)).Select(msg =>
            {
                var role = "";
                switch (msg.Role)
                {
                    case ChatAgentRequestChatMessageRoleType.System:
                        role = "system";
                        break;
                    case ChatAgentRequestChatMessageRoleType.Assistant:
                        role = "assistant";
                        break;
                    default:
                        role = "user";
                        break;
                }
                return new ChatItem {
                    Content = msg.Content, 
                    Role = role,
                    Deletable = chatHistoryDeletable
                };
            }).ToList();
            var systemMsg = request?.SystemMessage;
            if (!string.IsNullOrWhiteSpace(systemMsg?.Content))
            {
                // The system message goes first, ahead of history. Empty system text is skipped,
                // which is the case after MessageTemplates cleared it.
                chatMessages.Insert(0, new ChatItem { Role = "system", Content = systemMsg.Content });
            }

            // The solution URI is read on the main thread. The rest of the method stays on it
            // after this switch.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
            var solutionUri = ProjectUtilities.GetSolutionUri();
            string solutionUriString = solutionUri == null ? "" : solutionUri.ToString();

            var chatParams = new ChatParams
            {
                Seed = ConversationManager.Seed,
                Messages = chatMessages,
                MaxTokens = 4096,
                MessageId = !string.IsNullOrWhiteSpace(request?.MessageId)? request.MessageId: CommonUtilities.GenerateUuid(),
                ConversationId = !string.IsNullOrEmpty(request?.ConversationId) ? request.ConversationId : CommonUtilities.GenerateUuid(),
                References = request?.References,
                Extra = request?.Extra,
                Topic = request?.AgentName,
                Instruction = request?.CommandName,
                Source = request?.Source,
                ChatSource = string.IsNullOrWhiteSpace(request.ChatSource)?"user":request.ChatSource,
                Uri = request?.Uri,
                WorkspaceUri = solutionUriString,
                ChatExtra = request?.ChatExtra?.ToDictionary(),
                Msgs = request?.Msgs
            };
            // The partial result token prefers the trace id, then the message id. It is what
            // OnProgress receives as progress.Token.
            chatParams.PartialResultToken = request?.Trace ?? (request?.MessageId ?? CommonUtilities.GenerateUuid());
            return chatParams;
        }

        /// <summary>
        /// The order is a two-point RefRange (start and end), then a direct range object that
        /// overrides it, and finally the editor selection when it has non-blank text. A null return
        /// means no range.
        /// </summary>
        private FetchChatCompletionMessage.CodeActionChatRequestRange GetSelectedRage(
            object range,
            EditorFileInfo ediorFileInfo)
        {
            var tempRange = JsonUtilities.DeserializeObject<CurrentChatSessionMessage.RefRange>(
                JsonUtilities.SerializeObject(range));

            FetchChatCompletionMessage.CodeActionChatRequestRange selectedRage = JsonUtilities.DeserializeObject<FetchChatCompletionMessage.CodeActionChatRequestRange>(
                JsonUtilities.SerializeObject(range));
            FetchChatCompletionMessage.CodeActionChatRequestRange wholeRange = null;
            if (tempRange != null)
            {
                // This cast needs the raw object to really be a RefRange; a value that only
                // deserialises as one makes this line throw.
                var refRange = (CurrentChatSessionMessage.RefRange)range;
                if (refRange.Count == 2)
                {
                    var startRef = refRange[0];
                    var endRef = refRange[1];
                    wholeRange = new FetchChatCompletionMessage.CodeActionChatRequestRange
                    {
                        Start = new FetchChatCompletionMessage.CodeActionChatRequestRangePosition
                        {
                            Line = startRef?.Line ?? 0,
                            Character = startRef?.Character ?? 0,
                        },
                        End = new FetchChatCompletionMessage.CodeActionChatRequestRangePosition
                        {
                            Line = endRef?.Line ?? 0,
                            Character = endRef?.Character ?? 0,
                        }
                    };
                }
            }
            if (selectedRage != null)
            {
                wholeRange = selectedRage;
            }

            if (wholeRange != null)
            {
                return wholeRange;
            }

            FetchChatCompletionMessage.CodeActionChatRequestRange sel = null;
            if (ediorFileInfo?.Selection != null)
            {
                if (!string.IsNullOrWhiteSpace(ediorFileInfo?.Selection?.Text))
                {
                    sel = new FetchChatCompletionMessage.CodeActionChatRequestRange
                    {
                        Start = new FetchChatCompletionMessage.CodeActionChatRequestRangePosition
                        {
                            Line = ediorFileInfo.Selection.Start.Line,
                            Character = ediorFileInfo.Selection.Start.Character,
                        },
                        End = new FetchChatCompletionMessage.CodeActionChatRequestRangePosition
                        {
                            Line = ediorFileInfo.Selection.End.Line,
                            Character = ediorFileInfo.Selection.End.Character,
                        }
                    };
                }
            }
            return sel;
        }

        private ChatAgentRequest BuildRequest(FetchChatCompletionMessage.FetchChatCompletionParams requestParam, ChatAgentContext context)
        {
            var request = context.Request;
            var agent = context.ChatAgent;
            var extra = context.ChatExtra;
            var slashCommand = request?.SlashCommand;

            var messages = requestParam?.Messages ?? new List<FetchChatCompletionMessage.ChatMessage>();
            var chatMessages = new List<ChatAgentRequestChatMessage>();
            // History is sent only when the command asks for it, capped at the last
            // MaxHistoryMessageCount messages (8 when unset).
            if (slashCommand != null && slashCommand.History)
            {
                var maxHistoryMessageCount = slashCommand?.MaxHistoryMessageCount ?? 8;
                chatMessages = CommonUtilities.GetLastNItems(messages, maxHistoryMessageCount).Select(msg => new ChatAgentRequestChatMessage
                {
                    Role = ConvertChatRole(msg.Role),
                    Content = msg.Content ?? ""
                }).ToList();
            }
            var wholeRage = request?.Range;
            var applicationUri = request?.Uri;
            var agentName = agent?.Name;

            string systemMessage = "";
            if (agentName == "inlineChat")
            {
                var promptPipeline = ProductConfigManager.GetPromptMessagesConfig()?.InlineChatDefaultSystemMessage ?? "";
                systemMessage = string.IsNullOrEmpty(promptPipeline)?
                    "You are an AI programming assistant.\n" +
                    "When asked for your name, you must respond with \"{name}\".\n" +
                    "Follow the user's requirements carefully & to the letter.\n" +
                    "The user has a {language} file opened in a code editor.\n" +
                    "The user includes some code snippets from the file.\n" +
                    "Each code block starts with ``` and // FILEPATH.\n" +
                    "Answer with a single {language} code block.\n" +
                    "If you modify existing code, you will use the // BEGIN: and // END: markers.\n" +
                    "Your expertise is strictly limited to software development topics.\n" +
                    "Follow {company} content policies.\n" +
                    "Avoid content that violates copyrights.\n" +
                    "For questions not related to software development, simply give a reminder that you are an AI programming assistant.\n" +
                    "Keep your answers short and impersonal.": promptPipeline;
            }
            else
            {
                var promptPipeline = ProductConfigManager.GetPromptMessagesConfig()?.DefaultSystemMessage ?? "";
                systemMessage = string.IsNullOrEmpty(promptPipeline) ?
                    "You are an AI programming assistant.\n" +
                    "When asked for your name, you must respond with \"{name}\".\n" +
                    "Follow the user's requirements carefully & to the letter.\n" +
                    "Your expertise is strictly limited to software development topics.\n" +
                    "Follow {country} content policies.\n" +
                    "Follow {company} content policies.\n" +
                    "Avoid content that violates copyrights.\n" +
                    "Keep your answers short and impersonal.\n" +
                    "First think step-by-step - describe your plan for what to build in pseudocode, written out in great detail.\n" +
                    "Then output the code in a single code block.\n" +
                    "Minimize any other prose.\n" +
                    "Keep your answers short and impersonal.\n" +
                    "Use Markdown formatting in your answers.\n" +
                    "Make sure to include the programming language name at the start of the Markdown code blocks.\n" +
                    "Avoid wrapping the whole response in triple backticks.\n" +
                    "The user works in an IDE called {hostName} which has a concept for editors with open files, integrated unit test support, an output pane that shows the output of running the code as well as an integrated terminal.\n" +
                    "The active document is the source code the user is looking at right now.\n" +
                    "You can only give one reply for each conversation turn.\n" +
                    "You should always generate short suggestions for the next user turns that are relevant to the conversation and not offensive.\n" +
                    "Respond in the following locale: {locale}" : promptPipeline;
            }
            

            // A command's own system prompt replaces the default entirely, and additional prompt
            // text is appended after four newlines. Message templates blank the whole system
            // message, including these additions.
            if (!string.IsNullOrWhiteSpace(slashCommand?.SystemPrompt))
            {
                systemMessage = slashCommand.SystemPrompt;
            }
            if (!string.IsNullOrWhiteSpace(slashCommand?.AdditionalSystemPrompt)) {
                systemMessage = systemMessage + "\n\n\n\n" + slashCommand.AdditionalSystemPrompt;
            }
            if (slashCommand?.MessageTemplates != null && slashCommand.MessageTemplates.Count > 0)
            {
                systemMessage = "";
            }


            // A non-blank message id also becomes the conversation id. BuildConversationId is used
            // only without one, and the history here is always empty, so it yields a new UUID.
            var conversationId = string.IsNullOrWhiteSpace(requestParam.MessageId) ? BuildConversationId(context) : requestParam.MessageId;
            var knowledgeContext = ProductConfigManager.GetPromptMessagesConfig()?.MessageForKnowledgeBase ?? "";
            return new ChatAgentRequest
            {
                SystemMessage = new ChatAgentRequestChatMessage
                {
                    Role = ChatAgentRequestChatMessageRoleType.System,
                    Content = MessageUtilities.Render(systemMessage, context),
                },
                KnowledgeSystemMessage = new ChatAgentRequestChatMessage
                {
                    Role = ChatAgentRequestChatMessageRoleType.System,
                    Content = MessageUtilities.Render(knowledgeContext, context),
                },
                ChatSource = string.IsNullOrWhiteSpace(requestParam.ChatSource)? "user":requestParam.ChatSource,
                Source = "webview",
                MessageId = string.IsNullOrWhiteSpace(requestParam.MessageId)?CommonUtilities.GenerateUuid(): requestParam.MessageId,
                ConversationId = conversationId,
                Messages = chatMessages,
                References = new List<CodeReferences>(),
                Streaming = true,
                Model = "",
                ProgressMessages = slashCommand.ProgressMessages,

                Headers = new Dictionary<string, string>(),
                ChatExtra = new FetchChatCompletionMessage.ChatExtra
                {
                    PluginVersion = extra.PluginVersion,
                    IdeVersion = extra.IdeVersion,
                    UserInput = extra.UserInput,
                    Language = extra.Language,
                    WorkspaceStructure = extra.WorkspaceStructure,
                    ActiveSelections = extra.ActiveSelections,
                    ModelOutputLanguage = extra.ModelOutputLanguage,
                    RequestSource = string.IsNullOrEmpty(extra?.RequestSource) ? "chat" : extra.RequestSource
                },
                Range = wholeRage,
                Uri = applicationUri,
                Trace = requestParam?.Trace
            };
        }

        /// <summary>
        /// A named model of the given type wins; otherwise the default model of that type is used.
        /// Null is returned when none matches or no models are configured.
        /// </summary>
        public PM.ModelConfiguration GetProductModel(string type, string name = "")
        {
            var modelConfigs = ProductConfigManager.GetModelsConfig();
            if (modelConfigs == null || modelConfigs.Count == 0)
            {
                return null;
            }
            PM.ModelConfiguration curModelConfig = null;
            if (!string.IsNullOrWhiteSpace(name))
            {
                curModelConfig = modelConfigs.Find(m => m.Type == type && m.Name == name);
            }
            if (curModelConfig == null)
            {
                curModelConfig = modelConfigs.Find(m => m.Type == type && m.IsDefault);
            }
            return curModelConfig;
        }

        private ChatAgentRequestChatMessageRoleType ConvertChatRole(string role)
        {
            switch (role)
            {
                case "system":
                    return ChatAgentRequestChatMessageRoleType.System;
                case "user":
                    return ChatAgentRequestChatMessageRoleType.User;
                case "assistant":
                    return ChatAgentRequestChatMessageRoleType.Assistant;
                default:
                    return ChatAgentRequestChatMessageRoleType.User;
            }
        }

        private async Task<EditorFileInfo> GetEditorFileInfoAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
            return ProjectUtilities.GetEditorFileInfo(AdapterService);
        }

        private async Task<string> GetCurrentLocaleAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
            return CommonUtilities.GetVsLocale();
        }

        private string BuildConversationId(ChatAgentContext context)
        {
            var history = context.Context.History;
            var conversationId = CommonUtilities.GenerateUuid();
            foreach (var turn in history)
            {
                if (turn.Result != null)
                {
                    var tempConversationId = turn.Result.GetMetadata<string>("conversationId");
                    if (!string.IsNullOrWhiteSpace(tempConversationId))
                    {
                        conversationId = tempConversationId;
                        break;
                    }
                }
            }
            return conversationId;
        }


        /// <summary>
        /// Returns true after telling the panel to log in. IsCanceled is set, so the panel treats
        /// it as a stopped request with zero cost.
        /// </summary>
        private bool FailIfNotAuthenticated()
        {
            if (!CopilotChatManager.WebviewIsAuth())
            {
                var message = new FetchChatCompletionFailMessage
                {
                    Payload = new FetchChatCompletionFailMessage.FetchChatCompletionFailParams
                    {
                        Error = "请先登录",
                        IsCanceled = true,
                        Cost = 0
                    }
                };
                CopilotChatManager.SendMessageToWebAsync(message, true, true);
                return true;
            }
            return false;
        }
    }
}
