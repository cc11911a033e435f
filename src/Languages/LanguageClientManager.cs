/*
 * Bridges Visual Studio text documents, sign-in and a language server, forwarding document events
 * and requests to the current LanguageClient. The constructor creates the first client, and
 * TryEnsureAgentAsync loads it through the broker. OnInitializedAsync resyncs tracked documents,
 * resets the restart counter and loads product configuration. That load raises
 * ProductConfigLoadCompleted, whose handler restores the saved session, sets IsInitialized and
 * raises DidClientInitialized. TryRestartAgent swaps in a fresh client, so later calls reach the
 * new instance. TextDocuments is shared by the UI event handlers and background work, so every
 * access to it is taken under a lock on the dictionary.
 */
using WelriFen.Extension.Auth;
using WelriFen.Extension.Auth.TencentCloudAuth;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.Languages.Contracts;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Notifications;
using WelriFen.Extension.ProductConfig;
using WelriFen.Resources;
using WelriFen.Extension.Status;
using WelriFen.Extension.Suggestion.Model;
using WelriFen.Extension.Telemetry;
using WelriFen.Extension.Utilities;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;

namespace WelriFen.Extension.Languages
{
    /// <summary>
    /// Exported once as a shared part, so every importer of ILanguageClientManager gets this same
    /// instance with its document table and client.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(ILanguageClientManager))]
    internal class LanguageClientManager : ILanguageClientManager, IDisposable
    {
        /// <summary>
        /// Keyed by text buffer, not path, so a rename keeps the same entry; every access is guarded
        /// by locking this dictionary.
        /// </summary>
        internal readonly Dictionary<ITextBuffer, TextDocumentRecord> TextDocuments = new Dictionary<ITextBuffer, TextDocumentRecord>();
        /// <summary>
        /// When error occurs and stops LanguageServer unexpectedly, retry a max MaxRetries times
        /// </summary>
        private readonly int MaxRetries = 5;
        /// <summary>
        /// Restarts since the last completed OnInitializedAsync. With MaxRetries at 5, calls that
        /// find it at 0 through 4 restart the server; the sixth call in a row finds 5 and gives up.
        /// </summary>
        private int m_retryCount;
        /// <summary>
        /// Cleared at the start of TryRestartAgent and set again only after the session-restore
        /// step in OnProductConfigLoadCompleted finishes.
        /// </summary>
        public bool IsInitialized { get; private set; }

        #region ILanguageClientManager

        /// <summary>
        /// Raised on every TryRestartAgent call, including one that stops because the retry limit
        /// is reached.
        /// </summary>
        public event EventHandler BeforeAgentRestart;
        /// <summary>
        /// Raised after the stored session is restored or the sign-in bar is shown, right after
        /// IsInitialized becomes true.
        /// </summary>
        public event EventHandler DidClientInitialized;

        [Import]
        public Lazy<ILanguageClientBroker> LanguageClientBroker { get; private set; }

        /// <summary>
        /// Used only by GetEditorVersionAsync to fetch the DTE automation object.
        /// </summary>
        [Import(typeof(SAsyncServiceProvider))]
        private readonly IAsyncServiceProvider ServiceProvider;

        public ITextDocumentFactoryService TextDocumentFactoryService { get; private set; }
        /// <summary>
        /// Null until TryEnsureAgentAsync has run, and refreshed on each restart; GetClientVersion
        /// returns it as is.
        /// </summary>
        public string clientVersion;

        private readonly ICopilotOutputWindow OutputWindow;

        private readonly IStatusManager StatusManager;
        
        private readonly IProductionConfigurationManager ProductConfigManager;
        /// <summary>
        /// Assigned through SetAuthenticationManager rather than the constructor, so it can still
        /// be null when product configuration finishes loading or a 401 arrives; both places check
        /// it.
        /// </summary>
        internal IAuthenticationManager AuthenticationManager { get; set; }
        private readonly INotificationManager NotificationManager;

        /// <summary>
        /// The client is created before the fields below are set, and it receives this manager. The
        /// two subscriptions make product-config completion drive sign-in and let closed editors be
        /// removed from TextDocuments.
        /// </summary>
        [ImportingConstructor]
        public LanguageClientManager(ITextDocumentFactoryService textDocumentFactoryService, ICopilotOutputWindow outputWindow, IStatusManager statusManager, IProductionConfigurationManager productConfigManager, INotificationManager notificationManager)
        {
            Client = new LanguageClient(this, outputWindow, statusManager, notificationManager);
            TextDocumentFactoryService = textDocumentFactoryService;
            this.OutputWindow = outputWindow;
            this.StatusManager = statusManager;
            this.ProductConfigManager = productConfigManager;
            this.NotificationManager = notificationManager;

            ProductConfigManager.ProductConfigLoadCompleted += OnProductConfigLoadCompleted;
            textDocumentFactoryService.TextDocumentDisposed += OnTextDocumentDisposed;
        }

