/*
 * Contract for the chat web view. It sends actions and messages to the WebView2 page, reports
 * language server and auth state, starts authentication, navigates, and keeps an
 * enterprise-switching flag. SendMessageToWebAsync defaults to JSON output that skips null values.
 */
using WelriFen.Extension.Logging;
using WelriFen.Extension.Web.Models;
using Microsoft.Web.WebView2.Wpf;
using System.Threading.Tasks;

namespace WelriFen.Extension.Web;

internal interface ICopilotChatManager
{
    Task ChatWithActionAsync(ChatWithAction chatAction);

    WebView2 GetWebView();

    bool IsLanguageServerRunning();

    Task OnViewReadyAsync();

    Task BeginAuthAsync();

    Task<bool> SendMessageToWebAsync(object obj, bool isjson = true, bool ignoreNullValue = true);
    bool WebviewIsAuth();
    void Navigate();
    bool IsSwitchingEnterprise();
    void SetSwitchingEnterprise(bool isSwitching);

    ICopilotOutputWindow OutputWindow { get; }
}
