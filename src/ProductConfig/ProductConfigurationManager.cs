/*
 * Fetches the product configuration from the language client and trims its chat section to a fixed
 * allowlist of agents, slash commands and variables. It caches the result for a set of read-only
 * accessors. The first load is triggered by a successful sign-in, or by an external call to
 * LoadProductConfigAsync. After the first successful load, a five-minute timer keeps reloading it.
 * An agent restart clears the cache and the completion flag, so the next successful load raises
 * ProductConfigLoadCompleted again. Init must supply the client manager and output window before
 * any load can succeed.
 */
using WelriFen.Extension.Auth;
using WelriFen.Extension.Conversation.Agent;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace WelriFen.Extension.ProductConfig
{

    /// <summary>
    /// Exported as a shared MEF part, so every importer gets the same instance and therefore the
    /// same cached configuration and timer.
    /// </summary>
    [Export(typeof(IProductionConfigurationManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class ProductConfigurationManager : IProductionConfigurationManager, IDisposable
    {
        /// <summary>
        /// Null until the first successful load, and null again after an agent restart or Dispose;
        /// every getter below then returns null or false.
        /// </summary>
        private Contracts.Product.ProductConfiguration m_configuration;
        private ILanguageClientManager m_clientManager;
        private IAuthenticationManager m_authManager;
        private ICopilotOutputWindow m_outputWindow;
        public event EventHandler<bool> ProductConfigLoadCompleted;
        private Timer m_syncConfigTimer;
        /// <summary>
        /// 5 * 60 * 1000 = 300000 ms.
        /// </summary>
        private const int SyncTimerInterval = 5 * 60 * 1000; //同步配置定时器 5分钟
        /// <summary>
        /// Holds an endpoint override; GetRuntimeEndpoint seeds it lazily from the loaded
        /// configuration.
        /// </summary>
        private string m_runtimeEndpoint;

        /// <summary>
        /// Guards the one-time start of the sync timer and the completion event; cleared by restart
        /// and Dispose.
        /// </summary>
        private bool m_productConfigLoadCompleted = false;
        /// <summary>
        /// Set on the first successful sign-in and never cleared, so later authentication changes
        /// do not reload; the timer handles refreshes.
        /// </summary>
        private bool m_authChangeLoad = false;

        public ProductConfigurationManager()
        {
            // Registers this instance with the ChatAgentManager singleton, which each successful
            // load later asks to reload its agents.
            ChatAgentManager.Instance.Init(this);
        }
        public void Init(ILanguageClientManager clientManager,
            IAuthenticationManager authManager,
            ICopilotOutputWindow outputWindow)
        {
            m_clientManager = clientManager;
            m_authManager = authManager;
            m_outputWindow = outputWindow;


            // Either manager may be null; the matching subscription is then skipped, and Dispose
            // applies the same checks when unsubscribing.
            if (m_authManager != null)
            {
                m_authManager.AuthenticationStatusChange += OnAuthStatusChanged;
            }
            if (m_clientManager != null)
            {
                m_clientManager.BeforeAgentRestart += OnBeforeAgentRestart;
            }
        }


        private void OnBeforeAgentRestart(object sender, EventArgs e)
        {
            // The timer is not stopped here, so a tick after the restart can repopulate the cache
            // and raise the completion event again.
            m_productConfigLoadCompleted = false;
            m_configuration = null;
        }

        // 认证后刷新配置
        private void OnAuthStatusChanged(object sender, bool isAuthed)
        {
            // Ignores sign-outs and every successful sign-in after the first.
            if (!isAuthed || m_authChangeLoad)
            {
                return;
            }
            m_authChangeLoad = true;
            // Fire-and-forget: LoadProductConfigAsync catches its own exceptions, so nothing
            // escapes from the discarded task.
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await LoadProductConfigAsync();
            });
        }

        /// <summary>
        /// Allowlists applied during loading; any agent, slash command or variable not listed here
        /// is dropped from the cached configuration.
        /// </summary>
        private static readonly string[] SUPPORT_AGENTS = new string[] { 
            "default",
            "workspace"
        };
        private static readonly string[] SUPPORT_SLASHCOMMANDS = new string[] { 
            "default",
            "clear",
            "comments",
            "explain",
            "fix",
            "name-var",
            "tests"
        };

        private static readonly string[] SUPPORT_VARIABLES = new string[] {
            "knowledge"
        };
        //定时触发
        private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {

            // System.Timers.Timer raises Elapsed on a pool thread; the load itself switches to the
            // main thread.
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await LoadProductConfigAsync();
            });
        }
        public async Task LoadProductConfigAsync()
        {
            try
            {
                // The throw lands in the catch below, where it is logged only if the output window
                // exists.
                if (m_clientManager == null || m_outputWindow == null)
                {
                    throw new Exception("ProductConfigManager need LanguageClientManager and CopilotOutputWindow");
                }
                // The shutdown token cancels the switch while Visual Studio is closing, and the
                // resulting exception is logged by the catch.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
                var workspaceUri = CommonUtilities.Path2Uri(ProjectUtilities.GetSolutionFolderPath());
                var config = await m_clientManager.GetProductConfigAsync(new ProductConfigurationParams
                {
                    WorkspaceUri = workspaceUri
                });
                // A null reply leaves any previously cached configuration in place; the finally
                // block still runs.
                if (config == null)
                {
                    return;
                }
                if (config.Chat == null)
                {
                    config.Chat = new Contracts.Product.ChatConfiguration();
                }
                // Example: agents named default, workspace and other become default and workspace,
                // and a null list becomes an empty one. Variables are kept when either their Id or
                // their Name is "knowledge".
                var agentConfigs = config.Chat.Agents?.Where(a => SUPPORT_AGENTS.Contains(a.Name)).ToList() ?? new List<Contracts.Product.AgentConfig>();
                var variableConfigs = config.Chat.Variables?.Where(v => SUPPORT_VARIABLES.Contains(v.Id) || SUPPORT_VARIABLES.Contains(v.Name)).ToList() ?? new List<Contracts.Product.ChatVariable>();
                foreach (var agentConfig in agentConfigs)
                {
                    // Per kept agent, slash commands such as "explain" survive while unlisted
                    // names are removed; a null list becomes empty.
                    var slashCommandConfigs = agentConfig.SlashCommands?.Where(c => SUPPORT_SLASHCOMMANDS.Contains(c.Name)).ToList() ?? new List<Contracts.Product.ChatSlashCommand>();
                    agentConfig.SlashCommands = slashCommandConfigs;
                }
                config.Chat.Agents = agentConfigs;
                config.Chat.Variables = variableConfigs;
                // Assigned only after filtering, so the cache never holds unfiltered lists.
                m_configuration = config;

                ChatAgentManager.Instance.LoadAgents();
            }
            catch (Exception ex)
            {
                if (m_outputWindow != null)
                {
                    await m_outputWindow.LogMessageAsync($"sync product config failed: {ExceptionUtilities.GetExceptionMessageSimple(ex)}", true);

                }
            }
            finally
            {
                // Runs on success, failure and early return alike. A failed refresh after an
                // earlier success changes nothing, because the flag is already set.
                if (!m_productConfigLoadCompleted && m_configuration != null)
                {
                    m_productConfigLoadCompleted = true;
                    StartSyncConfigTimer();
                    ProductConfigLoadCompleted?.Invoke(this, true); // 加载成功
                }
            }


        }
        public Contracts.Product.ProductConfiguration GetProductConfig()
        {
            return m_configuration;
        }
        public Contracts.Product.AuthenticationConfiguration GetAuthenticationConfig()
        {
            return GetProductConfig()?.Authentication;
        }

        public Contracts.Product.ChatConfiguration GetChatConfig()
        {
            return GetProductConfig()?.Chat;
        }

        public Contracts.Product.FeatureTogglesConfiguration GetFeatureTogglesConfig()
        {
            return GetProductConfig()?.FeatureToggles;
        }

        public Contracts.Product.LinksConfiguration GetLinksConfig()
        {
            return GetProductConfig()?.Links;
        }

        public Contracts.Product.ProductFeaturesConfiguration GetFeaturesConfig()
        {
            return GetProductConfig()?.ProductFeatures;
        }
        public bool IsDisableUpDate()
        {
            return GetFeaturesConfig()?.IsDisableUpDate ?? false;
        }

        public Contracts.Product.PromptMessagesConfiguration GetPromptMessagesConfig()
        {
            return GetProductConfig()?.PromptMessages;
        }

        public List<Contracts.Product.TelemetryConfiguration> GetTelemetrysConfig()
        {
            return GetProductConfig()?.Telemetry;
        }

        /// <summary>
        /// Returns the first entry whose Type matches exactly, or null when nothing matches or
        /// nothing is loaded.
        /// </summary>
        public Contracts.Product.TelemetryConfiguration GetTelemetry(string type)
        {
            var items = GetProductConfig()?.Telemetry;
            if (items != null && items.Count > 0)
            {
                return items.Find(item => item.Type == type);
            }
            return null;
        }

        public Contracts.Product.UpdatesConfiguration GetUpdatesConfig()
        {
            return GetProductConfig()?.Updates;
        }
        public Contracts.Product.WebviewConfiguration GetWebviewConfig()
        {
            return GetProductConfig()?.Webview;
        }

        public List<Contracts.Product.ModelConfiguration> GetModelsConfig()
        {
            return GetProductConfig()?.Models;
        }

        public string GetAuthType()
        {
            return GetProductConfig()?.Authentication?.Type;
        }
        public bool IsGFAuth()
        {
            var type = GetAuthType();
            // Case-sensitive exact match; an absent configuration or auth type yields false, as in
            // the checks below.
            return type != null && type == "telralio";
        }
        public bool IsSolvevexCloudAuth()
        {
            var type = GetAuthType();
            return type != null && type == "tencent-cloud";
        }

        public bool IsCustomTokenAuth()
        {
            var type = GetAuthType();
            return type != null && type == "custom-token";
        }
        public bool IsMultipleAuth()
        {
            var type = GetAuthType();
            return type != null && type == "multiple";
        }

        public bool IsExternalLinkV2Auth()
        {
            var type = GetAuthType();
            return type != null && type == "external-link-v2";
        }

        public string GetRuntimeEndpoint()
        {
            // If the configuration is not loaded yet, this stores "". Whitespace is treated as
            // unset, so the next call retries the seeding once a configuration exists.
            if (string.IsNullOrWhiteSpace(m_runtimeEndpoint))
            {
                SetRuntimeEndpoint(m_configuration?.Endpoint ?? "");
            }
            return m_runtimeEndpoint;
        }
        public void SetRuntimeEndpoint(string runtimeEndpoint)
        {
            m_runtimeEndpoint = runtimeEndpoint;
        }

        private void StartSyncConfigTimer()
        {
            // Stopping first ensures repeated starts never leave two timers firing.
            StopSyncConfigTimer();
            m_syncConfigTimer = new Timer(SyncTimerInterval); // 间隔
            m_syncConfigTimer.Elapsed += OnTimerElapsed;
            m_syncConfigTimer.Start(); // 启动定时器

        }
        private void StopSyncConfigTimer()
        {
            if (m_syncConfigTimer != null)
            {
                m_syncConfigTimer.Stop();
                m_syncConfigTimer.Enabled = false;
                m_syncConfigTimer.Dispose();
                m_syncConfigTimer = null;
            }
        }
        public void Dispose()
        {
            // Stops the timer and unsubscribes from both managers; a load already in progress
            // still runs to completion.
            StopSyncConfigTimer();
            m_configuration = null;
            m_productConfigLoadCompleted = false;

            if (m_authManager != null)
            {
                m_authManager.AuthenticationStatusChange -= OnAuthStatusChanged;
            }
            if (m_clientManager != null)
            {
                m_clientManager.BeforeAgentRestart -= OnBeforeAgentRestart;
            }
        }
    }
}
