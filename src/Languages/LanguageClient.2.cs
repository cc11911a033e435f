using WelriFen.Extension.Contracts;
using WelriFen.Extension.Helpers;
using WelriFen.Extension.Languages.Contracts;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Options;
using WelriFen.Extension.Settings;
using WelriFen.Extension.Status;
using WelriFen.Extension.Utilities;
using WelriFen.Resources;
using Microsoft.Internal.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


namespace WelriFen.Extension.Languages
{
    internal class LanguageClient : ILanguageClient, ILanguageClientCustomMessage2
    {
        /// <summary>
        /// True only while OnLoadedAsync raises StartAsync; ActivateAsync refuses to start a server
        /// outside that window.
        /// </summary>
        private bool m_isStarting;

        private readonly ProxyConfiguration ProxyConfiguration;
        private readonly ILanguageClientManager Manager;
        private readonly ICopilotOutputWindow OutputWindow;
        private readonly IStatusManager StatusManager;
        internal JsonRpc m_rpc;
        internal ICustomRPCProxy m_rpcProxy;
        internal LanguageServer m_server;
        public bool IsInitialized { get; private set; }
        public bool IsShutdown { get; private set; }
        public event EventHandler<ProgressResponse> OnProgressHandler;

        public LanguageClient(ILanguageClientManager clientManager, ICopilotOutputWindow outputWindow, IStatusManager statusManager)
        {
            Manager = clientManager;
            OutputWindow = outputWindow;
            StatusManager = statusManager;
            ProxyConfiguration = NetworkUtilities.GetProxyConfiguration();
        }

        public string Name => CopilotResource.ProductName;

        public IEnumerable<string> ConfigurationSections => null;

        public object InitializationOptions
        {
            get
            {
                object initOptions = new
                {
                    sdkVersion = ThisAssembly.PackageVersion,
                    pluginDependency = new
                    {
                        csharpSdk = new { enable = true }
                    },
                    clientInfo = new
                    {
                        hostInfo = new
                        {
                            ideName = "Visual Studio",
                            ideVersion = ThisAssembly.IdeVersion
                        },
                        extra = new
                        {
                            chat = new { skipAuth = true }
                        },
                        pid = CommonUtilities.GetCurrentProcessId(),
                    },
                    services = new
                    {
                        proxyMode = ProxyConfiguration.Mode ?? "system",
                        sysProxy = ProxyConfiguration?.SystemProxyURL ?? "",
                        customProxy = ProxyConfiguration?.CustomerProxyURL ?? ""
                    }
                };

                return initOptions;
            }
        }

        public IEnumerable<string> FilesToWatch => null;
        public bool ShowNotificationOnInitializeFailed => false;

        public object MiddleLayer => null;
        public object CustomMessageTarget => null;
        public event AsyncEventHandler<EventArgs> StartAsync;
        public event AsyncEventHandler<EventArgs> StopAsync;
        internal static readonly IEnumerable<string> ContentTypes = new string[] { "any" };

        internal static readonly ILanguageClientMetadata ClientMetadata = new LanguageClientMetadata(ContentTypes, CopilotResource.ProductName);

        internal class LanguageClientMetadata : ILanguageClientMetadata
        {
            public string ClientName { get; }
            public IEnumerable<string> ContentTypes { get; }
            public LanguageClientMetadata(IEnumerable<string> ContentTypes, string ClientName)
            {
                this.ContentTypes = ContentTypes;
                this.ClientName = ClientName;
            }
        }

        /// <summary>
        /// Returns a null connection unless called during OnLoadedAsync, so the platform cannot
        /// start the server on its own.
        /// </summary>
        public async Task<Connection> ActivateAsync(CancellationToken token)
        {
            IsInitialized = false;
            if (!m_isStarting)
            {
                return await Task.FromResult<Connection>(null);
            }
            var server = LanguageServer.TryCreate(this, StatusManager, OutputWindow);

            // Keeps the first stored server; a later server is not stored if one is already set.
            // The returned connection and exit handler still come from the newly created server.
            Interlocked.CompareExchange(ref m_server, server, null);
            server.DidProcessExited += DidLanguageServerProcessExited;
            return server.m_connection;
        }

