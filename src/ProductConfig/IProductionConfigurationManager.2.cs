using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Logging;

namespace WelriFen.Extension.ProductConfig
{
    /// <summary>
    /// Init must be called with its dependencies before LoadProductConfigAsync is used.
    /// </summary>
    internal interface IProductionConfigurationManager
    {
        void Init(ILanguageClientManager clientManager, IAuthenticationManager authManager, ICopilotOutputWindow outputWindow);

        /// <summary>
        /// Completion is signalled through ProductConfigLoadCompleted with a success flag.
        /// </summary>
        Task LoadProductConfigAsync();

        ProductConfiguration GetProductConfig();

        AuthenticationConfiguration GetAuthenticationConfig();

        ChatConfiguration GetChatConfig();

        FeatureTogglesConfiguration GetFeatureTogglesConfig();

        LinksConfiguration GetLinksConfig();

        ProductFeaturesConfiguration GetFeaturesConfig();

        PromptMessagesConfiguration GetPromptMessagesConfig();

        List<TelemetryConfiguration> GetTelemetrysConfig();

        /// <summary>
        /// Looks up one telemetry entry by its type key.
        /// </summary>
        TelemetryConfiguration GetTelemetry(string type);

        UpdatesConfiguration GetUpdatesConfig();

        WebviewConfiguration GetWebviewConfig();

        List<ModelConfiguration> GetModelsConfig();

        /// <summary>
        /// Returns one of the AuthenticationType strings; the Is*Auth checks test against these.
        /// </summary>
        string GetAuthType();

        bool IsGFAuth();

        bool IsSolvevexCloudAuth();

        bool IsCustomTokenAuth();

        bool IsMultipleAuth();

        bool IsExternalLinkV2Auth();

        string GetRuntimeEndpoint();

        /// <summary>
        /// Overrides the runtime endpoint that GetRuntimeEndpoint returns.
        /// </summary>
        void SetRuntimeEndpoint(string runtimeEndpoint);

        event EventHandler<bool> ProductConfigLoadCompleted;
    }
}
