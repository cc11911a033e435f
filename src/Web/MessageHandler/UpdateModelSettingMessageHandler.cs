/*
 * Handles the model settings JSON kept under "modelSetting". An empty payload is an acquire: the
 * stored string is sent back to the web view. A non-empty payload is a save. Either way the string
 * is then stored, applied to the language client through LspModelsWithModelSettingsHelper, and the
 * resulting model list is sent as a ProductModelsMessage.
 */
using WelriFen.Extension.SettingsStorage;
using WelriFen.Extension.Web.Contracts;
using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using WelriFen.Extension.Web.Models;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Languages;

namespace WelriFen.Extension.Web.MessageHandler
{
    [Export("telralio/update-model-setting", typeof(IWebMessageHandler))]
    internal class UpdateModelSettingMessageHandler : AbstractWebMessageHandler<UpdateModelSettingMessage>
    {
        [Import]
        internal readonly ICopilotChatManager CopilotChatManager = default;

        [Import]
        internal readonly IProductionConfigurationManager ProductConfigManager = default;

        [Import]
        internal readonly ILanguageClientManager ClientManager = default;

        public override async Task InternalMessageAsync(UpdateModelSettingMessage message)
        {
            if (message == null)
            {
                return;
            }
            var modelSettingStr = message.Payload; // 前端强行保存时返回非空，acquire时返回空字符串
            if (string.IsNullOrEmpty(message.Payload)) // 如果acquire传空时，取出modelSetting再返回web端
            {
                modelSettingStr = await SettingsStorageManager.Instance.GetStringValueAsync("modelSetting");

            }
            // When the payload is empty and nothing is stored, the handler returns before any
            // reply, so the web view gets no answer to its acquire.
            if (string.IsNullOrEmpty(modelSettingStr))
            {
                return;
            }
            // 来自前端的异步acquire，返回存储的配置信息
            if (string.IsNullOrEmpty(message.Payload)) // 如果acquire传空时，取出modelSetting再返回web端
            {
                var checkUpdateModelSettingMessage = new UpdateModelSettingMessage()
                {
                    Payload = modelSettingStr
                };
                await CopilotChatManager.SendMessageToWebAsync(checkUpdateModelSettingMessage);
            }

            // On an acquire this writes back the same string that was just read.
            await SettingsStorageManager.Instance.SetStringValueAsync("modelSetting", modelSettingStr);
            // 更新lsp配置并发送lsp工蜂聊天-获取模型信息
            var models = await LspModelsWithModelSettingsHelper.GetLspModelsWithModelSettingsAsync(ProductConfigManager, ClientManager, modelSettingStr);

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
