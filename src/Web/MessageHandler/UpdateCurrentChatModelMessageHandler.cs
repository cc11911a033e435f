/*
 * One command both reads and writes the selected chat model name kept under the "ChatModel"
 * setting. An empty payload is a query and is answered with the stored name, or "" if none is
 * stored. A non-empty payload replaces the stored name.
 */
using WelriFen.Extension.SettingsStorage;
using WelriFen.Extension.Web.Contracts;
using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;

namespace WelriFen.Extension.Web.MessageHandler
{
    [Export("telralio/update-current-chat-model", typeof(IWebMessageHandler))]
    internal class UpdateCurrentChatModelMessageHandler : AbstractWebMessageHandler<UpdateCurrentChatModelMessage>
    {
        [Import]
        internal readonly ICopilotChatManager CopilotChatManager = default;

        public override async Task InternalMessageAsync(UpdateCurrentChatModelMessage message)
        {
            if (message == null)
            {
                return;
            }
            var currentModelName = await SettingsStorageManager.Instance.GetStringValueAsync("ChatModel") ?? ""; // 当前模型名字
            if (string.IsNullOrEmpty(message.Payload)) // 如果acquire传空时，取出currentModelName再返回web端
            {        
                var checkChatModelMessage = new UpdateCurrentChatModelMessage()
                {
                    Payload = currentModelName
                };
                await CopilotChatManager.SendMessageToWebAsync(checkChatModelMessage);
                return;
            }

            // A write sends nothing back, so only queries get a reply.
            await SettingsStorageManager.Instance.SetStringValueAsync("ChatModel", message.Payload);
        }
    }
}
