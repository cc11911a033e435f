using System.Threading.Tasks;
using WelriFen.Extension.Web.Models;
using Microsoft.Web.WebView2.Wpf;

namespace WelriFen.Extension.Web
{
    internal interface ICopilotChatManager
    {
        Task ChatWithActionAsync(ChatWithAction chatAction);

        WebView2 GetWebView();

        bool IsLanguageServerRunning();

        Task OnViewReadyAsync();

        Task BeginAuthAsync();

        /// <summary>
        /// isjson marks obj as already serialized; null values are dropped by default.
        /// </summary>
        Task<bool> SendMessageToWebAsync(object obj, bool isjson, bool ignoreNullValue = true);

        bool WebviewIsAuth();

        void Navigate();

        /// <summary>
        /// The switching flag is set by the caller around an enterprise change.
        /// </summary>
        bool IsSwitchingEnterprise();

        void SetSwitchingEnterprise(bool isSwitching);
    }
}
