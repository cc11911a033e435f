/*
 * Turns the saved model settings JSON into chat model configs, sends them to the language client,
 * and returns the models the client reports. ProductModelsMessageHandler reads the stored
 * "modelSetting" string, runs the helper, and sends the resulting list to the web view as a
 * ProductModelsMessage. UpdateModelSettingMessageHandler calls the same helper after saving
 * settings.
 */
using WelriFen.Extension.Languages;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Web.Contracts;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using WelriFen.Extension.SettingsStorage;
using System;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web.Models;
using System.Collections.Generic;


namespace WelriFen.Extension.Web.MessageHandler
{
    internal class LspModelsWithModelSettingsHelper
    {
        public static async Task<List<ModelConfiguration>> GetLspModelsWithModelSettingsAsync(
            IProductionConfigurationManager productConfigManager,
            ILanguageClientManager clientManager,
            string modelSettingStr)
        {
            // These product-configured models are returned only when the settings can't be read.
            // Once settings parse, the result comes from the language client instead.
            List<ModelConfiguration> models = productConfigManager.GetModelsConfig() ?? new List<ModelConfiguration>();
            var modelSettings = JsonUtilities.DeserializeObject<ModelSettings>(modelSettingStr);
            // Without parsed settings, the language client is not called at all.
            if (modelSettings == null)
            {
                return models;
            }

            var chatModelConfigs = new List<ChatModelConfig>();
            // The official Deepseek entry is added only when both ApiKey and ModelId are
            // non-empty. BaseURL may stay empty.
            var deepseekCm = new ChatModelConfig() { Name = ModelName.Deepseek, ApiProvider = DeepseekApiProvider.Official, BaseURL = modelSettings?.Deepseek?.Deepseek?.BaseUri ?? "", ApiKey = modelSettings?.Deepseek?.Deepseek?.ApiKey ?? "", ModelId = modelSettings?.Deepseek?.Deepseek?.Model ?? "" };
            if (!string.IsNullOrEmpty(deepseekCm.ApiKey) && !string.IsNullOrEmpty(deepseekCm.ModelId))
            {
                chatModelConfigs.Add(deepseekCm);
            }
            // The compatible entry reads the "deepseek-3rd" settings and follows the same
            // key-and-model rule.
            var deepseek3rdCm = new ChatModelConfig() { Name = ModelName.Deepseek, ApiProvider = DeepseekApiProvider.Compatible, BaseURL = modelSettings?.Deepseek?.Deepseek3rd?.BaseUri ?? "", ApiKey = modelSettings?.Deepseek?.Deepseek3rd?.ApiKey ?? "", ModelId = modelSettings?.Deepseek?.Deepseek3rd?.Model ?? "" };
            if (!string.IsNullOrEmpty(deepseek3rdCm.ApiKey) && !string.IsNullOrEmpty(deepseek3rdCm.ModelId))
            {
                chatModelConfigs.Add(deepseek3rdCm);
            }
            var ollamaCm = new ChatModelConfig() { Name = ModelName.Ollama, ApiProvider = OllamaApiProvider.Ollama, BaseURL = modelSettings?.Ollama?.BaseUri ?? "", ApiKey = modelSettings?.Ollama?.ApiKey ?? "", ModelId = modelSettings?.Ollama?.Model ?? "" };
            // Ollama needs BaseURL and ModelId but not ApiKey. For example, settings holding only
            // ollama {baseUri, model} produce a one-entry list.
            if (!string.IsNullOrEmpty(ollamaCm.BaseURL) && !string.IsNullOrEmpty(ollamaCm.ModelId))
            {
                chatModelConfigs.Add(ollamaCm);
            }
            // The list is sent even when it is empty, for example when every field is blank, so
            // the client always receives the current set.
            var modelInfo = await clientManager.SetCurrentChatModelAsync(new ChatModelConfigParams { ConfigInfos = chatModelConfigs });
            // A null reply or null Models gives an empty list. The product-config list is not used
            // as a fallback here.
            return modelInfo?.Models ?? new List<ModelConfiguration>();
        }
    }

    [Export("telralio/product-models", typeof(IWebMessageHandler))]
    internal class ProductModelsMessageHandler : AbstractWebMessageHandler<ProductModelsMessage>
    {
        [Import]
        internal readonly ICopilotChatManager CopilotChatManager = default;

        [Import]
        internal readonly IProductionConfigurationManager ProductConfigManager = default;

        [Import]
        internal readonly ILanguageClientManager ClientManager = default;
        public override async Task InternalMessageAsync(ProductModelsMessage message)
        {
            // A null message gets no reply.
            if (message == null)
            {
                return;
            }
            // "modelSetting" is the same key that UpdateModelSettingMessageHandler writes.
            var modelSettingsStr = await SettingsStorageManager.Instance.GetStringValueAsync("modelSetting");
            var models = await LspModelsWithModelSettingsHelper.GetLspModelsWithModelSettingsAsync(ProductConfigManager, ClientManager, modelSettingsStr);

            var productModelsMessage = new ProductModelsMessage
            {
                Payload = new ProductModelsParams
                {
                    ProductModels = models
                }
            };
            await CopilotChatManager.SendMessageToWebAsync(productModelsMessage);
        }
    }
}