        /// <summary>
        /// A normal exit shuts the client down. Any other exit asks the manager to restart, and
        /// that task is not awaited.
        /// </summary>
        private void DidLanguageServerProcessExited(object sender, bool exitNormally)
        {
            if (exitNormally)
            {
                ShutDown();
                return;
            }
            _ = Manager.TryRestartAgent();
        }

        /// <summary>
        /// The proxy and local methods are registered only once; a reattach just replaces m_rpc.
        /// Modification while listening is enabled because methods are added to an rpc that may
        /// already be listening.
        /// </summary>
        public Task AttachForCustomMessageAsync(JsonRpc rpc)
        {
            m_rpc = rpc;
            if (m_rpcProxy == null)
            {
                m_rpc.AllowModificationWhileListening = true;
                m_rpcProxy = m_rpc.Attach<ICustomRPCProxy>(new JsonRpcProxyOptions
                {
                    MethodNameTransform = RPCMethodProxyMapping.ResolveRPCMethod,
                    EventNameTransform = RPCMethodProxyMapping.ResolveRPCMethod,
                    ServerRequiresNamedArguments = false
                });

                m_rpcProxy.ServerLogNotification += OnServerLog;
                // Server-to-client handlers. Their parameter order must match the positional
                // arguments the server sends.
                rpc.AddLocalRpcMethod("$/progress", new Action<string, object>(OnProgress));
                rpc.AddLocalRpcMethod("telralio/new-version", new Action<string, string>(NewVersion));
                rpc.AddLocalRpcMethod("telralio/open-url", new Action<string>(OnOpenUrl));
            }
            return Task.CompletedTask;
        }

        public async Task OnLoadedAsync()
        {
            m_isStarting = true;
            await OutputWindow.LogMessageAsync("Initializing Language Server...", true);
            await StartAsync.InvokeAsync(this, EventArgs.Empty);
            m_isStarting = false;
        }

        public async Task OnServerInitializedAsync()
        {
            IsInitialized = true;
            await OutputWindow.LogMessageAsync("Language Server Ready.", true);
            await Manager.OnInitializedAsync();
        }
        /// <summary>
        /// Yields first so the rest does not run inline on the caller's thread before disposing the
        /// server.
        /// </summary>
        public async Task<InitializationFailureContext> OnServerInitializeFailedAsync(ILanguageClientInitializationInfo initializationState)
        {
            await Task.Yield();

            IsInitialized = false;
            m_server.Dispose();

            await OutputWindow.LogMessageAsync($"Failed to initialize server. Status: {initializationState.Status}, Message: {initializationState.StatusMessage}", true);

            return new InitializationFailureContext { FailureMessage = "Failed to initialize LSP." };
        }
        /// <summary>
        /// Paths that do not form an absolute URI are silently skipped. The same rule applies to
        /// every document notification below.
        /// </summary>
        internal Task OnDidOpenTextDocumentAsync(ITextDocument document)
        {
            if (Uri.TryCreate(document.FilePath, UriKind.Absolute, out var filePath))
            {
                return SendNotificationAsync(Methods.TEXT_DOCUMENT_DID_OPEN,
                    new { TextDocument = TextDocumentItem.FromTextDocument(filePath, document) }
                );
            }
            return Task.CompletedTask;
        }

