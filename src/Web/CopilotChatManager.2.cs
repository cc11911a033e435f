using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using WelriFen.Extension.Auth.TencentCloudAuth;
using WelriFen.Extension.Auth.TencentCloudAuth.Model;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Commands;
using WelriFen.Extension.Contracts.Editor;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.ExternalComponent;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Notifications;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web.Contracts;
using WelriFen.Extension.Web.Models;
using WelriFen.Resources;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Thickness = System.Windows.Thickness;
using Visibility = System.Windows.Visibility;

namespace WelriFen.Extension.Web
{
    [Export(typeof(ICopilotChatManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class CopilotChatManager : ICopilotChatManager
    {
        private const string WebviewVirtualHost = "chat.welrifen.webview";
        private const string ChatEntry = "chat.html";
        private const string LoginEntry = "login.html";
        public bool IsInitialized { get; private set; }
        public bool IsAuth { get; private set; }
        private bool m_authFromLocalCompleted = false;
        private bool m_productConfigLoadCompleted = false;
        private bool m_webviewInited = false;
        private int m_themeStatus = 0;

        internal readonly ICopilotOutputWindow OutputWindow;

        internal readonly ILanguageClientManager ClientManager;

        internal readonly IMessageEvents MessageEvents;

        internal readonly IAuthenticationManager AuthManager;
        private readonly IProductionConfigurationManager ProductionConfigurationManager;
        private readonly IStatusManager StatusManager;
        private readonly INotificationManager NotificationManager;
        private readonly IMessageQueue ChatMessageQueue;

        private WebMessageHandler m_messageHandler = null;
        public bool switchingEnterprise = false;
        internal string GenResourceRoot => Path.Combine(GetFolder(), "Resources", "webview");

        internal string StaticResourceRoot => Path.Combine(GetFolder(), "Resources", "webview-static");

        private readonly IVsEditorAdaptersFactoryService AdapterService;
        private readonly WebView2 WebView;
        private ChatWithAction m_chatAction = null;

        [ImportingConstructor]
        internal CopilotChatManager(ILanguageClientManager clientManager,
            IAuthenticationManager authManager, ICopilotOutputWindow copilotOutputWindow,
            IMessageEvents copilotMessageEvents, IProductionConfigurationManager productionConfigurationManager,
            IMessageQueue chatMessageQueue, IStatusManager statusManager,
            IVsEditorAdaptersFactoryService adapterService, INotificationManager notificationManager)
        {
            ClientManager = clientManager;
            OutputWindow = copilotOutputWindow;
            MessageEvents = copilotMessageEvents;
            ProductionConfigurationManager = productionConfigurationManager;


            AuthManager = authManager;

            StatusManager = statusManager;
            AdapterService = adapterService;
            ChatMessageQueue = chatMessageQueue;
            NotificationManager = notificationManager;

            WebView = new()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0),
                Visibility = Visibility.Hidden
            };

            this.WebView.Initialized += this.BrowserInitialized;
            this.WebView.WebMessageReceived += this.CoreWebMessageReceived;
            this.WebView.NavigationStarting += this.BrowserNavigationStarting;


            authManager.AuthenticationStatusChange += this.OnAuthChange;
            this.AuthManager.AuthenticationFromLocalCompleted += this.OnAuthenticationFromLocalCompleted;
            this.ProductionConfigurationManager.ProductConfigLoadCompleted += this.OnProductConfigLoadCompleted;
            clientManager.DidClientInitialized += this.DidClientInitialized;
            clientManager.BeforeAgentRestart += this.BeforeAgentRestart;

            this.MessageEvents.OnFontChange += this.SetFont;
            this.MessageEvents.OnThemeChange += this.OnThemeChange;

            StatusManager = statusManager;
        }

        private void DidClientInitialized(object sender, EventArgs e)
        {
            m_messageHandler = new(this, OutputWindow, ClientManager, AuthManager, ProductionConfigurationManager,
                ChatMessageQueue, AdapterService, StatusManager, NotificationManager);
            // The handler is recreated on each client initialization, and BeforeAgentRestart
            // unsubscribes the previous one, so progress events are never delivered twice.
            ClientManager.GetClient().OnProgressHandler += m_messageHandler.OnProgress;
        }

        private void BeforeAgentRestart(object sender, EventArgs e)
        {
            // An agent restart clears auth and config readiness. Navigate then stays blocked until
            // both completion events fire again.
            IsAuth = false;
            m_authFromLocalCompleted = false;
            m_productConfigLoadCompleted = false;
            if (m_messageHandler != null)
            {
                ClientManager.GetClient().OnProgressHandler -= m_messageHandler.OnProgress;
                m_messageHandler = null;
            }

        }

        private void BrowserInitialized(object sender, EventArgs e)
        {
            OutputWindow.LogMessageAsync("begin to load page...", true, "CopilotChatManager");
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await this.InitializeWebView2CoreAsync();
                WebView.Visibility = Visibility.Visible;
                // The filter pattern has to match WebviewVirtualHost. If they differ,
                // WebResourceRequested never fires and the page cannot load.
                WebView.CoreWebView2.AddWebResourceRequestedFilter("https://chat.welrifen.webview/*", Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All);
                // The resource handler is attached before m_webviewInited is set and Navigate
                // runs, so the first page request is already served locally.
                WebView.CoreWebView2.WebResourceRequested += this.WebResourceRequested;
                m_webviewInited = true;
                this.Navigate();
                WebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            });
        }