        /// <summary>
        /// Reads the editor version on the UI thread first, then hands the client and its metadata
        /// to the broker for loading. Returns false only when Client is null, and true once the
        /// load call completes.
        /// </summary>
        public async Task<bool> TryEnsureAgentAsync()
        {
            if (Client != null)
            {
                clientVersion = await GetEditorVersionAsync();
                await LanguageClientBroker.Value.LoadAsync(LanguageClient.ClientMetadata, Client);
                return true;
            }
               
            return false;
        }

        // close indicator when restart
        public void TryRestartAgent()
        {
            this.IsInitialized = false;
            // Raised before the retry check, so subscribers hear about every restart attempt,
            // including the one that gives up.
            this.BeforeAgentRestart?.Invoke(this, EventArgs.Empty);

            OutputWindow.LogMessageAsync("Restarting language server...");

            // Stops trying to start the language server when the number of retries is exceed its maximum
            if (m_retryCount >= MaxRetries)
            {
                OutputWindow.LogMessageAsync($"Failed to start language server after {m_retryCount} retries.");
                return;
            }

            // The counter goes up before the swap, so the log line after five failed attempts
            // reports 5.
            m_retryCount++;
            // The reference is replaced atomically, so a thread reading Client sees either the old
            // instance or the new one, never a partly set field.
            Interlocked.Exchange(ref Client, new LanguageClient(this, OutputWindow, StatusManager, NotificationManager));
            // The new client starts along the same path as the first one, which also reads the
            // editor version again.
            TryEnsureAgentAsync();
        }

        public void SetAuthenticationManager(IAuthenticationManager authenticationManager)
        {
            AuthenticationManager = authenticationManager;
        }

        // close Languageclient
        public void Dispose()
        {
            Client.ShutDown();
            ProductConfigManager.ProductConfigLoadCompleted -= OnProductConfigLoadCompleted;
        }

