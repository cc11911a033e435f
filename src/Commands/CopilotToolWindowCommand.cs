/*
 * Registers a menu command that opens the chat tool window. RegisterAsync switches to the UI
 * thread and adds the command with an execute handler and a status handler. The status handler
 * disables the command when no product configuration exists, and otherwise sets Enabled from
 * whether the language server is running. Execution goes through the static ShowWindow, which
 * depends on the shared static packageSelf being assigned beforehand.
 */
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Views.ToolWindow;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;

namespace WelriFen.Extension.Commands
{
    internal sealed class CopilotToolWindowCommand
    {
        /// <summary>
        /// Shared by all instances and read by the static ShowWindow; while it is null, ShowWindow
        /// returns without opening anything.
        /// </summary>
        public static AsyncPackage packageSelf;
        /// <summary>
        /// Command ID 49 within the shared command set; both handlers compare the sender's ID
        /// against this one.
        /// </summary>
        private readonly CommandID CommandID = new CommandID(CommandManager.CommandSet, 49);
        private readonly OleMenuCommandService CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private OleMenuCommand m_command;

        public CopilotToolWindowCommand(OleMenuCommandService commandService, ICopilotChatManager copilotChatManager,
            IProductionConfigurationManager productConfigManager, AsyncPackage package)
        {
            CommandService = commandService;
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productConfigManager;
        }

        /// <summary>
        /// 初始化函数
        /// </summary>
        public async Task RegisterAsync()
        {
            // 检查依赖
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // Without a command service the command is never added, so neither handler is ever
            // invoked.
            if (CommandService == null)
            {
                return;
            }

            m_command = new OleMenuCommand(OnExecuteCommand, null, OnQueryCommandStatus, CommandID);
            CommandService.AddCommand(m_command);
        }

        private void OnExecuteCommand(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnExecuteCommand");
            if (!(sender is OleMenuCommand mc))
            {
                return;
            }

            // 不是当前命令
            if (m_command.CommandID.ID != mc.CommandID.ID)
            {
                return;
            }

            // 开启面板
            ShowWindow();
        }

        public static void ShowWindow()
        {
            if (packageSelf == null)
            {
                return;
            }
            // Started without awaiting, so ShowWindow returns before the window appears and the
            // exception below ends up in the unobserved task rather than reaching the caller.
            packageSelf.JoinableTaskFactory.RunAsync(async () =>
            {

                var window = await packageSelf.ShowToolWindowAsync(typeof(CopilotToolWindow), 0, true, packageSelf.DisposalToken);
                if ((window == null) || (window.Frame == null))
                {
                    throw new NotSupportedException("Cannot create tool window");
                }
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

            // Checked before the ID match, so a missing configuration disables any OleMenuCommand
            // routed here, not just this one.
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

            // Evaluated again on each status query, so the command becomes enabled once the
            // language server starts.
            mc.Enabled = CopilotChatManager.IsLanguageServerRunning();
        }

    }

}