        private void OnAuthenticationFromLocalCompleted(object sender, bool isCompleted)
        {
            m_authFromLocalCompleted = isCompleted;
            this.Navigate();
        }

        private void OnProductConfigLoadCompleted(object sender, bool isCompleted)
        {
            m_productConfigLoadCompleted = isCompleted;
            this.Navigate();
        }

        private string GetCurrrentEntry()
        {
            // The login page is shown when multiple auth is configured and the user is not signed
            // in, or while switching enterprise; in every other case the chat page is shown.
            if ((this.ProductionConfigurationManager.IsMultipleAuth() && !IsAuth) || switchingEnterprise)
            {
                return LoginEntry;
            }
            return ChatEntry;
        }

        public void Navigate()
        {
            // Navigation waits for three independent events: product config loaded, local auth
            // finished and the core browser ready. Each handler calls Navigate, so whichever
            // arrives last triggers the page load, and earlier calls return here without effect.
            if (!m_productConfigLoadCompleted || !m_authFromLocalCompleted || !m_webviewInited)
            {
                return;
            }
            // A new page starts unstyled, so the cached theme state is reset to 0; otherwise
            // OnThemeChange would treat the current theme as already applied and skip it on the
            // fresh page.
            m_themeStatus = 0;
            // IsInitialized stays false until the page reports ready through OnViewReadyAsync;
            // theme changes, auth pushes and chat actions are held back or dropped until then.
            IsInitialized = false;
            WebView.CoreWebView2.Navigate($"https://{WebviewVirtualHost}/{this.GetCurrrentEntry()}");
        }

