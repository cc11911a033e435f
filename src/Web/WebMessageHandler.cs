using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json.Linq;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Auth.TencentCloudAuth;
using WelriFen.Extension.Auth.TencentCloudAuth.Model;
using WelriFen.Extension.Conversation;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Notifications;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web.Contracts;
using WelriFen.Extension.Web.MessageHandler;

namespace WelriFen.Extension.Web
{
    /// <summary>
    /// Takes each message the chat page posts and hands it to its handling: the built-in types
    /// here, any other command to the IWebMessageHandler exported under that contract name.
    /// </summary>
    internal class WebMessageHandler
    {
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly ICopilotOutputWindow OutputWindow;
        private readonly ILanguageClientManager ClientManager;
        private readonly INotificationManager NotificationManager;
        private readonly ConversationManager ConversationManager;

        /// <summary>
        /// Finds the IWebMessageHandler export for a command; null when there is none.
        /// </summary>
        internal Func<string, IWebMessageHandler> HandlerLookup = command =>
            CopilotPackage.GetComponentModel()?.DefaultExportProvider.GetExportedValueOrDefault<IWebMessageHandler>(command);

        public WebMessageHandler(ICopilotChatManager copilotChatManager, ICopilotOutputWindow outputWindow, ILanguageClientManager clientManager, IAuthenticationManager authManager, IProductionConfigurationManager productConfigManager, IMessageQueue chatMessageQueue, IVsEditorAdaptersFactoryService adapterService, IStatusManager statusManager, INotificationManager notificationManager)
        {
            CopilotChatManager = copilotChatManager;
            OutputWindow = outputWindow;
            ClientManager = clientManager;
            NotificationManager = notificationManager;
            ConversationManager = new ConversationManager(outputWindow, statusManager, productConfigManager, copilotChatManager, clientManager, adapterService, chatMessageQueue, authManager, notificationManager);
        }

        /// <summary>
        /// Chat progress from the language server, forwarded to the conversation.
        /// </summary>
        public void OnProgress(object sender, ProgressResponse progress)
        {
            ConversationManager.OnProgress(sender, progress);
        }

        /// <summary>
        /// The page may post an object or a JSON string; both arrive here as JSON.
        /// </summary>
        public void HandleWebMessage(string json)
        {
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(() => HandleWebMessageAsync(json));
        }

        internal async Task HandleWebMessageAsync(string json)
        {
            try
            {
                var token = JToken.Parse(json);
                var message = token.Type == JTokenType.String ? token.Value<string>() : json;
                var command = JsonUtilities.DeserializeObject<IDEWebCommand>(message)?.Command;
                if (string.IsNullOrEmpty(command))
                {
                    return;
                }

                if (command == ReadyMessage.CMD)
                {
                    await CopilotChatManager.OnViewReadyAsync();
                }
                else if (command == CancelMessage.CMD)
                {
                    var cancel = JsonUtilities.DeserializeObject<CancelMessage>(message);
                    ConversationManager.CancelMessage(cancel?.Payload?.TaskId ?? 0);
                }
                else if (command == ShowErrorMessage.CMD)
                {
                    var error = JsonUtilities.DeserializeObject<ShowErrorMessage>(message);
                    await NotificationManager.ShowMessageBoxAsync(Resources.CopilotResource.ProductShowName, error?.Payload?.Message ?? "");
                }
                else if (command == FetchChatCompletionMessage.CMD)
                {
                    var request = JsonUtilities.DeserializeObject<FetchChatCompletionMessage>(message);
                    if (request?.Payload != null)
                    {
                        await ConversationManager.FetchChatAsync(request.Payload);
                    }
                }
                else if (command == CreateNewSessionMessage.CMD)
                {
                    var session = JsonUtilities.DeserializeObject<CreateNewSessionMessage>(message);
                    ConversationManager.CreateNewChatSession(session?.Payload);
                }
                else if (command == ChatRatingMessage.CMD)
                {
                    var rating = JsonUtilities.DeserializeObject<ChatRatingMessage>(message)?.Payload;
                    if (rating != null)
                    {
                        var ratingParams = ConversationManager.GetRatingParams(rating.MessageId);
                        ratingParams.Score = rating.Score;
                        ratingParams.MessageId ??= rating.MessageId;
                        ratingParams.ConversationId ??= rating.ConversationId;
                        await ClientManager.RatingAsync(ratingParams);
                    }
                }
                else if (command == LogMessage.CMD)
                {
                    var log = JsonUtilities.DeserializeObject<LogMessage>(message);
                    await OutputWindow.LogMessageAsync(log?.Payload?.Content ?? "", true, "WebView");
                }
                else if (command == "telralio/login-to-enterprise")
                {
                    var account = JsonUtilities.DeserializeObject<IDEWebMessage<AccountInfo>>(message)?.Payload;
                    if (account != null)
                    {
                        await TencentCloudAuthManager.Instance.LoginToEnterpriseAsync(account);
                    }
                }
                else if (command == "telralio/switch-login-type")
                {
                    var loginType = JsonUtilities.DeserializeObject<IDEWebMessage<Dictionary<string, string>>>(message)?.Payload;
                    if (loginType != null)
                    {
                        loginType.TryGetValue("from", out var from);
                        loginType.TryGetValue("to", out var to);
                        await TencentCloudAuthManager.Instance.SwitchLoginTypeAsync(from, to);
                    }
                }
                else if (command == CancelSwitchEnterpriseMessage.CMD)
                {
                    CopilotChatManager.SetSwitchingEnterprise(false);
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    CopilotChatManager.Navigate();
                }
                else
                {
                    var handler = HandlerLookup(command);
                    if (handler == null)
                    {
                        await OutputWindow.LogMessageAsync($"No handler for web message {command}", true, nameof(WebMessageHandler));
                        return;
                    }
                    await handler.HandleMessageAsync(message);
                }
            }
            catch (Exception ex)
            {
                await OutputWindow.LogMessageAsync("Handle web message error: " + ex.GetExceptionMessageSimple(), true, nameof(WebMessageHandler));
            }
        }
    }
}
