/*
 * Implements the editor's language-client contract, which starts one language server process and
 * passes messages between the editor and that server. The host calls OnLoadedAsync, which sets
 * m_isStarting and raises StartAsync. Inside that event the host calls ActivateAsync, which
 * creates a LanguageServer only while the flag is set and returns its connection.
 * AttachForCustomMessageAsync then keeps the JsonRpc and registers handlers for server logs,
 * progress, new-version and open-url messages. Document events become textDocument notifications
 * through SendNotificationAsync. When the server process exits, a normal exit shuts the client
 * down and any other exit asks the manager to restart the agent.
 */
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Languages.Contracts;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Notifications;
using WelriFen.Extension.Status;
using WelriFen.Extension.Utilities;
using WelriFen.Resources;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using Newtonsoft.Json;
using StreamJsonRpc;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WelriFen.Extension.Languages
{
    /// <summary>
    /// The host drives this class through ILanguageClient; ILanguageClientCustomMessage2 adds the
    /// hook where the raw JsonRpc is handed over.
    /// </summary>
    internal class LanguageClient : ILanguageClient, ILanguageClientCustomMessage2
    {

        /// <summary>
        /// The single "any" entry offers this client for every content type, not for one language.
        /// </summary>
        internal static readonly IEnumerable<string> ContentTypes = new string[] { "any" };

        /// <summary>
        /// Built once and shared, pairing the content type list with the product name as the client
        /// name.
        /// </summary>
        internal static readonly ILanguageClientMetadata ClientMetadata = new LanguageClientMetadata(ContentTypes, CopilotResource.ProductName);

        /// <summary>
        /// Implements both metadata interfaces, so one object supplies the client name and the
        /// content types.
        /// </summary>
        internal class LanguageClientMetadata : ILanguageClientMetadata, IContentTypeMetadata
        {
            public string ClientName { get; }

            public IEnumerable<string> ContentTypes { get; }

            public LanguageClientMetadata(IEnumerable<string> contentTypes, string clientName)
            {
                this.ContentTypes = contentTypes;
                this.ClientName = clientName;
            }
        }

        /// <summary>
        /// True only while OnLoadedAsync awaits StartAsync. ActivateAsync reads it to decide
        /// whether a call should create a server.
        /// </summary>
        private bool m_isStarting;

        /// <summary>
        /// 代理配置
        /// </summary>
        private readonly ProxyConfiguration ProxyConfiguration;


        private readonly ILanguageClientManager Manager;

        private readonly ICopilotOutputWindow OutputWindow;

        private readonly IStatusManager StatusManager;

        private readonly INotificationManager NotificationManager;


        /// <summary>
        /// Set to true only by OnServerInitializedAsync. It is cleared at each activation that
        /// creates a server and again when initialization fails.
        /// </summary>
        public bool IsInitialized { get; private set; }


        /// <summary>
        /// Set by ShutDown and never cleared here.
        /// </summary>
        public bool IsShutdown { get; private set; }




        /// <summary>
        /// Raised once per "$/progress" message, carrying the token and the raw value.
        /// </summary>
        public event EventHandler<ProgressResponse> OnProgressHandler;



        public LanguageClient(ILanguageClientManager clientManager, ICopilotOutputWindow outputWindow, IStatusManager statusManager, INotificationManager notificationManager)
        {
            Manager = clientManager;
            OutputWindow = outputWindow;
            StatusManager = statusManager;
            NotificationManager = notificationManager;

            // The proxy settings are read once, in the constructor. InitializationOptions builds
            // its proxy block from this same snapshot each time it is read.
            ProxyConfiguration = NetworkUtilities.GetProxyConfiguration();


        }

        // 关联的Name
        public string Name => CopilotResource.ProductName;

        /// <summary>
        /// Null means no configuration sections are synced to the server.
        /// </summary>
        public IEnumerable<string> ConfigurationSections => null;

        // 初始化参数配置
        public object InitializationOptions => new
        {
            version = ThisAssembly.PackageVersion,
            capabilities = new
            {
                completion = new { supportsCancel = true },
            },
            clientInfo = new
            {
                editor_info = new { product_name = "Visual Studio", version = ThisAssembly.IdeVersion },

                ExtendedParams = new
                {
                    DisableShowErroMsg = false,
                },
                processId = CommonUtilities.GetCurrentProcessId(),
            },

            ProxyConfiguration = new
            {
                mode = ProxyConfiguration.Mode ?? "system",
                systemUrl = ProxyConfiguration?.SystemProxyURL ?? "",
                customerUrl = ProxyConfiguration?.CustomerProxyURL ?? ""
            },
        };

        /// <summary>
        /// Null means no file-watch notifications are requested.
        /// </summary>
        public IEnumerable<string> FilesToWatch => null;

        /// <summary>
        /// 初始化失败，是否需显示"Fail"
        /// </summary>
        public bool ShowNotificationOnInitializeFailed => false;


        /// <summary>
        /// With no middle layer, requests go to the server without interception.
        /// </summary>
        public object MiddleLayer => null;

        /// <summary>
        /// No target object is given; the server-to-client methods are added to the rpc by hand in
        /// AttachForCustomMessageAsync.
        /// </summary>
        public object CustomMessageTarget => null;


        /// <summary>
        /// Raised by OnLoadedAsync. The host answers this event by calling ActivateAsync.
        /// </summary>
        public event AsyncEventHandler<EventArgs> StartAsync;
        /// <summary>
        /// Raised by ShutDown, without awaiting the handlers.
        /// </summary>
        public event AsyncEventHandler<EventArgs> StopAsync;

        public async Task<Connection> ActivateAsync(CancellationToken token)
        {

            //ActivateAsync 执行集中多线程竞争阶段，需保证此方法幂等
            if (!m_isStarting)
            {
                // A null connection tells the host that no server was started for this call.
                return await Task.FromResult<Connection>(null);
            }

            // Initialization is cleared on every activation that starts a server and set again
            // only by OnServerInitializedAsync.
            IsInitialized = false;

            // Every activation that passes the guard creates a fresh server instance.
            var newInstance = LanguageServer.TryCreate(this, StatusManager, OutputWindow);
            // m_server is stored only if it is empty. If a server is already stored it stays
            // there, while the connection below still comes from newInstance.
            Interlocked.CompareExchange(ref m_server, newInstance, null);

            // attach to server restart events
            newInstance.DidProcessExited += DidLanguageServerProcessExited;

            // The host talks to the server over this connection.
            return newInstance.m_connection;
        }

        /// <summary>
        /// The bool from the server's exit event is true for a normal exit.
        /// </summary>
        private void DidLanguageServerProcessExited(object sender, bool exitNormally)
        {

            // A normal exit disposes the server and raises StopAsync. Any other exit asks the
            // manager to restart the agent.
            if (exitNormally)
            {
                ShutDown();
            }
            else
            {
                //重启agent (internal.agent)
                Manager.TryRestartAgent();
            }
        }


        /// <summary>
        /// The host calls this with the JsonRpc built on the connection from ActivateAsync.
        /// </summary>
        public Task AttachForCustomMessageAsync(JsonRpc rpc)
        {

            // attach the custom JSON RPC object.
            m_rpc = rpc;


            // The proxy and the local methods are registered only the first time. A later call
            // only replaces the m_rpc that SendNotificationAsync uses.
            if (m_rpcProxy == null)
            {
                // The rpc is already listening when it is handed over. Without this setting,
                // StreamJsonRpc throws when Attach or AddLocalRpcMethod changes it.
                m_rpc.AllowModificationWhileListening = true;

                //使用jsonrpc-streamjsonrpc-库进行 Http -> JsonRpc协议转换,fully-duplex
                //官方多工模式，实现双向请求处理交换，调用服务端传入对应参数，同时可接收对应服务端调用请求的处理方法
                //参考 【部分服务端】 主动rpc调用客户端 https://github.com/jsonrpc-dotnet/StreamJsonRpc?tab=readme-ov-file#fully-duplex-usage
                m_rpcProxy = m_rpc.Attach<ICustomRPCProxy>(new JsonRpcProxyOptions
                {
                    MethodNameTransform = RPCMethodProxyMapping.ResolveRPCMethod,
                    // Event handlers always support named arguments, which is great.
                    // But the client code must not require it since a "language server" is meant to support simpler JSON RPC clients, too.
                    // This setting ensures compatibility with simpler server implementations and clients that do not support named arguments.
                    // Refer to: https://github.com/microsoft/vs-streamjsonrpc/blob/main/doc/resilience.md#grace-period
                    EventNameTransform = RPCMethodProxyMapping.ResolveRPCMethod,
                    ServerRequiresNamedArguments = false
                });
                //Agent Logger
                m_rpcProxy.ServerLogNotification += OnServerLog;


                // Parameters are bound by position, so the server sends them as a token followed
                // by a value.
                rpc.AddLocalRpcMethod("$/progress", (Action<string, object>)OnProgress);

                // The server sends a version string and a download URL.
                rpc.AddLocalRpcMethod("telralio/new-version", (Action<string, string>)OnNewVersion);

                // The server sends a single URL to open on the client side.
                rpc.AddLocalRpcMethod("telralio/open-url", (Action<string>)OnOpenUrl);

            }

            // All work above is synchronous, so a completed task is returned.
            return Task.CompletedTask;
        }

        /// <summary>
        /// The latest rpc given by the host; SendNotificationAsync reads it.
        /// </summary>
        internal JsonRpc m_rpc;
        /// <summary>
        /// The typed proxy attached to the first rpc; its log event feeds OnServerLog.
        /// </summary>
        internal ICustomRPCProxy m_rpcProxy;
        /// <summary>
        /// The current server. ActivateAsync sets it, and ShutDown or an initialization failure
        /// clears it.
        /// </summary>
        internal LanguageServer m_server;



        /// <summary>
        /// The flag is set before StartAsync so that the ActivateAsync call made inside that event
        /// passes its guard.
        /// </summary>
        public async Task OnLoadedAsync()
        {

            //set is starting
            m_isStarting = true;

            await OutputWindow.LogMessageAsync("Initializing Language Server...", true);


            // All StartAsync handlers are awaited, and ActivateAsync runs within them before the
            // flag is cleared.
            await StartAsync.InvokeAsync(this, EventArgs.Empty);

            // After this, any further ActivateAsync call returns a null connection until
            // OnLoadedAsync runs again.
            m_isStarting = false;

        }

        public async Task OnServerInitializedAsync()
        {
            // The flag is set before the manager is told, so the manager sees the client as
            // initialized.
            IsInitialized = true;

            //LOG INITIALIZED
            await OutputWindow.LogMessageAsync("Language Server Ready.", true);

            try
            {
                //INITIALIZE MANAGER
                await Manager.OnInitializedAsync();
            }
            catch (Exception ex)
            {
                // The failure is logged and then rethrown, so the host still sees that
                // initialization failed.
                await OutputWindow.LogMessageAsync("server initialize error: " + ex.GetExceptionMessageSimple(), true);
                throw ex;
            }
        }

        /// <summary>
        /// 初始化异常处理
        /// </summary>
        public async Task<InitializationFailureContext> OnServerInitializeFailedAsync(ILanguageClientInitializationInfo initializationState)
        {

            //Task.Yield to unblock ls queue
            await Task.Yield();

            // The server created by ActivateAsync is disposed and cleared, and the client is
            // marked not initialized.
            IsInitialized = false;

            m_server?.Dispose();
            m_server = null;

            // Status and message from the host's initialization state are kept in the output log.
            await OutputWindow.LogMessageAsync($"Failed to initialize server. Status: {initializationState.Status}, Message: {initializationState.StatusMessage}", true);

            // The host shows this message, since ShowNotificationOnInitializeFailed is false.
            return new InitializationFailureContext()
            {
                FailureMessage = "Failed to initialize LSP."
            };

        }


        /// <summary>
        /// A path that does not parse as an absolute URI is skipped, and no notification is sent.
        /// </summary>
        internal Task OnDidOpenTextDocumentAsync(ITextDocument document)
        {
            if (Uri.TryCreate(document.FilePath, UriKind.Absolute, out var uri))
                return SendNotificationAsync(Methods.TEXT_DOCUMENT_DID_OPEN, new { textDocument = TextDocumentItem.FromTextDocument(uri, document) });
            return Task.CompletedTask;
        }

        internal Task OnDidFocusTextDocumentAsync(ITextDocument document)
        {
            if (Uri.TryCreate(document.FilePath, UriKind.Absolute, out var uri))
                return SendNotificationAsync(Methods.TEXT_DOCUMENT_DID_FOCUS, new
                {
                    textDocument = new TextDocumentIdentifier()
                    {
                        Uri = uri.ToString()
                    }
                });

            return Task.CompletedTask;
        }

        internal Task OnDidChangeTextDocumentAsync(ITextDocument document, TextContentChangedEventArgs args)
        {
            if (!Uri.TryCreate(document.FilePath, UriKind.Absolute, out var uri))
                return Task.CompletedTask;

            // The list is sized to the change count because each change maps to exactly one event.
            var changes = new List<TextDocumentContentChangeEvent>(args.Changes.Count);

            // Changes are added from last to first. For edits at offsets 10 and 50, the one at 50
            // is applied first, so offset 10 still points to the same text when the receiver
            // applies the edits in order.
            for (var i = args.Changes.Count - 1; i >= 0; i--)
            {
                var changeEvent = TextDocumentContentChangeEvent.FromTextChange(args.Changes[i], args);
                changes.Add(changeEvent);
            }

            return SendNotificationAsync(Methods.TEXT_DOCUMENT_DID_CHANGE, new DidChangeTextDocumentParams()
            {
                TextDocument = new VersionedTextDocumentIdentifier()
                {
                    Uri = uri.ToString(),
                    Version = args.After.Version.VersionNumber
                },
                ContentChanges = changes.ToArray()
            });
        }

        /// <summary>
        /// This overload takes a URI string for documents whose ITextDocument is no longer at hand.
        /// </summary>
        internal Task OnDidCloseTextDocumentAsync(string documentUri)
        {
            if (Uri.TryCreate(documentUri, UriKind.Absolute, out var uri))
                return SendNotificationAsync(Methods.TEXT_DOCUMENT_DID_CLOSE, new
                {
                    textDocument = new TextDocumentIdentifier()
                    {
                        Uri = uri.ToString()
                    }
                });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends the same close notification as the string overload, built from the document's file
        /// path.
        /// </summary>
        internal Task OnDidCloseTextDocumentAsync(ITextDocument document)
        {
            if (Uri.TryCreate(document.FilePath, UriKind.Absolute, out var uri))
                return SendNotificationAsync(Methods.TEXT_DOCUMENT_DID_CLOSE, new
                {
                    textDocument = new TextDocumentIdentifier()
                    {
                        Uri = uri.ToString()
                    }
                });
            return Task.CompletedTask;
        }

        /// <summary>
        /// 上报补全 - 代码补全&内联提示， 0为忽略通知
        /// </summary>
        internal Task NotifyAcceptCompletionAsync(AcceptCompletionNotification notification)
        {
            // The notification object is sent unchanged as the parameter object.
            return SendNotificationAsync(Methods.TELRALIO_NOTIFY_ACCEPT_COMPLETION, notification);
        }

        #region 扩展Method 处理


        /// <summary>
        /// Agent StdErr stream
        /// </summary>
        private void OnServerLog(object sender, string message)
        {

            //如：[INFO] process is quitting code=0 code=0 signal=SIGTERM
            //0为正常退出

            // We must run in the background because the handler awaits on our response
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                // The log write runs in the background, so the rpc handler returns at once without
                // waiting on the output window.
                await OutputWindow.LogMessageAsync(message, true, "SERVER");
            });
        }

        /// <summary>
        /// 补全进度回调
        /// </summary>
        private void OnProgress(string token, object value)
        {
            // With no subscriber, the progress message is dropped.
            OnProgressHandler?.Invoke(this, new ProgressResponse(token, value));
        }

        //当前agent版本比远端版本低（可以在状态管理器中保存该版本信息以直接弹窗提示）
        private void OnNewVersion(string version, string distUrl)
        {

            // The version is stored first. The update action reads it back from StatusManager when
            // clicked, not from this handler's arguments.
            StatusManager.SetNewVersion(new NewVersion(version, distUrl));

            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                // The info bar offers a single action. Clicking it starts the install on a new
                // background task.
                await NotificationManager.ShowInfoBarAsync($"{CopilotResource.ProductShowName} 发现新版本 {version}，立即更新？", new KeyValuePair<string, Action>("立即更新", () =>
                {
                    _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                    {
                        // The loading state is set around the install so the status display
                        // reflects the update in progress.
                        StatusManager.Loading(true);
                        await UpdateUtilities.InstallUpdateAsync(StatusManager.GetNewVersion(), OutputWindow);
                        StatusManager.Loading(false);
                    });
                }));
            });
        }
        /// <summary>
        /// 打开url
        /// </summary>
        private void OnOpenUrl(string url)
        {
            // Errors from opening the URL stay here and do not reach the rpc caller.
            try
            {
                // 打开URL 
                CommonUtilities.OpenUrl(url);
            }
            catch (Exception ex)
            {
                // The log task is discarded; the failure and its URL go only to the output window.
                _ = OutputWindow.LogMessageAsync("open url error: " + ex.GetExceptionMessageSimple() + ", url: " + url, true);
            }
        }
        #endregion



        /// <summary>
        /// Called on a normal server exit.
        /// </summary>
        public void ShutDown()
        {
            IsShutdown = true;

            // The server is disposed before StopAsync is raised.
            m_server?.Dispose();

            StopAsync?.InvokeAsync(this, EventArgs.Empty);

            // m_server is cleared last, so a later ActivateAsync can store a new server.
            Interlocked.Exchange(ref m_server, null);
        }
        /// <summary>
        /// Notifications sent before an rpc exists, or after it is disposed, are dropped without
        /// error.
        /// </summary>
        private async Task SendNotificationAsync(string method, object args = null)
        {
            // see https://github.com/Microsoft/vs-streamjsonrpc/issues/269
            var rpc = m_rpc;
            // m_rpc is copied into a local first, so the check and the send use the same instance.
            if (rpc == null || rpc.IsDisposed)
            {
                return;
            }

            await rpc.NotifyWithParameterObjectAsync(method, args);
        }






    }
}
