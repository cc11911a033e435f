/*
 * Hosts a WebView2 control that shows either a chat page or a login page, both served from local
 * resource folders under a virtual https host. Navigation waits for three readiness flags: local
 * authentication done, product configuration loaded and the WebView2 core created. Each of the
 * three events calls Navigate, and only the last one actually loads a page. Page requests are
 * answered from disk, and chat.html and login.html get a script of window globals inserted after
 * their head tag. After OnViewReadyAsync marks the page ready, the class pushes theme, font, login
 * state and any queued chat action to it. Messages from the page go to a WebMessageHandler that is
 * rebuilt each time the language client initializes.
 */
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Language.CodeLens;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Utilities;
using Microsoft.Web.WebView2.Core;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.BraceCompletion;
using Microsoft.VisualStudio.Text.Editor.OptionsExtensionMethods;
using Newtonsoft.Json;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Languages.Contracts;
using WelriFen.Resources;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.Web.WebView2.Wpf;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Commands;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web.Contracts;
using WelriFen.Extension.Web.Models;
using ThreadHelper = Microsoft.VisualStudio.Shell.ThreadHelper;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Extension.Notifications;
using WelriFen.Extension.Auth.TencentCloudAuth;
using Microsoft.CodeAnalysis;

namespace WelriFen.Extension.Web
{
    /// <summary>
    /// A MEF shared part, so everything that imports ICopilotChatManager from the same container
    /// gets this one instance and its single WebView.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(ICopilotChatManager))]
    internal class CopilotChatManager : ICopilotChatManager
    {
        /// <summary>
        /// Used as the file name under the resource root, as the exact request path that gets the
        /// chat script, and as the value compared against GetCurrentEntry in OnViewReadyAsync. All
        /// three must agree.
        /// </summary>
        private const string ChatEntry = "chat.html";

        /// <summary>
        /// Set by the local-authentication-completed event and cleared by BeforeAgentRestart.
        /// Navigate does nothing while it is false.
        /// </summary>
        private bool m_authFromLocalCompleted;
        /// <summary>
        /// Set by the product-config-loaded event and cleared by BeforeAgentRestart.
        /// IsLanguageServerRunning also returns it.
        /// </summary>
        private bool m_productConfigLoadCompleted;
        /// <summary>
        /// Set only after the WebView2 core and the resource filter are ready. Without this flag,
        /// Navigate would touch CoreWebView2 before it exists.
        /// </summary>
        private bool m_webviewInited;

        // 0: 未设置，1：暗色，2：浅色
        private int m_themeStatus;
        internal readonly ICopilotOutputWindow OutputWindowField;
        internal readonly ILanguageClientManager ClientManager;
        internal readonly IMessageEvents MessageEvents;
        internal readonly IAuthenticationManager AuthManager;
        private readonly IProductionConfigurationManager ProductionConfigurationManager;
        private readonly IStatusManager StatusManager;
        private readonly INotificationManager NotificationManager;

        /// <summary>
        /// Host name used for the resource filter, for navigation URLs, for matching incoming
        /// requests and for deciding in BrowserNavigationStarting which links stay inside the view.
        /// </summary>
        private readonly string WebviewVirtualHost = CopilotResource.WebviewVirtualHost;
        /// <summary>
        /// Only passed on to WebMessageHandler when the language client initializes.
        /// </summary>
        private readonly IMessageQueue ChatMessageQueue;

       
        /// <summary>
        /// 会话中转类
        /// </summary>
        private WebMessageHandler m_messageHandler;

        // 标记当前是否在切换企业
        public bool switchingEnterprise = false;

        /// <summary>
        /// Must match the login page file name, because WebResourceRequested compares request paths
        /// against it to inject the login script.
        /// </summary>
        private const string LoginEntry = "login.html";

        /// <summary>
        /// Navigate sets this to false for each new page, and OnViewReadyAsync sets it back to
        /// true. Theme scripts, BeginAuthAsync and ChatWithActionAsync all wait for it.
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Written by OnAuthChange and by BeginAuthAsync, and cleared by BeforeAgentRestart. It
        /// decides the login-or-chat choice and the injected initLoggedIn value.
        /// </summary>
        public bool IsAuth { get; private set; }

        /// <summary>
        /// Default root for served files. A request whose query contains "static" is read from
        /// StaticResourceRoot instead.
        /// </summary>
        internal string GenResourceRoot => Path.Combine(this.GetFolder(), "Resources", "webview");
        internal string StaticResourceRoot => Path.Combine(this.GetFolder(), "Resources", "webview-static");

        public ICopilotOutputWindow OutputWindow => this.OutputWindowField;

        /// <summary>
        /// 编辑器工厂
        /// </summary>
        private readonly IVsEditorAdaptersFactoryService AdapterService;

        /// <summary>
        /// WebView实例
        /// </summary>
        private readonly WebView2 WebView;

        /// <summary>
        /// 执行command前先保存正在进行的操作
        /// </summary>
        private ChatWithAction m_chatAction;

