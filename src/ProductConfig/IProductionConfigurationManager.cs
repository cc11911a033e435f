/*
 * Contract for the product configuration store. Init supplies the language client, the
 * authentication manager and the output window. A load step and a completion event carrying a bool
 * cover fetching. Getters return either the whole configuration or one section of it, such as
 * auth, chat, links, telemetry, models or webview. GetAuthType and the Is...Auth predicates
 * classify the authentication mode, and the runtime endpoint can be both read and overwritten.
 */
using WelriFen.Extension.Auth;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelriFen.Extension.ProductConfig;

internal interface IProductionConfigurationManager
{
    void Init(ILanguageClientManager clientManager, IAuthenticationManager authManager, ICopilotOutputWindow outputWindow);

    Task LoadProductConfigAsync();

    event EventHandler<bool> ProductConfigLoadCompleted;

    ProductConfiguration GetProductConfig();

    AuthenticationConfiguration GetAuthenticationConfig();

    ChatConfiguration GetChatConfig();

    FeatureTogglesConfiguration GetFeatureTogglesConfig();

    LinksConfiguration GetLinksConfig();

    ProductFeaturesConfiguration GetFeaturesConfig();

    PromptMessagesConfiguration GetPromptMessagesConfig();

    List<TelemetryConfiguration> GetTelemetrysConfig();

    TelemetryConfiguration GetTelemetry(string type);

    UpdatesConfiguration GetUpdatesConfig();

    WebviewConfiguration GetWebviewConfig();

    List<ModelConfiguration> GetModelsConfig();

    string GetAuthType();

    bool IsGFAuth();
    bool IsSolvevexCloudAuth();
    bool IsCustomTokenAuth();
    bool IsMultipleAuth();
    bool IsExternalLinkV2Auth();

    string GetRuntimeEndpoint();

    bool IsDisableUpDate();
    void SetRuntimeEndpoint(string runtimeEndpoint);
}
