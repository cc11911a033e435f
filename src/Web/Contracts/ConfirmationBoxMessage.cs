/*
 * Declares the confirmation-box web message and a set of chat constants. The constants are theme
 * names, JavaScript snippets the web page runs to switch its theme and record its source platform,
 * and raffle slash commands together with the reply given for them.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    internal class ConfirmationBoxMessage : IDEWebMessage<string>
    {
        public const string CMD = "telralio/confirmation-box";

        public ConfirmationBoxMessage()
        {
            Command = CMD;
        }
    }

    internal class ChatConstant
    {
        // 主题
        public const string ThemeDark = "dark";
        public const string ThemeLight = "light";
        // web端切换浅色、深色主题
        public const string ChangeThemeScriptLight = "document.body.classList.remove('vscode-dark');\ndocument.body.classList.toggle('vscode-light');";
        public const string ChangeThemeScriptDark = "document.body.classList.remove('vscode-light');\ndocument.body.classList.toggle('vscode-dark');";
        //　web端显示来源平台
        public const string ScriptPlatform = "window.platform = 'Visual Studio';";
        /// <summary>
        /// Commands here are matched as whole strings, each including its leading slash.
        /// </summary>
        public static readonly string[] RaffleCommands = { "/查看命运的齿轮", "/专属奖励", "/1024" };
        public const string RaffleErrResponse = "很抱歉，Visual Studio 不支持当前活动。\n如需参加活动，请选择工蜂IDE、VSCode或JetBrains 进行体验与查询\n>>[查看本次活动](http://https://kb.example/group/git/articles/show/558285)<<\n如需咨询，请企微联系helpdesk01\n";
        public const string AGENT_TECH_1024 = "1024";
    }
}