        /// <summary>
        /// Wires the control and service events but starts no work itself. Loading begins when the
        /// WebView raises Initialized.
        /// </summary>
        [ImportingConstructor]
        internal CopilotChatManager(
            ILanguageClientManager clientManager,
            IAuthenticationManager authManager,
            ICopilotOutputWindow copilotOutputWindow,
            IMessageEvents copilotMessageEvents, 
            IProductionConfigurationManager productionConfigurationManager,
            IMessageQueue chatMessageQueue,
            IStatusManager statusManager,
            IVsEditorAdaptersFactoryService adapterService,
            INotificationManager notificationManager
        )
        {
            this.ClientManager = clientManager;
            this.OutputWindowField = copilotOutputWindow;
            this.MessageEvents = copilotMessageEvents;
            this.ProductionConfigurationManager = productionConfigurationManager;
            this.AuthManager = authManager;
            this.StatusManager = statusManager;
            this.AdapterService = adapterService;
            this.ChatMessageQueue = chatMessageQueue;
            this.NotificationManager = notificationManager;

            // The control starts hidden and becomes visible only after InitializeWebView2CoreAsync
            // succeeds, so a failed runtime setup never shows a blank page.
            this.WebView = new WebView2()
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new System.Windows.Thickness(0),
                Visibility = Visibility.Hidden
            };
            // The Initialized event triggers core creation and, through it, the first call to
            // Navigate.
            this.WebView.Initialized += this.BrowserInitialized;
            this.WebView.WebMessageReceived += this.CoreWebMessageReceived;
            this.WebView.NavigationStarting += this.BrowserNavigationStarting;

            // The auth and product-config handlers set the readiness flags and call Navigate.
            // Whichever of the three events comes last triggers the actual navigation.
            this.AuthManager.AuthenticationStatusChange += OnAuthChange;
            this.AuthManager.AuthenticationFromLocalCompleted += OnAuthenticationFromLocalCompleted;
            this.ProductionConfigurationManager.ProductConfigLoadCompleted += OnProductConfigLoadCompleted;
            clientManager.DidClientInitialized += DidClientInitialized;
            clientManager.BeforeAgentRestart += BeforeAgentRestart;
            this.MessageEvents.OnFontChange += SetFont;
            this.MessageEvents.OnThemeChange += OnThemeChange;
        
            // 输出日志以确认构造函数是否执行完成
            OutputWindow.LogMessageAsync("CopilotChatManager constructor finished", true, nameof(CopilotChatManager));
        }

        /// <summary>
        /// Runs on every client initialization, including after an agent restart. Until it runs,
        /// messages posted by the page are dropped, because CoreWebMessageReceived skips a null
        /// handler.
        /// </summary>
        private void DidClientInitialized(object sender, EventArgs e)
        {
            m_messageHandler = new WebMessageHandler(this, this.OutputWindow, this.ClientManager, this.AuthManager, this.ProductionConfigurationManager, this.ChatMessageQueue, this.AdapterService, this.StatusManager, this.NotificationManager);
            this.ClientManager.GetClient().OnProgressHandler += m_messageHandler.OnProgress;
        }

        /// <summary>
        /// Clears the readiness flags so no page is loaded until the auth and config events fire
        /// again. It detaches the progress handler from the old client before dropping it, so the
        /// next DidClientInitialized starts with exactly one subscription.
        /// </summary>
        private void BeforeAgentRestart(object sender, EventArgs e)
        {
            this.IsAuth = false;
            this.m_authFromLocalCompleted = false;
            this.m_productConfigLoadCompleted = false;
            if (this.m_messageHandler != null)
            {
                this.ClientManager.GetClient().OnProgressHandler -= m_messageHandler.OnProgress;
                this.m_messageHandler = null;
            }
        }