        internal Task OnDidFocusTextDocumentAsync(ITextDocument document)
        {
            if (Uri.TryCreate(document.FilePath, UriKind.Absolute, out var filePath))
            {
                return SendNotificationAsync(Methods.TEXT_DOCUMENT_DID_FOCUS,
                    new { TextDocument = new TextDocumentIdentifier { Uri = filePath.ToString() } }
                );
            }
            return Task.CompletedTask;
        }
        internal Task OnDidChangeTextDocumentAsync(ITextDocument document, TextContentChangedEventArgs args)
        {
            if (!Uri.TryCreate(document.FilePath, UriKind.Absolute, out var filePath))
            {
                return Task.CompletedTask;
            }

            // Changes are walked from last to first. Applied in that order, each edit leaves the
            // earlier offsets valid, assuming the changes are ordered by position.
            var contentChangeEvents = new List<TextDocumentContentChangeEvent>(args.Changes.Count);
            for (int i = args.Changes.Count - 1; i >= 0; i--)
            {
                var change = args.Changes[i];

                var contentChangeEvent = TextDocumentContentChangeEvent.FromTextChange(change, args);

                contentChangeEvents.Add(contentChangeEvent);
            }

            // The version comes from the post-edit snapshot, so it matches the text after all the
            // changes.
            return SendNotificationAsync(Methods.TEXT_DOCUMENT_DID_CHANGE, new DidChangeTextDocumentParams
            {
                TextDocument = new VersionedTextDocumentIdentifier { Uri = filePath.ToString(), Version = args.After.Version.VersionNumber },
                ContentChanges = contentChangeEvents.ToArray()
            });
        }
        internal Task OnDidCloseTextDocumentAsync(string documentUri)
        {
            if (Uri.TryCreate(documentUri, UriKind.Absolute, out var fileUri))
            {
                return SendNotificationAsync(Methods.TEXT_DOCUMENT_DID_CLOSE,
                    new { TextDocument = new TextDocumentIdentifier { Uri = fileUri.ToString() } }
                );
            }
            return Task.CompletedTask;
        }
        internal Task OnDidCloseTextDocumentAsync(ITextDocument document)
        {
            if (Uri.TryCreate(document.FilePath, UriKind.Absolute, out var fileUri))
            {
                return SendNotificationAsync(Methods.TEXT_DOCUMENT_DID_CLOSE,
                    new { TextDocument = new TextDocumentIdentifier { Uri = fileUri.ToString() } }
                );
            }
            return Task.CompletedTask;
        }

        internal Task NotifyAcceptCompletionAsync(AcceptCompletionNotification notification)
        {
            return SendNotificationAsync(Methods.TELRALIO_NOTIFY_ACCEPT_COMPLETION, notification);
        }
        /// <summary>
        /// Server log lines arrive on an RPC thread and are forwarded without awaiting, tagged
        /// "SERVER".
        /// </summary>
        private void OnServerLog(object sender, string message)
        {
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await OutputWindow.LogMessageAsync(message, true, "SERVER");
            });
        }

        private void OnProgress(string token, object value)
        {
            OnProgressHandler?.Invoke(this, new ProgressResponse(token, value));
        }

        private void NewVersion(string version, string distUrl)
        {
            StatusManager.SetNewVersion(new NewVersion(version, distUrl));
        }

        /// <summary>
        /// Browser failures are logged only, so a bad URL from the server never throws back into
        /// the RPC layer.
        /// </summary>
        private void OnOpenUrl(string url)
        {
            try
            {
                VsShellUtilities.OpenBrowser(url);
            }
            catch (Exception ex)
            {
                _ = OutputWindow.LogMessageAsync($"Failed to open browser. {ExceptionUtilities.GetExceptionMessageSimple(ex)}", true);
            }
        }

        /// <summary>
        /// The server reference is cleared last, so StopAsync handlers run while it is still set.
        /// IsShutdown is never reset here.
        /// </summary>
        public void ShutDown()
        {
            IsShutdown = true;
            m_server?.Dispose();
            _ = StopAsync.InvokeAsync(this, EventArgs.Empty);
            Interlocked.Exchange(ref m_server, null);
        }

        /// <summary>
        /// Notifications sent before attach or after the rpc is disposed are dropped without error.
        /// </summary>
        private async Task SendNotificationAsync(string method, object args = null)
        {
            var rpc = m_rpc;
            if (rpc is null || rpc.IsDisposed)
            {
                return;
            }
            await rpc.NotifyWithParameterObjectAsync(method, args);
        }
    }
}
