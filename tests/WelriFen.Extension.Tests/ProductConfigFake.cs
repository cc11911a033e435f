/*
 * Stands in for the production configuration manager in tests. A test fills the three public
 * fields, and the getters for feature toggles, product features and prompt messages hand those
 * same objects back, so changes made later are seen by later calls. Every other getter returns
 * null or false. Init, loading, the load-completed event and SetRuntimeEndpoint do nothing, so
 * code that waits for the load event never hears from it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;

namespace WelriFen.Extension.Tests
{
    /// <summary>Product configuration handed out as built by a test.</summary>
    internal class ProductConfigFake : IProductionConfigurationManager
    {
        /// <summary>
        /// Starts as an empty object, so code reading toggles gets an instance rather than null; a
        /// test may change its members or replace it.
        /// </summary>
        public FeatureTogglesConfiguration Toggles = new FeatureTogglesConfiguration();
        public PromptMessagesConfiguration Prompts = new PromptMessagesConfiguration();
        /// <summary>
        /// Left null unless a test assigns it, so GetFeaturesConfig returns null by default.
        /// </summary>
        public ProductFeaturesConfiguration Features;

        /// <summary>
        /// The accessors discard handlers, so subscribing never fails and no handler is ever
        /// called.
        /// </summary>
        public event EventHandler<bool> ProductConfigLoadCompleted { add { } remove { } }
        public void Init(ILanguageClientManager clientManager, IAuthenticationManager authManager, ICopilotOutputWindow outputWindow) { }
        public Task LoadProductConfigAsync() => Task.CompletedTask;
        /// <summary>
        /// Callers that check for a loaded product configuration see none.
        /// </summary>
        public ProductConfiguration GetProductConfig() => null;
        public AuthenticationConfiguration GetAuthenticationConfig() => null;
        public ChatConfiguration GetChatConfig() => null;
        public FeatureTogglesConfiguration GetFeatureTogglesConfig() => Toggles;
        public LinksConfiguration GetLinksConfig() => null;
        public ProductFeaturesConfiguration GetFeaturesConfig() => Features;
        public PromptMessagesConfiguration GetPromptMessagesConfig() => Prompts;
        public List<TelemetryConfiguration> GetTelemetrysConfig() => null;
        public TelemetryConfiguration GetTelemetry(string type) => null;
        public UpdatesConfiguration GetUpdatesConfig() => null;
        public WebviewConfiguration GetWebviewConfig() => null;
        public List<ModelConfiguration> GetModelsConfig() => null;
        public string GetAuthType() => null;
        public bool IsGFAuth() => false;
        public bool IsSolvevexCloudAuth() => false;
        public bool IsCustomTokenAuth() => false;
        public bool IsMultipleAuth() => false;
        public bool IsExternalLinkV2Auth() => false;
        public string GetRuntimeEndpoint() => null;
        public bool IsDisableUpDate() => false;
        public void SetRuntimeEndpoint(string runtimeEndpoint) { }
    }
}