        /// <summary>
        /// Runs as a fire-and-forget JoinableTask. Any failure during setup is only logged, and the
        /// view then stays hidden and never navigates.
        /// </summary>
        private void BrowserInitialized(object sender, EventArgs e)
        {
            OutputWindow.LogMessageAsync("BrowserInitialized event triggered", true, nameof(CopilotChatManager));
            OutputWindow.LogMessageAsync($"begin to load page...", true, nameof(CopilotChatManager));
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                OutputWindow.LogMessageAsync("WebView2 async initialization starting", true, nameof(CopilotChatManager));
                try
                {
                    await InitializeWebView2CoreAsync();
                    OutputWindow.LogMessageAsync("WebView2CoreAsync finished", true, nameof(CopilotChatManager));
                    this.WebView.Visibility = Visibility.Visible;

                    // The filter has to be registered before Navigate. Otherwise requests to the
                    // virtual host would not reach WebResourceRequested and the pages would fail
                    // to load.
                    this.WebView.CoreWebView2.AddWebResourceRequestedFilter($"https://{WebviewVirtualHost}/*",
                        CoreWebView2WebResourceContext.All);
                    this.WebView.CoreWebView2.WebResourceRequested += this.WebResourceRequested;

                    // The flag is set only after the filter and handler are in place. Navigate
                    // below then loads a page right away if auth and config have already finished.
                    m_webviewInited = true;
                    
                    Navigate();

                    this.WebView.CoreWebView2.Settings.AreDevToolsEnabled = true;
                }
                catch (Exception ex)
                {
                    OutputWindow.LogMessageAsync("BrowserInitialized error: " + ex.GetExceptionMessageSimple(), true, nameof(CopilotChatManager));
                }
            });

        }

        /// <summary>
        /// A false value also clears the flag, which blocks later navigations until a true value
        /// arrives.
        /// </summary>
        private  void OnAuthenticationFromLocalCompleted(object sender, bool isCompleted)
        {
            m_authFromLocalCompleted = isCompleted;
            Navigate();
        }

        private  void OnProductConfigLoadCompleted(object sender, bool isCompleted)
        {
            m_productConfigLoadCompleted = isCompleted;
            Navigate();
        }


        /// <summary>
        /// Worked cases: multiple-auth mode while not authenticated returns login.html;
        /// switchingEnterprise returns login.html even when authenticated; anything else returns
        /// chat.html.
        /// </summary>
        private string GetCurrentEntry()
        {
            // 多登录时如果调用的方式是 Chat 且未登录，则跳转到登录页面
            if( (ProductionConfigurationManager.IsMultipleAuth() && !IsAuth) || switchingEnterprise )
            {
                return LoginEntry;
            }

            return ChatEntry;
        }

        /// <summary>
        /// Resetting m_themeStatus to 0 makes the next OnThemeChange apply its script to the fresh
        /// page. IsInitialized stays false until OnViewReadyAsync runs for the new page.
        /// </summary>
        public void Navigate()
        {
            if( !m_productConfigLoadCompleted || !m_authFromLocalCompleted || !m_webviewInited)
            {
                return;
            }
          
            m_themeStatus = 0;
            IsInitialized = false;
            var entryPage = GetCurrentEntry();
            WebView.CoreWebView2.Navigate($"https://{WebviewVirtualHost}/{entryPage}");
        }


        /// <summary>
        /// The deferral lets the response be built before WebView2 continues the request. Requests
        /// to other hosts get no Response here and are left as they are.
        /// </summary>
        private void WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            var deferral = e.GetDeferral();
            if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri) && WebviewVirtualHost.Equals(uri.Authority))
            {
                // Example: a request for /js/app.js?v=1 gives AbsolutePath "/js/app.js". Dropping
                // the leading slash and swapping the separators gives a path relative to the
                // chosen root, with the query ignored.
                var relativePath = uri.AbsolutePath.Substring(1).Replace('/', Path.DirectorySeparatorChar);
                // The MIME type comes from the path without the query, so
                // "visual-studio.css?static" is still typed by its .css extension.
                var mimeType = WebviewMimeType.GetMimeType(uri.AbsolutePath);
                //模版配置文件存储在static目录下
                var filePath = uri.Query.Contains("static") ?
                    Path.Combine(StaticResourceRoot, relativePath)
                    :
                    Path.Combine(GenResourceRoot, relativePath);
                // A missing file gets a logged 404. Any error while reading or injecting also ends
                // in a 404, in the catch below.
                if (File.Exists(filePath))
                {
                    Stream readStream = null;
                    try
                    {
                        // 获取纯路径不带参数，判断是否是 chat 入口
                        string path = uri.AbsolutePath.Substring(1);
                        // This is an exact comparison on the whole path, so only a root-level
                        // chat.html or login.html gets a script injected. Any other HTML file is
                        // streamed from disk unchanged.
                        if (ChatEntry.Equals(path))
                        {
                            // 如果是 chat.html，需要动态注入脚本
                            var htmlContent = File.ReadAllText(filePath);
                            htmlContent = InjectChatScript(htmlContent);
                            // The changed HTML is re-encoded as UTF-8, whatever the original
                            // encoding of the file was.
                            readStream = new ManagedReadStream(Encoding.UTF8.GetBytes(htmlContent));
                        }
                        else if(LoginEntry.Equals(path))
                        {
                            // 登录页面
                            var htmlContent = File.ReadAllText(filePath);
                            htmlContent = InjectLoginScript(htmlContent);
                            readStream = new ManagedReadStream(Encoding.UTF8.GetBytes(htmlContent));
                        }
                        else
                        {
                            readStream = new ManagedReadStream(new FileStream(filePath, FileMode.Open, FileAccess.Read));
                        }

                        // The status line is 200 with no headers passed to the call. Content-Type
                        // is added on the next line, on every branch, including the 404 ones.
                        e.Response = WebView.CoreWebView2.Environment.CreateWebResourceResponse(readStream, 200, "OK", string.Empty);
                        e.Response.Headers.AppendHeader("Content-Type", mimeType);
                    }
                    catch (Exception ex)
                    {
                        OutputWindow.LogMessageAsync(string.Format("Resource {0} load failed. Reason: {1}", uri, ex.GetExceptionMessageSimple()), true, nameof(CopilotChatManager));
                        e.Response = WebView.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", string.Empty);
                        e.Response.Headers.AppendHeader("Content-Type", mimeType);
                    }
                }
                else
                {
                    OutputWindow.LogMessageAsync(string.Format("Resource {0} not found.", uri.ToString()), true, nameof(CopilotChatManager));
                    e.Response = WebView.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", string.Empty);
                    e.Response.Headers.AppendHeader("Content-Type", mimeType);
                }
            }

            // Reached on every path, including requests that did not match the host, so no request
            // is left waiting on the deferral.
            deferral.Complete();
        }
        /// <summary>
        /// Checks write access by creating test.txt in the folder and deleting it. Any exception,
        /// whether in the write or the delete, counts as no access. An existing test.txt would be
        /// overwritten and then removed.
        /// </summary>
        private bool HasWriteAccess(string folderPath)
        {
            try
            {
                var testPath = Path.Combine(folderPath, "test.txt");
                File.WriteAllText(testPath, "test");
                File.Delete(testPath);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Runs its checks in order: runtime present, data folder writable, environment created,
        /// core ready within the time limit. Every failure is logged and then thrown to
        /// BrowserInitialized, which logs it again.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeWebView2CoreAsync()
        {
            OutputWindowField.LogMessageAsync("InitializeWebView2CoreAsync called", true, nameof(CopilotChatManager));
            
            // 1. 检查 WebView2 运行时
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            if (string.IsNullOrEmpty(version))
            {
                OutputWindowField.LogMessageAsync("WebView2 运行时未安装，请从官网下载安装！", true, nameof(CopilotChatManager));
                throw new Exception("未检测到 WebView2 运行时");
            }
            OutputWindowField.LogMessageAsync($"WebView2 Runtime version: {version}", true, nameof(CopilotChatManager));
            
            // 2. 检查 appDataDir 是否可写
            var appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                CopilotResource.WebviewDataFolder,
                "Webview2_Data"
            );
            OutputWindowField.LogMessageAsync($"WebView2 appDataDir: {appDataDir}", true, nameof(CopilotChatManager));
            // CreateDirectory does nothing if the folder already exists, so the Exists check below
            // matters mainly together with the write test.
            Directory.CreateDirectory(appDataDir);
            if (!Directory.Exists(appDataDir) || !HasWriteAccess(appDataDir))
            {
                OutputWindowField.LogMessageAsync($"目录 {appDataDir} 无写入权限", true, nameof(CopilotChatManager));
                throw new UnauthorizedAccessException("目录权限异常");
            }
            OutputWindowField.LogMessageAsync($"目录 {appDataDir} 写入权限正常", true, nameof(CopilotChatManager));
            // 3. 尝试初始化环境
            try
            {
                // The null browser folder means the installed runtime is used. The user data
                // folder is the checked appDataDir, and default options are used.
                var environment = await CoreWebView2Environment.CreateAsync(null, appDataDir, null);
                OutputWindowField.LogMessageAsync("WebView2Environment created", true, nameof(CopilotChatManager));

                // 4. 添加超时机制（避免卡住）
                var initializationTask = WebView.EnsureCoreWebView2Async(environment);
                var timeoutTask = System.Threading.Tasks.Task.Delay(10000); // 10秒超时

                if (await System.Threading.Tasks.Task.WhenAny(initializationTask, timeoutTask) != initializationTask)
                {
                    OutputWindowField.LogMessageAsync("WebView2 初始化超时", true, nameof(CopilotChatManager));
                    throw new TimeoutException("WebView2 初始化超时");
                }

                // Awaiting the finished task again rethrows any exception it ended with, because
                // WhenAny itself never throws for a faulted task.
                await initializationTask; // 确保完成
                OutputWindowField.LogMessageAsync("EnsureCoreWebView2Async finished", true, nameof(CopilotChatManager));
            }
            catch (DllNotFoundException ex) when (ex.Message.Contains("WebView2Loader.dll"))
            {
                OutputWindowField.LogMessageAsync("WebView2Loader.dll 缺失", true, nameof(CopilotChatManager));
                throw;
            }
            catch (Exception ex)
            {
                OutputWindowField.LogMessageAsync($"WebView2 初始化异常: {ex.GetExceptionMessageSimple()}", true, nameof(CopilotChatManager));
                throw;
            }
        }

        /// <summary>
        /// Navigation is allowed for URIs that do not parse as absolute, for schemes that do not
        /// start with "http", and for the virtual host. Any other http or https link is cancelled
        /// and handed to CommonUtilities.OpenUrl, so the view never leaves its local pages.
        /// </summary>
        private void BrowserNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) ||
                !uri.Scheme.ToLower().StartsWith("http") ||
                WebviewVirtualHost.Equals(uri.Authority))
            {
                return;
            }

            e.Cancel = true;
            try
            {
                CommonUtilities.OpenUrl(e.Uri);
            }
            catch (Exception ex)
            {
                OutputWindow.LogMessageAsync("open url error: " + ex.GetExceptionMessageSimple() + ", url: " + e.Uri);
            }
        }

        /// <summary>
        /// 注入对话界面脚本
        /// </summary>
        /// <param name="htmlContent"></param>
        /// <returns></returns>
        private string InjectChatScript(string htmlContent)
        {
            // Builds one script element that sets window globals and inserts it right after each
            // exact "<head>" tag. A page whose head tag has attributes, or has no head tag, comes
            // back unchanged.
            try
            {
                // Every occurrence of "url" in the welcome text is replaced with the
                // issue-feedback link, or with an empty string when there is no links
                // configuration.
                var translations = new InjectTranslations
                {
                    AssistantName = CopilotResource.ChatTranslations_AssistantName,
                    Publisher = CopilotResource.ChatTranslations_Publisher,
                    WelcomeMessage = CopilotResource.ChatTranslations_WelcomeMessage.Replace("url", ProductionConfigurationManager.GetLinksConfig()?.IssueFeedback ?? ""),
                    Welcome = CopilotResource.ChatTranslations_Welcome,
                    Context = CopilotResource.ChatTranslations_Context,
                    Login = CopilotResource.ChatTranslations_Login,
                    Feedback = CopilotResource.ChatTranslations_Feedback,
                    Telraliohelper = CopilotResource.ChatTranslations_Telraliohelper,
                    HelpDocument = CopilotResource.ChatTranslations_HelpDocument,
                    ChatInputPlaceholder = CopilotResource.ChatInputPlaceHolder,
                };

                // Each entry is a JavaScript statement. Config values are written as boolean
                // literals through Bool2String. EnableLoginInChat defaults to true when the
                // toggles config is missing, and the other toggles default to false. initLoggedIn
                // reflects IsAuth at the moment chat.html is served.
                List<string> envs =
                    [
                        "window.platform = 'Visual Studio';",
                        $"window.proxyHost = '{ProductionConfigurationManager.GetRuntimeEndpoint()}';",
                        $"window.chatWebviewCodeReviewEnabled = false;",
                        $"window.chatWebviewUnitTestEnabled = false;",
                        $"window.translations = {JsonUtilities.SerializeObject(translations, false)};",
                        $"window.chatWebviewWatermark = {CommonUtilities.Bool2String(ProductionConfigurationManager.GetFeaturesConfig()?.ChatWebviewWatermark??false)};",
                        $"window.knowledgeBaseEnable = {CommonUtilities.Bool2String(ProductionConfigurationManager.GetFeaturesConfig()?.KnowledgeBase??false)};",
                        $"window.enableLoginInChat = {CommonUtilities.Bool2String(this.ProductionConfigurationManager.GetFeatureTogglesConfig()?.EnableLoginInChat??true)};",
                        $"window.enableLoginInChatV2 = {CommonUtilities.Bool2String(this.ProductionConfigurationManager.GetFeatureTogglesConfig()?.EnableLoginInChatV2??false)};",
                        $"window.feedbackEnabled = false;",
                        $"window.initLoggedIn = {CommonUtilities.Bool2String(IsAuth)};",
                        $"window.enableShowChatHistory = true;",
                        $"window.applyCodeEnabled = false;",
                        $"window.disableInsertCode = true;",
                        $"window.disableInsertNewFile = true;",
                        $"window.disableSaveLocal = true;",
                        $"window.disableIntoTerminal = true;",
                        $"window.chatModelSelectionEnabled = { CommonUtilities.Bool2String(this.ProductionConfigurationManager.GetFeatureTogglesConfig()?.ChatModelSelectionEnabled ?? false) }",
                        $"window.chatDeepseekV3Enabled = { CommonUtilities.Bool2String(this.ProductionConfigurationManager.GetFeatureTogglesConfig()?.ChatDeepseekV3Enabled ?? false) }",
                        $"window.switchChatModel = { CommonUtilities.Bool2String(this.ProductionConfigurationManager.GetFeaturesConfig()?.SwitchChatModel ?? false) }"
                    ];

                // The list holds a single script element, with the statements joined by newlines
                // inside it.
                var scriptList = new List<string>
                            {
                            $"<script>" +
                            $"{string.Join("\n", envs)}"+
                            $"</script>"
                };

                var modifiedScript = string.Join("\n", scriptList);

                // 在替换脚本部分
                return htmlContent.Replace("<head>", "<head>" + modifiedScript);
            }
            catch (Exception ex)
            {
                // On any error the HTML is served without the globals rather than failing the
                // request.
                OutputWindow.LogMessageAsync("InjectChatScript error：" + ex.GetExceptionMessageSimple(), true, nameof(CopilotChatManager));
                return htmlContent;
            }
        }

        /// <summary>
        /// 注入登录界面脚本
        /// </summary>
        /// <param name="htmlContent"></param>
        /// <returns></returns>
        private string InjectLoginScript(string htmlContent)
        {
            // subtypes stays empty unless the auth type is "multiple". Example: Subtypes ["a","b"]
            // gives two copies of the auth config with Type "a" and "b". A missing or empty
            // Subtypes list gives one copy typed "wechat". The result is serialized into
            // window.subtypes.
            try
            {
                var subtypes = new List<AuthenticationConfiguration>();
                var auth = this.ProductionConfigurationManager.GetAuthenticationConfig();
                if(auth?.Type == "multiple")
                {
                    if(auth?.Attributes?.Subtypes != null && auth.Attributes.Subtypes.Count > 0)
                    {
                        subtypes.AddRange(auth.Attributes.Subtypes.Select(subType =>
                        {
                            // The JSON round trip gives each entry its own copy, so setting Type
                            // does not change the shared configuration object.
                            var config = JsonUtilities.DeserializeObject<AuthenticationConfiguration>(JsonUtilities.SerializeObject(auth, false));
                            config.Type = subType;
                            return config;
                        }).ToList());
                    }
                    else
                    {
                        var config = JsonUtilities.DeserializeObject<AuthenticationConfiguration>(JsonUtilities.SerializeObject(auth, false));
                        config.Type = "wechat";
                        subtypes.Add(config);
                    }
                }

                // A null links config leaves the single quotes empty, because a null value is
                // interpolated as an empty string. switchingEnterprise is captured when the page
                // is served.
                List<string> envs =
                    [
                        "window.platform = 'Visual Studio';",
                        "window.platform = 'vs';",
                        $"window.termsOfService = '{ProductionConfigurationManager.GetLinksConfig()?.TermsOfService}';",
                        $"window.privacyPolicy = '{ProductionConfigurationManager.GetLinksConfig()?.PrivacyPolicy}';",
                        $"window.switchingEnterprise = {CommonUtilities.Bool2String(switchingEnterprise)};",
                        $"window.subtypes = {JsonUtilities.SerializeObject(subtypes, false)};",
                    ];

                var scriptList = new List<string>
                            {
                            $"<script>" +
                            $"{string.Join("\n", envs)}"+
                            $"</script>"
                };

                var modifiedScript = string.Join("\n", scriptList);

                // 在替换脚本部分
                return htmlContent.Replace("<head>", "<head>" + modifiedScript);
            }
            catch (Exception ex)
            {
                OutputWindow.LogMessageAsync("InjectLoginScript error：" + ex.GetExceptionMessageSimple(), true, nameof(CopilotChatManager));
                return htmlContent;
            }
        }

        private void CoreWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Throws if called off the UI thread. The raw JSON is passed on unparsed, and messages
            // that arrive while no handler exists are dropped.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(CoreWebMessageReceived));

            var json = e.WebMessageAsJson;
            m_messageHandler?.HandleWebMessage(json);
        }

        public string GetFolder()
        {
            // The folder of the running assembly. Both resource roots are built from it.
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }


        /// <summary>
        /// 发送消息给webview
        /// </summary>
        /// <returns>发送是否成功</returns>
        public async System.Threading.Tasks.Task<bool> SendMessageToWebAsync(object obj, bool isjson = true, bool ignoreNullValue = true)
        {
            // Serialization happens before the switch to the main thread. The method returns false
            // when the core does not exist yet or when anything throws. A true result only means
            // the message was posted, not that the page handled it.
            try
            {
                string sendJson = JsonUtilities.SerializeObject(obj, ignoreNullValue);
                //发送msg切回主线程
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                if (this.WebView.CoreWebView2 == null)
                {
                    return false;
                }
                // With isjson false, the page receives the serialized JSON text as a plain string
                // message.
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
                OutputWindow.LogMessageAsync("Send message to webview error: " + e.GetExceptionMessageSimple(), true, nameof(CopilotChatManager));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Appends a stylesheet link to the document head. The uri is placed inside single quotes
        /// in the script. Returns false before the core exists or if the script call throws.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> InjectStyleAsync(string uri)
        {
            if (this.WebView.CoreWebView2 == null)
            {
                return false;
            }
            try
            {
                string scriptToExecute =
                    $"var styleLink = document.createElement('link');" +
                    $"styleLink.setAttribute('rel', 'stylesheet');" +
                    $"styleLink.setAttribute('type', 'text/css');" +
                    $"styleLink.setAttribute('href', '{uri}');" +
                    $"document.head.appendChild(styleLink);";

                await this.WebView.CoreWebView2.ExecuteScriptAsync(scriptToExecute);

                return true;
            }
            catch (Exception e)
            {
                OutputWindow.LogMessageAsync("InjectStyleAsync error: " + e.GetExceptionMessageSimple());
                return false;
            }
        }
        /// <summary>
        /// The value the script returns is discarded. The result only tells whether the call
        /// completed without an exception.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> ExecuteScriptAsync(string script)
        {
            if (this.WebView.CoreWebView2 == null)
            {
                return false;
            }
            try
            {
                await this.WebView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                OutputWindow.LogMessageAsync("ExecuteScript error: " + ex.GetExceptionMessageSimple(), true, nameof(CopilotChatManager));
                return false;
            }
            return true;
        }


        /// <summary>
        /// Does nothing until the page is ready. When not authenticated it still sends the default
        /// user with an empty token. The permissions array always has one element, which holds the
        /// vulnerability-check permission only when that feature flag is on.
        /// </summary>
        public async System.Threading.Tasks.Task BeginAuthAsync()
        {
            if (!this.IsInitialized)
            {
                return;
            }
            var session = await this.AuthManager.GetCurrentSessionAsync();
            var userName = CopilotResource.ChatMessage_DefaultUser;
            var accessToken = "";
            var isAuthed = session != null && this.AuthManager.IsAuthenticated;
            // 添加功能开关和权限列表
            var permissions = new string[1];
            if(ProductionConfigurationManager.GetFeaturesConfig()?.ChatCheckVulnCommandEnabled??false)
            {
                permissions[0]="chat:/check-vulnerabilities";
            }
            if (isAuthed)
            {
                userName = session.Username;
                accessToken = session.GetAccessTokenString();
            }
            var msg = new WebviewAuthMessage
            {
                Payload = new WebviewAuthMessage.WebviewAuthParams
                {
                    User = userName,
                    Token = accessToken,
                    Permissions = permissions
                }
            };
         
            //等待webview认证确认消息
            var result = await this.SendMessageToWebAsync(msg, true);
            // IsAuth changes only for an authenticated session, and then it becomes whether the
            // post succeeded. An unauthenticated send leaves it as it was.
            if (isAuthed)
            {
                this.IsAuth = result;
                if (this.IsAuth)
                {
                    OutputWindow.LogMessageAsync("chat login success", true, nameof(CopilotChatManager));
                }
            }
        }

        /// <summary>
        /// m_themeStatus 1 means dark and 2 means light. Example: after Navigate the status is 0,
        /// so an isDark=true call is not skipped and, once the page is ready, sets status 1 and
        /// runs the dark script. Calls made before the page is ready change nothing, so
        /// OnViewReadyAsync applies the theme later.
        /// </summary>
        private void OnThemeChange(object sender, bool isDark)
        {
            if (isDark && m_themeStatus == 1 || !isDark && m_themeStatus == 2)
            {
                // 状态一致不做处理
                return;
            }
            if (IsInitialized)
            {
                m_themeStatus = isDark ? 1 : 2;
                // 执行css变量变更
                var script = isDark ?
                """
                document.body.classList.remove('vscode-light');
                document.body.classList.toggle('vscode-dark');
                """
                    :
                """
                document.body.classList.remove('vscode-dark');
                document.body.classList.toggle('vscode-light');
                """;

                // 异步执行，不阻塞UI操作
                ExecuteScriptAsync(script);
            }

        }

        /// <summary>
        /// Also handles the font-change event. The send is not awaited, so before the core exists
        /// the message is silently dropped.
        /// </summary>
        public void SetFont(object sender, int size)
        {
            var msg = new FontSizeMessage
            {
                Payload = new FontSizeMessage.FontSizeParams()
                {
                    Size = size,
                },
            };
            SendMessageToWebAsync(msg, true);
        }

        /// <summary>
        /// Shows the tool window first. If the page is not ready, the action is stored, replacing
        /// any earlier one, and OnViewReadyAsync replays it once the chat page loads and the prompt
        /// is not empty. A null action returns without touching a stored one.
        /// </summary>
        public async System.Threading.Tasks.Task ChatWithActionAsync(ChatWithAction chatAction)
        {
            try
            {
                CopilotToolWindowCommand.ShowWindow();
                if (!IsInitialized)
                {
                    // 如果未加载完毕则先等加载完
                    m_chatAction = chatAction;
                    return;
                }

                if (chatAction == null)
                {
                    return;
                }

                // Reading the active editor needs the main thread. The shutdown token stops the
                // wait when the IDE is closing.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(Microsoft.VisualStudio.Shell.VsShellUtilities.ShutdownToken);

                var editorInfo = ProjectUtilities.GetEditorFileInfo(this.AdapterService);
                ChatCommandArgs args = null;
                // Args are built only for a non-empty selection. Without one, the request carries
                // only the prompt, with Uri and Args null.
                if (editorInfo != null)
                {
                    if (!string.IsNullOrEmpty(editorInfo?.Selection?.Text))
                    {
                        args = new ChatCommandArgs
                        {
                            LanguageId = editorInfo.Language,
                            Text = editorInfo.Selection.Text,
                            Range = new FetchChatCompletionMessage.CodeActionChatRequestRange()
                            {
                                Start = new FetchChatCompletionMessage.CodeActionChatRequestRangePosition
                                {
                                    Line = editorInfo.Selection.Start.Line,
                                    Character = editorInfo.Selection.Start.Character,
                                },
                                End = new FetchChatCompletionMessage.CodeActionChatRequestRangePosition
                                {
                                    Line = editorInfo.Selection.End.Line,
                                    Character = editorInfo.Selection.End.Character,
                                },
                            },
                            Uri = editorInfo.Uri.ToString()
                        };
                    }
                }

                
                var msg = new CreateNewChatRequestMessage()
                {
                    Payload = new CreateNewChatRequestMessage.CreateNewChatRequestParam()
                    {
                        Prompt = chatAction.Prompt,
                        Uri = args?.Uri,
                        Args = args,
                        ActionId = CommonUtilities.GenerateUuid(),
                        CodeActionType = chatAction.Type,
                        RequestSource = chatAction.Source,
                        Immediately = true
                    },
                };
                // The send is not awaited, so the pending action is cleared right away whether or
                // not posting succeeds.
                SendMessageToWebAsync(msg, true);
                // 使用后需清空消息
                m_chatAction = null;
            }
            catch (Exception e)
            {
                // 出现异常也需清空消息
                m_chatAction = null;
                OutputWindow.LogMessageAsync(e.GetExceptionMessageSimple());
            }
        }

        private void OnAuthChange(object sender, bool isAuth)
        {
            IsAuth = isAuth;
            // Before the page is ready only IsAuth is stored. It is read later through
            // initLoggedIn and GetCurrentEntry.
            if (!IsInitialized)
            {
                return;
            }
            // In this auth mode the page is told about the login state without reloading.
            // Otherwise Navigate reloads the page, so the login-or-chat choice and initLoggedIn
            // are evaluated again.
            if (ProductionConfigurationManager.IsGFAuth())
            {
                ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    try
                    {
                        var msg = new ChatLoginStatusMessage()
                        {
                            Payload = isAuth,
                        };
                        await SendMessageToWebAsync(msg, true);
                    }
                    catch (Exception e)
                    {
                        await OutputWindow.LogMessageAsync("OnAuthChange error: " + e.GetExceptionMessageSimple());
                    }
                });
            }
            else
            {
                Navigate();
            }
        }

        public WebView2 GetWebView()
        {
            // Returns the same control created in the constructor for the life of this instance.
            return this.WebView;
        }

        public bool IsLanguageServerRunning()
        {
            // Reports the product-config flag, which becomes true after the config-loaded event
            // and false after an agent restart.
            return m_productConfigLoadCompleted;
        }

        /// <summary>
        /// 获取当前是否在切换企业
        /// </summary>
        /// <returns>当前是否在切换企业</returns>
        public bool IsSwitchingEnterprise()
        {
            return switchingEnterprise;
        }

        /// <summary>
        /// 设置当前是否在切换企业
        /// </summary>
        public void SetSwitchingEnterprise(bool isSwitching)
        {
            switchingEnterprise = isSwitching;
        }

        /// <summary>
        /// Marks the page ready, then adds the static stylesheet; the "?static" query makes
        /// WebResourceRequested read it from StaticResourceRoot. It then applies theme and font and
        /// runs the steps for whichever entry GetCurrentEntry returns at this point.
        /// </summary>
        public async System.Threading.Tasks.Task OnViewReadyAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(Microsoft.VisualStudio.Shell.VsShellUtilities.ShutdownToken);

            IsInitialized = true;
            await InjectStyleAsync($"https://{WebviewVirtualHost}/visual-studio.css?static");

            // UseLightTheme is negated because OnThemeChange expects an isDark flag. Since
            // Navigate reset m_themeStatus, the script always runs here.
            OnThemeChange(this, !Web.MessageEvents.UseLightTheme());
            SetFont(this, Web.MessageEvents.GetFontInfoSize());
            // On the chat page, the login state is sent before any queued action, so the page
            // knows the user when the action arrives.
            if (ChatEntry == GetCurrentEntry())
            {
                // 发送登录授权信息
                await BeginAuthAsync();

                if (m_chatAction != null && !string.IsNullOrEmpty(m_chatAction.Prompt))
                {
                    await ChatWithActionAsync(m_chatAction);
                }
            }else if( LoginEntry == GetCurrentEntry())
            {
                if(switchingEnterprise)
                {
                    CopilotToolWindowCommand.ShowWindow();
                    var session = await this.AuthManager.GetCurrentSessionAsync();
                    
                    // 展示腾讯云之前登录过的账户信息
                    var accounts = await TencentCloudAuthManager.Instance?.GetAccountListAsync();
                    // Returning here skips the SetSwitchingEnterprise(false) call at the end, so
                    // switchingEnterprise stays true.
                    if (accounts == null)
                    {
                        return;
                    }
                    // 发送登录授权信息
                    await SendMessageToWebAsync(new SwitchEnterpriseMessage() { Payload = null}, true);
                    await SendMessageToWebAsync(new LoginUpdateAccountListMessage()
                    {
                        Payload = new LoginUpdateAccountListMessage.LoginUpdateAccountListParams()
                        {
                            Accounts = accounts,
                            Token = session.GetAccessTokenString()
                        },
                    }, true);
                }
                else
                {
                    // 自动弹窗
                    await TencentCloudAuthManager.Instance.LoginAsync();
                }
                // Clearing the flag means the next Navigate uses the normal login-or-chat rule.
                SetSwitchingEnterprise(false);
            }
        }


        public bool WebviewIsAuth()
        {
            return this.IsAuth;
        }

        public void Dispose()
        {
            WebView.Initialized -= this.BrowserInitialized;
            WebView.NavigationStarting -= this.BrowserNavigationStarting;
            // The core is null if initialization never succeeded, so the resource handler is only
            // detached when it exists.
            if (WebView.CoreWebView2 != null)
            {
                WebView.CoreWebView2.WebResourceRequested -= this.WebResourceRequested;
            }
            AuthManager.AuthenticationStatusChange -= OnAuthChange;
            AuthManager.AuthenticationFromLocalCompleted -= OnAuthenticationFromLocalCompleted;
            if (m_messageHandler != null)
            {
                ClientManager.GetClient().OnProgressHandler -= m_messageHandler.OnProgress;
            }
            ClientManager.DidClientInitialized -= DidClientInitialized;
            ClientManager.BeforeAgentRestart -= BeforeAgentRestart;
            // Disposes the control, after which GetWebView returns a disposed instance.
            WebView.Dispose();
            this.MessageEvents.OnFontChange -= SetFont;
            this.MessageEvents.OnThemeChange -= OnThemeChange;
        }
    }
}