        private void WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // The deferral is completed on every path, including requests for other hosts, so
            // WebView2 never waits on a request this handler ignores.
            var deferral = e.GetDeferral();
            // Only requests for the virtual host are answered from disk. Other hosts get no
            // Response here and are handled by the browser's normal loading.
            if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri) && WebviewVirtualHost.Equals(uri.Authority))
            {
                // The leading slash is dropped so Path.Combine treats the path as relative. For
                // example, "/css/app.css" becomes "css\app.css" under the chosen root.
                var relativePath = uri.AbsolutePath.Substring(1).Replace('/', Path.DirectorySeparatorChar);
                var mime = Contracts.WebviewMimeType.GetMimeType(uri.AbsolutePath);
                // A query containing "static" is served from the webview-static folder and
                // anything else from the generated webview folder. The style link added in
                // OnViewReadyAsync depends on this through its "?static" suffix.
                var fullPath = uri.Query.Contains("static") ? Path.Combine(this.StaticResourceRoot, relativePath) : Path.Combine(this.GenResourceRoot, relativePath);
                if (File.Exists(fullPath))
                {
                    Stream content = null;
                    try
                    {
                        var htmlPage = uri.AbsolutePath.Substring(1);
                        // Only the two entry pages are read as text so settings can be injected
                        // before they are served; all other files are streamed from disk
                        // unchanged.
                        if (ChatEntry.Equals(htmlPage))
                        {
                            var script = File.ReadAllText(fullPath);
                            script = this.InjectChatScript(script);
                            content = new MemoryStream(Encoding.UTF8.GetBytes(script));
                        }
                        else if (LoginEntry.Equals(htmlPage))
                        {
                            var script = File.ReadAllText(fullPath);
                            script = this.InjectLoginScript(script);
                            content = new MemoryStream(Encoding.UTF8.GetBytes(script));
                        }
                        else
                        {
                            content = new FileStream(fullPath, FileMode.Open, FileAccess.Read);
                        }

                        // The Content-Type header is set separately from the empty header string
                        // passed here, so the MIME type is always taken from the request path.
                        e.Response = this.WebView.CoreWebView2.Environment.CreateWebResourceResponse(content, 200, "OK", string.Empty);
                        e.Response.Headers.AppendHeader("Content-Type", mime);
                    }
                    catch (Exception ex)
                    {
                        OutputWindow.LogMessageAsync(string.Format("Resource {0} load failed. Reason: {1}", uri, ExceptionUtilities.GetExceptionMessageSimple(ex)), true, "CopilotChatManager");
                        // A read or injection failure is answered with a 404, the same as a
                        // missing file, so the page sees a failed load and the deferral can still
                        // complete.
                        e.Response = this.WebView.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", string.Empty);
                        e.Response.Headers.AppendHeader("Content-Type", mime);
                    }
                }
                else
                {
                    OutputWindow.LogMessageAsync(string.Format("Resource {0} not found.", uri), true, "CopilotChatManager");
                    e.Response = this.WebView.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", string.Empty);
                    e.Response.Headers.AppendHeader("Content-Type", mime);
                }
            }

            deferral.Complete();
        }

        private async Task InitializeWebView2CoreAsync()
        {
            // The browser user data folder is kept under local app data. The folder is created
            // first because CreateAsync is given an explicit path.
            string s = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                CopilotResource.WebviewDataFolder, "Webview2_Data");
            System.IO.Directory.CreateDirectory(s);
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, s, null);
            await this.WebView.EnsureCoreWebView2Async(environment);
        }

        private void BrowserNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Links that are not absolute, not http(s), or pointing at the virtual host keep
            // loading in the panel. Every other http(s) link is cancelled and opened in the system
            // browser.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uriResult) || !uriResult.Scheme.ToLower().StartsWith("http") || WebviewVirtualHost.Equals(uriResult.Authority))
            {
                return;
            }
            e.Cancel = true;
            VsShellUtilities.OpenBrowser(e.Uri);
        }

        private string InjectChatScript(string htmlContent)
        {
            try
            {
                var chatTranslations = new InjectTranslations
                {
                    AssistantName = CopilotResource.ChatTranslations_AssistantName,
                    Publisher = CopilotResource.ChatTranslations_Publisher,
                    WelcomeMessage = CopilotResource.ChatTranslations_WelcomeMessage.Replace("url",
                        ProductionConfigurationManager.GetLinksConfig()?.IssueFeedback ?? ""),
                    Welcome = CopilotResource.ChatTranslations_Welcome,
                    Context = CopilotResource.ChatTranslations_Context,
                    Login = CopilotResource.ChatTranslations_Login,
                    Feedback = CopilotResource.ChatTranslations_Feedback,
                    Telraliohelper = CopilotResource.ChatTranslations_Telraliohelper,
                    HelpDocument = CopilotResource.ChatTranslations_HelpDocument,
                    ChatInputPlaceholder = CopilotResource.ChatInputPlaceHolder
                };
                List<string> chatHeaders = [
                    "window.platform = 'Visual Studio';",
                    $"window.proxyHost = '{ProductionConfigurationManager.GetRuntimeEndpoint()}';",
                    "window.chatWebviewCodeReviewEnabled = false;"
                ];
                chatHeaders.Add("window.chatWebviewUnitTestEnabled = "
                    + CommonUtilities.Bool2String(ProductionConfigurationManager.GetFeaturesConfig()?.UnitTestGenerateEnabled ?? false) + ";");
                chatHeaders.Add("window.translations = " +
                                JsonUtilities.SerializeObject(chatTranslations, false) + ";");
                chatHeaders.Add("window.chatWebviewWatermark = " +
                                CommonUtilities.Bool2String(ProductionConfigurationManager.GetFeaturesConfig()?.ChatWebviewWatermark ?? false) + ";");
                chatHeaders.Add("window.knowledgeBaseEnable = " +
                                CommonUtilities.Bool2String(ProductionConfigurationManager
                                .GetFeaturesConfig()
                                ?.KnowledgeBase ?? false) + ";");
                // This toggle defaults to true when the toggle config is missing, unlike the other
                // flags, which default to false.
                chatHeaders.Add("window.enableLoginInChat = " +
                                CommonUtilities.Bool2String(ProductionConfigurationManager
                                .GetFeatureTogglesConfig()
                                ?.EnableLoginInChat ?? true) + ";");
                chatHeaders.Add("window.enableLoginInChatV2 = " +
                                CommonUtilities.Bool2String(ProductionConfigurationManager
                                .GetFeatureTogglesConfig()
                                ?.EnableLoginInChatV2 ?? false) + ";");
                chatHeaders.Add("window.feedbackEnabled = false;");
                // The initial login state is fixed when the page is served; later changes reach
                // the page through BeginAuthAsync or OnAuthChange.
                chatHeaders.Add($"window.initLoggedIn = {CommonUtilities.Bool2String(IsAuth)};");
                chatHeaders.Add("window.enableShowChatHistory = false;");

                chatHeaders.Add("window.applyCodeEnabled = false;");
                chatHeaders.Add("window.disableInsertCode = true;");
                chatHeaders.Add("window.disableInsertNewFile = true;");
                chatHeaders.Add("window.disableSaveLocal = true;");
                chatHeaders.Add("window.disableIntoTerminal = true;");

                string script = "<script>" + string.Join("\n",
                    chatHeaders.ToArray()) + "</script>";
                // The settings script is inserted right after the first "<head>" so the window
                // globals exist before any page script runs. If the page has no literal "<head>"
                // tag, nothing is injected.
                return htmlContent.Replace("<head>", "<head>" + script);
            }
            catch (Exception e)
            {
                OutputWindow.LogMessageAsync("InjectChatScript error：" +
                                             ExceptionUtilities.GetExceptionMessageSimple(e), true, "CopilotChatManager");
                // If injection fails, the page is served without injected settings instead of
                // failing to load.
                return htmlContent;
            }
        }

        private string InjectLoginScript(string htmlContent)
        {
            try
            {
                List<AuthenticationConfiguration> subtypes = new();
                var auth = ProductionConfigurationManager.GetAuthenticationConfig();
                // In multiple-auth mode the page gets one copy of the auth config per subtype,
                // each differing only in Type. A JSON round trip produces each copy, so changing
                // one does not affect auth or the other copies.
                if (auth?.Type == "multiple")
                {
                    if (auth?.Attributes?.Subtypes != null && auth.Attributes.Subtypes.Count > 0)
                    {
                        subtypes.AddRange(auth.Attributes.Subtypes.Select(subType =>
                        {
                            var subTypeItem = JsonUtilities.DeserializeObject<AuthenticationConfiguration>(
                                JsonUtilities.SerializeObject(auth, false));
                            subTypeItem.Type = subType;
                            return subTypeItem;
                        }).ToList());
                    }
                    else
                    {
                        var subTypeItem =
                            JsonUtilities.DeserializeObject<AuthenticationConfiguration>(
                                JsonUtilities.SerializeObject(auth, false));
                        subTypeItem.Type = "wechat";
                        subtypes.Add(subTypeItem);
                    }
                }

                List<string> chatHeaders = [
                    "window.platform = 'Visual Studio';",
                    "window.platform = 'vs';",
                    $"window.termsOfService = '{ProductionConfigurationManager.GetLinksConfig()?.TermsOfService}';",
                    $"window.privacyPolicy = '{ProductionConfigurationManager.GetLinksConfig()?.PrivacyPolicy}';",
                    $"window.switchingEnterprise = {CommonUtilities.Bool2String(switchingEnterprise)};",
                    $"window.subtypes = {JsonUtilities.SerializeObject(subtypes, false)};",
                ];
                string script = "<script>" + string.Join("\n", chatHeaders.ToArray()) + "</script>";
                return htmlContent.Replace("<head>", "<head>" + script);
            }
            catch (Exception e)
            {
                OutputWindow.LogMessageAsync("InjectLoginScript error：" +
                                             ExceptionUtilities.GetExceptionMessageSimple(e), true, "CopilotChatManager");
                return htmlContent;
            }
        }

        private void CoreWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {

            // WebView2 raises this event on the UI thread. Messages arriving before the language
            // client has initialized, or after a restart, are dropped because m_messageHandler is
            // null.
            ThreadHelper.ThrowIfNotOnUIThread("CoreWebMessageReceived");
            string message = e.WebMessageAsJson;
            m_messageHandler?.HandleWebMessage(message);
        }
        public string GetFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public async Task<bool> SendMessageToWebAsync(object obj, bool isjson, bool ignoreNullValue = true)
        {
            try
            {
                var sendJson = JsonUtilities.SerializeObject(obj, ignoreNullValue);
                // Serialization runs on the calling thread; only posting to the browser requires
                // the UI thread.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // Returns false when the browser core is not created yet, so callers can tell the
                // message was not delivered.
                if (this.WebView?.CoreWebView2 == null)
                {
                    return false;
                }
                if (isjson)
                {
                    this.WebView.CoreWebView2.PostWebMessageAsJson(sendJson);
                }
                else
                {
                    this.WebView.CoreWebView2.PostWebMessageAsString(sendJson);
                }
            }
            catch (Exception e)
            {
                OutputWindow.LogMessageAsync("Send message to webview error: " +
                                             ExceptionUtilities.GetExceptionMessageSimple(e), true, "CopilotChatManager");
                return false;
            }

            return true;
        }

        internal async Task<bool> InjectStyleAsync(string uri)
        {
            if (this.WebView?.CoreWebView2 == null)
            {
                return false;
            }

            try
            {
                string script = string.Join("",
                    "var styleLink = document.createElement('link');",
                    "styleLink.setAttribute('rel', 'stylesheet');",
                    "styleLink.setAttribute('type', 'text/css');",
                    $"styleLink.setAttribute('href', '{uri}');",
                    "document.head.appendChild(styleLink);");
                await this.WebView.CoreWebView2.ExecuteScriptAsync(script);
                return true;
            }
            catch (Exception e)
            {
                OutputWindow.LogMessageAsync("InjectStyleAsync error: " +
                                             ExceptionUtilities.GetExceptionMessageSimple(e), true, "");
                return false;
            }
        }

        public async Task<bool> ExecuteScriptAsync(string script)
        {
            if (this.WebView?.CoreWebView2 == null)
            {
                return false;
            }

            try
            {
                await this.WebView.CoreWebView2.ExecuteScriptAsync(script);
                return true;
            }
            catch (Exception e)
            {
                OutputWindow.LogMessageAsync("ExecuteScript error: " + ExceptionUtilities.GetExceptionMessageSimple(e), true, "CopilotChatManager");
            }

            return false;
        }

        public async Task BeginAuthAsync()
        {
            if (!IsInitialized)
            {
                return;
            }

            // 重新拿一次
            var authContext = await this.AuthManager.GetCurrentSessionAsync();

            var user = CopilotResource.ChatMessage_DefaultUser;
            var token = "";
            var isAuthed = authContext != null && this.AuthManager.IsAuthenticated;
            // The array always has one element; it is null unless the vulnerability-check command
            // is enabled.
            string[] permissions = new string[1];
            if (this.ProductionConfigurationManager.GetFeaturesConfig()?.ChatCheckVulnCommandEnabled ?? false)
            {
                permissions[0] = "chat:/check-vulnerabilities";
            }
            if (isAuthed)
            {
                user = authContext.Username;
                token = authContext.GetAccessTokenString();
            }

            var authMessage = new WebviewAuthMessage()
            {
                Payload = new()
                {
                    User = user,
                    Token = token,
                    Permissions = permissions
                }
            };

            var writeResult = await this.SendMessageToWebAsync(authMessage, true);

            // 登录成功才更改状态
            if (isAuthed)
            {
                IsAuth = writeResult;
                if (IsAuth)
                {
                    OutputWindow.LogMessageAsync("chat login success", true, "CopilotChatManager");
                }
            }
        }
        private void OnThemeChange(object sender, bool isDark)
        {
            // m_themeStatus 1 means dark is applied and 2 means light; 0 after navigation forces
            // the next call to apply. A theme that is already applied is skipped.
            if ((isDark && m_themeStatus == 1) || (!isDark && m_themeStatus == 2))
            {
                return;
            }
            if (IsInitialized)
            {
                // The status is recorded before the script result is known, so a failed script is
                // not retried for the same theme.
                m_themeStatus = isDark ? 1 : 2;
                this.ExecuteScriptAsync(isDark 
                ? "document.body.classList.remove('vscode-light');\ndocument.body.classList.toggle('vscode-dark');"
                : "document.body.classList.remove('vscode-dark');\ndocument.body.classList.toggle('vscode-light');" 
                );
            }
        }
        public void SetFont(object sender, int size)
        {
            var authMessage = new FontSizeMessage
            {
                Payload = new FontSizeMessage.FontSizeParams
                {
                    Size = size
                }
            };
            this.SendMessageToWebAsync(authMessage, true);
        }

        public async Task ChatWithActionAsync(ChatWithAction chatAction)
        {
            try
            {
                CopilotToolWindowCommand.ShowWindow();
                // Before the page is ready, only the latest action is kept; OnViewReadyAsync
                // replays it once the chat page loads. A later call replaces an earlier pending
                // one.
                if (!IsInitialized)
                {
                    m_chatAction = chatAction;
                    return;
                }
                if (chatAction == null)
                {
                    return;
                }
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
                EditorFileInfo editorFileInfo = this.AdapterService.GetEditorFileInfo();
                ChatCommandArgs chatCommandArgs = null;
                // Selection context is attached only when text is selected; otherwise the prompt
                // is sent without a file or range.
                if (editorFileInfo != null)
                {
                    if (!string.IsNullOrEmpty(editorFileInfo?.Selection?.Text))
                    {
                        chatCommandArgs = new()
                        {
                            LanguageId = editorFileInfo.Language,
                            Text = editorFileInfo.Selection.Text,
                            Range = new()
                            {
                                Start = new()
                                {
                                    Line = editorFileInfo.Selection.Start.Line,
                                    Character = editorFileInfo.Selection.Start.Character
                                },
                                End = new()
                                {
                                    Line = editorFileInfo.Selection.End.Line,
                                    Character = editorFileInfo.Selection.End.Character
                                }
                            },
                            Uri = editorFileInfo.Uri.ToString()
                        };
                    }
                }

                var createNewChatMessage = new CreateNewChatRequestMessage()
                {
                    Payload = new CreateNewChatRequestMessage.CreateNewChatRequestParam
                    {
                        Prompt = chatAction.Prompt,
                        Uri = chatCommandArgs?.Uri,
                        Args = chatCommandArgs,
                        ActionId = CommonUtilities.GenerateUuid(),
                        CodeActionType = chatAction.Type,
                        RequestSource = chatAction.Source,
                        Immediately = true
                    }
                };
                SendMessageToWebAsync(createNewChatMessage, true);
                // The pending action is cleared after sending, and on any error, so it is never
                // replayed twice.
                m_chatAction = null;
            }
            catch (Exception exp)
            {
                m_chatAction = null;
                OutputWindow.LogMessageAsync(ExceptionUtilities.GetExceptionMessageSimple(exp));
            }
        }

        private void OnAuthChange(object sender, bool isAuth)
        {
            this.IsAuth = isAuth;
            if (!IsInitialized)
            {
                return;
            }
            // In GF auth mode the page is told the new login state in place. Otherwise the page is
            // reloaded, because the entry page may switch between login and chat.
            if (this.ProductionConfigurationManager.IsGFAuth())
            {
                ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    try
                    {
                        ChatLoginStatusMessage xx = new ChatLoginStatusMessage()
                        {
                            Payload = isAuth
                        };
                        await SendMessageToWebAsync(xx, true);
                    }
                    catch (Exception e)
                    {
                        await OutputWindow.LogMessageAsync("OnAuthChange error: " + ExceptionUtilities.GetExceptionMessageSimple(e));
                    }
                });
            }
            else
            {
                this.Navigate();
            }
        }

        public Microsoft.Web.WebView2.Wpf.WebView2 GetWebView()
        {
            return WebView;
        }

        public bool IsLanguageServerRunning()
        {
            // This reports product config completion, which BeforeAgentRestart resets, rather than
            // asking the server process directly.
            return m_productConfigLoadCompleted;
        }

        public bool IsSwitchingEnterprise()
        {
            return switchingEnterprise;
        }

        public void SetSwitchingEnterprise(bool isSwitching)
        {
            switchingEnterprise = isSwitching;
        }

        public async Task OnViewReadyAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
            // Ready state is set on the UI thread before styling, theme and font are applied,
            // since those calls do nothing until IsInitialized is true.
            this.IsInitialized = true;
            await this.InjectStyleAsync(
                $"https://{WebviewVirtualHost}/visual-studio.css?static");
            // Passes the inverted light-theme flag as isDark, after Navigate reset m_themeStatus,
            // so the current theme is always applied to a new page.
            OnThemeChange(this, !WelriFen.Extension.Web.MessageEvents.UseLightTheme());
            SetFont(this, WelriFen.Extension.Web.MessageEvents.GetFontInfoSize());


            if (this.GetCurrrentEntry() == ChatEntry)
            {
                await this.BeginAuthAsync();
                if (m_chatAction != null && !string.IsNullOrEmpty(m_chatAction.Prompt))
                {
                    await ChatWithActionAsync(m_chatAction);
                }
            }
            else if (this.GetCurrrentEntry() == LoginEntry)
            {
                if (switchingEnterprise)
                {
                    CopilotToolWindowCommand.ShowWindow();
                    var session = await this.AuthManager.GetCurrentSessionAsync();
                    // If there is no account list, the method returns before
                    // SetSwitchingEnterprise(false), so the switching flag stays set.
                    var accounts = await TencentCloudAuthManager.Instance?.GetAccountListAsync();

                    if (accounts == null)
                    {
                        return;
                    }

                    // The switch notice is sent before the account list so the login page is
                    // already in switching mode when the accounts arrive.
                    await SendMessageToWebAsync(new SwitchEnterpriseMessage { Payload = null }, true);
                    await SendMessageToWebAsync(new LoginUpdateAccountListMessage
                    {
                        Payload = new()
                        {
                            Accounts = accounts,
                            Token = session.GetAccessTokenString()
                        }
                    }, true);
                }
                else
                {
                    await TencentCloudAuthManager.Instance.LoginAsync();
                }

                // The switching flag is cleared after the login page has been handled, so the next
                // navigation goes back to the normal entry choice.
                this.SetSwitchingEnterprise(false);
            }
        }

        public bool WebviewIsAuth()
        {
            return IsAuth;
        }

        public void Dispose()
        {
            this.WebView.Initialized -= this.BrowserInitialized;
            this.WebView.NavigationStarting -= this.BrowserNavigationStarting;
            // This assumes CoreWebView2 was created; it is only created after BrowserInitialized
            // has finished.
            this.WebView.CoreWebView2.WebResourceRequested -= this.WebResourceRequested;
            this.AuthManager.AuthenticationStatusChange -= this.OnAuthChange;
            this.AuthManager.AuthenticationFromLocalCompleted -= this.OnAuthenticationFromLocalCompleted;
            if (m_messageHandler != null)
            {
                ClientManager.GetClient().OnProgressHandler -= m_messageHandler.OnProgress;
            }
            ClientManager.DidClientInitialized -= this.DidClientInitialized;
            ClientManager.BeforeAgentRestart -= this.BeforeAgentRestart;
            this.WebView.Dispose();

            this.MessageEvents.OnFontChange -= this.SetFont;
            this.MessageEvents.OnThemeChange -= this.OnThemeChange;
        }
    }
}
