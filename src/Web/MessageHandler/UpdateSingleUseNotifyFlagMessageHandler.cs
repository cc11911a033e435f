/*
 * Keeps one-time notification flags as a name-to-bool dictionary under "SingleUseNotify". Incoming
 * flags are merged into the stored ones, the merged dictionary is sent to the web view, and then
 * it is saved. A null or empty payload changes nothing but still returns and rewrites the stored
 * flags, so it works as a read.
 */
using WelriFen.Extension.SettingsStorage;
using WelriFen.Extension.Web.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;

namespace WelriFen.Extension.Web.MessageHandler
{
    /// <summary>
    /// 一次性弹窗
    /// 通知状态读的时候进行初始化，写的时候只是覆盖，不会破坏这个上下文
    /// </summary>
    [Export("telralio/update-single-use-notify-flag", typeof(IWebMessageHandler))]
    internal class UpdateSingleUseNotifyFlagMessageHandler : AbstractWebMessageHandler<UpdateSingleUseNotifyFlagMessage>
    {
        [Import]
        internal readonly ICopilotChatManager CopilotChatManager = default;

        public override async Task InternalMessageAsync(UpdateSingleUseNotifyFlagMessage message)
        {
            if (message == null)
            {
                return;
            }

            // 前端异步必传的命令数据
            var notificationFlags = new Dictionary<string, bool>();
            var storedFlags = await SettingsStorageManager.Instance.GetObjectValueAsync<Dictionary<string, bool>>("SingleUseNotify");
            // When nothing is stored, the merge starts from an empty dictionary.
            var singleUseInfo = storedFlags ?? new Dictionary<string, bool>();
            notificationFlags = message.Payload;
            if (notificationFlags != null && notificationFlags.Count > 0)
            {
                foreach (var key in notificationFlags.Keys)
                {
                    // Payload values override stored ones key by key, and stored keys missing from
                    // the payload are kept. For example, stored {a:true,b:false} merged with
                    // payload {b:true,c:false} gives {a:true,b:true,c:false}.
                    if (singleUseInfo.ContainsKey(key))
                    {
                        singleUseInfo[key] = notificationFlags[key];
                    }
                    else
                    {
                        singleUseInfo.Add(key, notificationFlags[key]);
                    }
                }
            }
            // 网页端存储数据并向web写回
            var singleUseMessage = new UpdateSingleUseNotifyFlagMessage()
            {
                Payload = singleUseInfo
            };
            // The reply goes out before the save, so the web view already has the merged flags if
            // saving then throws.
            await CopilotChatManager.SendMessageToWebAsync(singleUseMessage);

            await SettingsStorageManager.Instance.SetObjectValueAsync<Dictionary<string, bool>>("SingleUseNotify", singleUseInfo);
        }

    }
}