        /// <summary>
        /// Only a completed load continues; a false flag leaves telemetry, sign-in and
        /// IsInitialized unchanged.
        /// </summary>
        private void OnProductConfigLoadCompleted(object sender, bool isCompleted)
        {
            if (!isCompleted)
            {
                return;
            }

            // Telemetry is set up before the session restore, with whatever AuthenticationManager
            // is set at this moment, possibly null.
            TelemetryHelper.Instance.Init(this.ProductConfigManager, this.AuthenticationManager);

            // When the product configuration does not report this auth mode, a fixed service name
            // is set on the cloud auth singleton before the session restore begins.
            if (!ProductConfigManager.IsGFAuth())
            {
                TencentCloudAuthManager.Instance.SetAuthService("wechat");
            }
            // The restore runs on the joinable task factory and is not awaited, so the event
            // handler returns at once.
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                if (AuthenticationManager == null)
                {
                    // log error
                    await OutputWindow.LogMessageAsync($"Fatal Error: authentication module not loaded as expected.");
                    return;
                }

                await OutputWindow.LogMessageAsync($"Restoring {CopilotResource.ProductName} session from local...");
                // A failed restore does not stop the sequence; the user gets a sign-in bar and
                // initialization still completes.
                if (!await AuthenticationManager.TryRestoreAuthenticationFromLocalAsync())
                {
                    await OutputWindow.LogMessageAsync($"Login required...");
                    await AuthenticationManager.ShowSignInInfoBarAsync();
                }
                else
                {
                    await OutputWindow.LogMessageAsync($"Session was successfully restored.");
                }

                // Set whether or not a session was restored, so it means the startup sequence has
                // finished, not that a user is signed in.
                IsInitialized = true;
                this.DidClientInitialized(this, EventArgs.Empty);

                await OutputWindow.LogMessageAsync(CopilotResource.ProductName + " extension initialized.");
            });
            
        }

        /// <summary>
        /// Order matters: documents are resynced first, then the retry counter resets, and the
        /// product-config load last raises ProductConfigLoadCompleted, which finishes sign-in.
        /// </summary>
        public async Task OnInitializedAsync()
        {
            await OutputWindow.LogMessageAsync("Start syncing opened documents to Language Server...");
            await RefreshServerTextDocumentsAsync();
            await OutputWindow.LogMessageAsync($"{TextDocuments.Count} document(s) synced.");
            // Reset only after the resync succeeds, so restarts that fail before this point keep
            // counting toward MaxRetries.
            m_retryCount = 0;

            await ProductConfigManager.LoadProductConfigAsync();
        }

        /// <summary>
        /// A second call for the same buffer returns before subscribing, so each buffer gets one
        /// set of handlers and one open notification. The record is added under the lock, and the
        /// handlers attach outside it.
        /// </summary>
        public void RegisterTextDocument(ITextDocument document)
        {
            lock (TextDocuments)
            {
                if (TextDocuments.ContainsKey(document.TextBuffer))
                    return;

                TextDocuments.Add(document.TextBuffer, new TextDocumentRecord(document, document.FilePath, isTracked: true));
            }
            document.FileActionOccurred += OnFileActionOccurred;
            document.TextBuffer.Changed += OnTextBufferChanged;
            document.TextBuffer.ContentTypeChanged += OnContentTypeChanged;
            // The open notification is started without awaiting, using whichever client is current
            // when the task runs.
            ThreadHelper.JoinableTaskFactory.RunAsync(() => Client.OnDidOpenTextDocumentAsync(document));
        }

        /// <summary>
        /// Unregistered documents are ignored. The focus notice is moved to the thread pool so the
        /// caller's thread is not held up by the server call.
        /// </summary>
        public void FocusTextDocument(ITextDocument document)
        {
            lock (TextDocuments)
            {
                if (!TextDocuments.ContainsKey(document.TextBuffer))
                    return;
            }

            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await TaskScheduler.Default;
                await Client.OnDidFocusTextDocumentAsync(document);
            });
        }
        /// <summary>
        /// Only buffers that were registered are handled: the record is removed, the three handlers
        /// are detached, and a close notice goes to the server on a background thread.
        /// </summary>
        private void OnTextDocumentDisposed(object sender, TextDocumentEventArgs args)
        {
            // Remove text document records
            lock (TextDocuments)
            {
                if (!TextDocuments.ContainsKey(args.TextDocument.TextBuffer))
                    return;

                TextDocuments.Remove(args.TextDocument.TextBuffer);
            }

            args.TextDocument.FileActionOccurred -= OnFileActionOccurred;
            args.TextDocument.TextBuffer.Changed -= OnTextBufferChanged;
            args.TextDocument.TextBuffer.ContentTypeChanged -= OnContentTypeChanged;

            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await TaskScheduler.Default;
                await Client.OnDidCloseTextDocumentAsync(args.TextDocument);
            });
        }

        /// <summary>
        /// Looks up the record by the changed snapshot's buffer and forwards the record's document
        /// with the full change args. Buffers no longer in TextDocuments are skipped.
        /// </summary>
        private void OnTextBufferChanged(object sender, TextContentChangedEventArgs args)
        {
            TextDocumentRecord record;
            lock (TextDocuments)
            {
                if (!TextDocuments.TryGetValue(args.After.TextBuffer, out record))
                    return;
            }

            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await Client.OnDidChangeTextDocumentAsync(record.Document, args);
            });
        }

        /// <summary>
        /// Only renames are handled. The record's path is updated under the lock, then the server
        /// receives a close for the old path followed by an open for the document, so it stops
        /// tracking the old URI before the new one appears.
        /// </summary>
        private void OnFileActionOccurred(object sender, TextDocumentFileActionEventArgs args)
        {
            ITextDocument document = (ITextDocument)sender;
            if (args.FileActionType != FileActionTypes.DocumentRenamed || document is null)
                return;

            lock (TextDocuments)
            {
                if (TextDocuments.TryGetValue(document.TextBuffer, out var record))
                {
                    record.filePath = args.FilePath;
                }
            }
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await TaskScheduler.Default;
                await Client.OnDidCloseTextDocumentAsync(args.OldFilePath);
                await Client.OnDidOpenTextDocumentAsync(document);
            });
        }

        private void OnContentTypeChanged(object sender, ContentTypeChangedEventArgs args) { }

        /// <summary>
        /// Each tracked document is closed and reopened so a restarted server receives its full
        /// current content. The records are copied under the lock, so a concurrent register or
        /// dispose does not disturb the loop.
        /// </summary>
        public async Task RefreshServerTextDocumentsAsync()
        {
            KeyValuePair<ITextBuffer, TextDocumentRecord>[] records;
            lock (TextDocuments)
            {
                records = TextDocuments.ToArray();
            }
            foreach (var record in records)
            {
                await Client.OnDidCloseTextDocumentAsync(record.Value.Document);
                await Client.OnDidOpenTextDocumentAsync(record.Value.Document);
            }
        }

        #region Request
        /// <summary>
        /// Each request method reads Client when it is called, so after a restart requests go to
        /// the replacement client's RPC proxy.
        /// </summary>
        public async Task<OAuthDeviceCodeResponse> OAuthDeviceCodeAsync(bool forceAuthentication = false)
        {
            return await Client.m_rpcProxy.OAuthDeviceCodeAsync(new OAuthDeviceCodeParams() { Force = forceAuthentication});
        }

        public async Task<OAuthDeviceTokenResponse> OAuthDeviceTokenAsync(OAuthDeviceTokenParams @params, CancellationToken cancellationToken)
        {
            return await Client.m_rpcProxy.OAuthDeviceTokenAsync(@params, cancellationToken);
        }
        public async Task<AuthenticationResponse> AuthenticationAsync(AuthenticationParams @params)
        {
            return await Client.m_rpcProxy.AuthenticationAsync(@params);
        }

        public async Task<PkceOAuthResponse> PkceOAuthAsync(PkceOAuthParams @params)
        {
            return await Client.m_rpcProxy.PkceOAuthAsync(@params);
        }
        public async Task<LogoutResponse> LogoutAsync()
        {
            return await Client.m_rpcProxy.LogoutAsync();
        }
        public async Task<ProductConfiguration> GetProductConfigAsync(ProductConfigurationParams @params)
        {
            return await Client.m_rpcProxy.GetProductConfigAsync(@params);
        }
        public async Task<CheckUpdateResponse> CheckUpdateAsync(CheckUpdateParams @params)
        {
            return await Client.m_rpcProxy.CheckUpdateAsync(@params);
        }

        public async Task ChatClickReportAsync(ChatClickReportParams @params)
        {
            await Client.m_rpcProxy.ChatClickReportAsync(@params);
        }

        public async Task<FetchKnowledgeBaseListResponse> FetchKnowledgeBaseListAsync(FetchKnowledgeBaseListParams @params)
        {
            return await Client.m_rpcProxy.FetchKnowledgeBaseListAsync(@params);
        }
        public async Task<SearchKnowledgeBaseRetrievalsResponse> SearchKnowledgeBaseRetrievalsAsync(SearchKnowledgeBaseRetrievalsParams @params)
        {
            return await Client.m_rpcProxy.SearchKnowledgeBaseRetrievalsAsync(@params);
        }
        public Task<ChatModelConfigResponse> SetCurrentChatModelAsync(ChatModelConfigParams @params)
        {
            return Client.m_rpcProxy.SetCurrentChatModelAsync(@params);
        }

        /// <summary>
        /// Maps the editor's proposal scenario: explicit invocation becomes a shortcut trigger and
        /// every other scenario counts as automatic. No extra options are passed.
        /// </summary>
        public Task<StreamCompletionsResponse> StreamCompletionsAsync(ITextDocument document, Position position, Microsoft.VisualStudio.Language.Proposals.ProposalScenario scenario, EditorContext editorContext, string traceId, CancellationToken cancellationToken)
        {
            var triggerSource = scenario == Microsoft.VisualStudio.Language.Proposals.ProposalScenario.ExplicitInvocation ? TriggerSource.Shortcut : TriggerSource.Auto;
            return StreamCompletionsAsync(document, position, triggerSource, editorContext, traceId, null, cancellationToken);
        }

        public Task<StreamCompletionsResponse> StreamCompletionsAsync(ITextDocument document, Position position, CompletionScenario scenario, EditorContext editorContext, string traceId, CompletionExtOptions extOptions = null, CancellationToken cancellationToken = default)
        {
            // Both explicit invocation and comment-to-code count as shortcut triggers; any other
            // scenario is automatic.
            var triggerSource = scenario == CompletionScenario.ExplicitInvocation || scenario == CompletionScenario.CommentToCode ? TriggerSource.Shortcut : TriggerSource.Auto;
            return StreamCompletionsAsync(document, position, triggerSource, editorContext, traceId, extOptions, cancellationToken);
        }

        /// <summary>
        /// Builds the completion request from the document path, the cursor position and the
        /// editor's indentation settings. Returns null when the path yields no URI and when any
        /// exception is thrown, so callers must handle null.
        /// </summary>
        private async Task<StreamCompletionsResponse> StreamCompletionsAsync(ITextDocument document, Position position, TriggerSource triggerSource, EditorContext editorContext, string traceId, CompletionExtOptions extOptions, CancellationToken cancellationToken)
        {
            try
            {
                var uri = CommonUtilities.Path2Uri(document.FilePath);
                // A blank URI means the document has no usable path, so no request is sent.
                if (string.IsNullOrWhiteSpace(uri))
                    return null;

                    // The trigger source is sent in lower case, for example TriggerSource.Shortcut
                    // becomes "shortcut". Prompt is always null here.
                    var @params = new StreamCompletionsParams
                    {
                        Uri = uri,
                        Position = position,
                        InsertSpaces = editorContext.InsertSpaces,
                        IndentSize = editorContext.IndentSize,
                        Eol = editorContext.Eol,
                        Prompt = null,
                        Trace = traceId,
                        TriggerSource = triggerSource.ToString().ToLower(),
                        ExtOptions = extOptions,
                        VirtualSpaces = editorContext.VirtualSpaces
                    };
                    
                    return await Client.m_rpcProxy.StreamCompletionsAsync(@params, cancellationToken);
            }
            catch (Exception ex)
            {
                // A 401 is recognized only by this text appearing in the exception message. On a
                // match the user sees an info bar with a re-login action, and the local session is
                // logged out.
                if (!string.IsNullOrEmpty(ex?.Message) && ex.Message.Contains("AxiosError: Request failed with status code 401"))
                {
                    string notification = "权限校验失败，请尝试重新登录";
                    // When the signed-in account has an enterprise name, a second message that
                    // includes that name replaces the default one.
                    if (!string.IsNullOrEmpty(ThisAssembly.Authentication?.EnterpriseName))
                    {
                        notification = $"您在 {ThisAssembly.Authentication?.EnterpriseName} 的账号已被禁用，请重新登录，如有疑问，请联系企业管理员";
                    }
                    await NotificationManager.ShowInfoBarAsync(notification,
                        new KeyValuePair<string, Action>("重新登录", () => { AuthenticationManager?.DoLogin(); }));
                    // Logout is skipped when no authentication manager has been set, while the
                    // info bar is still shown.
                    if (AuthenticationManager != null)
                        await AuthenticationManager.DoLogoutAsync();
                }
                // Every caught exception, including cancellation, ends as a null result rather
                // than propagating.
                return null;
            }


        }

        /// <summary>
        /// The acceptance notice is sent from the thread pool and not awaited, so the caller never
        /// sees its result or errors.
        /// </summary>
        public void NotifyAcceptCompletion(AcceptCompletionNotification notification)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await TaskScheduler.Default;
                await Client.NotifyAcceptCompletionAsync(notification);
            });
        }

        public async Task<ChatResponse> ChatAsync(ChatParams @params, CancellationToken cancellationToken = default)
        {
            return await Client.m_rpcProxy.ChatAsync(@params, cancellationToken);
        }
        public async Task<bool> RatingAsync(RatingParams @params)
        {
            return await Client.m_rpcProxy.RatingAsync(@params);
        }

        public string GetClientVersion()
        {
            return clientVersion;
        }

        /// <summary>
        /// Starts from the DTE version string and replaces it with the setup instance's
        /// installation version whenever the current process has a setup instance.
        /// </summary>
        private async Task<string> GetEditorVersionAsync()
        {
            // The DTE and setup configuration objects are used from the UI thread. The shutdown
            // token cancels the switch if Visual Studio is closing.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

            var dte = await ServiceProvider.GetServiceAsync<EnvDTE._DTE, EnvDTE80.DTE2>(true);
            string editorVersion = dte.Version;

            Microsoft.VisualStudio.Setup.Configuration.SetupConfiguration setupConfiguration = new Microsoft.VisualStudio.Setup.Configuration.SetupConfiguration();
            Microsoft.VisualStudio.Setup.Configuration.ISetupInstance instance = setupConfiguration.GetInstanceForCurrentProcess();

            if (instance != null)
            {
                editorVersion = instance.GetInstallationVersion();
            }

            return editorVersion;
        }


        /// <summary>
        /// Returns the instance current at the call; TryRestartAgent can replace it afterwards.
        /// </summary>
        public LanguageClient GetClient()
        {
            return Client;
        }
        internal LanguageClient Client;

        #endregion Request

        #endregion ILanguageClientManager

        /// <summary>
        /// The buffer's document and its latest known path. Document never changes, filePath is
        /// updated on rename, and isTracked is set to true by RegisterTextDocument, the only place
        /// in this class that creates a record.
        /// </summary>
        internal class TextDocumentRecord
        {
            public readonly ITextDocument Document;
            public string filePath;
            public bool isTracked;

            public TextDocumentRecord(ITextDocument document, string filePath, bool isTracked)
            {
                Document = document;
                this.filePath = filePath;
                this.isTracked = isTracked;
            }
        }

    }
}
