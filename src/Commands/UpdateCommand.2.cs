using WelriFen.Extension.Auth;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Menu command that installs the newer version reported by the status manager; it shows only
    /// while the language server runs and a newer version is known.
    /// </summary>
    internal class UpdateCommand
    {
        private readonly CommandID CommandID = new CommandID(CommandManager.CommandSet, 66);
        private readonly OleMenuCommandService CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IAuthenticationManager AuthManager;
        private readonly IStatusManager StatusManager;
        private readonly ICopilotOutputWindow OutputWindow;

        private OleMenuCommand m_command;


        public UpdateCommand(OleMenuCommandService commandService, ICopilotChatManager copilotChatManager,
            IProductionConfigurationManager productConfigManager, IAuthenticationManager authManager,
            IStatusManager statusManager, ICopilotOutputWindow outputWindow)
        {
            CommandService = commandService;
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productConfigManager;
            AuthManager = authManager;
            StatusManager = statusManager;
            OutputWindow = outputWindow;
        }

        /// <summary>
        /// 初始化函数
        /// </summary>
        public async Task RegisteAsync()
        {
            // 检查依赖
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (CommandService == null)
            {
                return;
            }

            // The same handler pair serves execute and status queries; without AddCommand here the
            // menu item stays hidden and inert.
            m_command = new OleMenuCommand(OnExecuteCommand, null, OnQueryCommandStatus, CommandID);
            CommandService.AddCommand(m_command);
        }

        private void OnExecuteCommand(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnExecuteCommand");
            // Only OleMenuCommand senders carry a CommandID to compare, so any other sender is
            // ignored.
            if (!(sender is OleMenuCommand mc))
            {
                return;
            }

            // 不是当前命令
            if (m_command.CommandID.ID != mc.CommandID.ID)
            {
                return;
            }

            // 开启更新
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await UpdateUtilities.InstallUpdateAsync(StatusManager.GetNewVersion(), OutputWindow);
            });
        }

        /// <summary>
        /// 处理command的状态
        /// </summary>
        private void OnQueryCommandStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnExecuteCommand");

            if (!(sender is OleMenuCommand mc))
            {
                return;
            }

            // With no product configuration the item is disabled before the ID check, so it never
            // enables until configuration loads.
            if (ProductConfigManager.GetProductConfig() == null)
            {
                mc.Enabled = false;
                return;
            }

            // 不是当前命令
            if (m_command.CommandID.ID != mc.CommandID.ID)
            {
                return;
            }

            var ver = StatusManager.GetNewVersion();
            // Enabled and Visible move together: the item appears only when an update exists and
            // the language server is up.
            var flag = CopilotChatManager.IsLanguageServerRunning() && ver != null;
            mc.Enabled = flag;
            mc.Visible = flag;
            // The label keeps its default text when the new version string is blank, e.g.
            // "立即更新（1.2.0 -> 1.3.0）" when it is set.
            if (ver != null && !string.IsNullOrWhiteSpace(ver.Version))
            {
                mc.Text = $"立即更新（{ThisAssembly.PackageVersion} -> {ver.Version}）";
            }

        }

    }

}
