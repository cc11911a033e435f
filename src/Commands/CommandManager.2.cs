using WelriFen.Extension.Auth;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Threading.Tasks;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Shared MEF export, so the whole package uses one instance and each command is registered
    /// once.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class CommandManager
    {
        /// <summary>
        /// Command set GUID shared by every command; it must match the menu definition file.
        /// </summary>
        public static readonly Guid CommandSet = new Guid("83d5fb2e-74c7-4ff0-a36d-797e57fdf13a");

        [Import]
        internal readonly ILanguageClientManager ClientManager;

        [Import]
        internal readonly ICopilotChatManager CopilotChatManager;

        [Import]
        internal readonly ICopilotOutputWindow OutputWindow;

        [Import]
        internal readonly IProductionConfigurationManager ProductConfigManager;

        [Import]
        internal readonly IAuthenticationManager AuthManager;

        [Import]
        internal readonly IStatusManager StatusManager;

        private OleMenuCommandService m_commandService;
        private LoginCommand m_loginCommand;
        private SwitchUserCommand m_switchUserCommand;
        private AutoCompletionCommand m_autoCompletionCommand;
        private CopilotToolWindowCommand m_copilotToolWindowCommand;
        private CheckUpdateCommand m_checkUpdateCommand;
        private UpdateCommand m_updateCommand;
        private InstructionsCommand m_instructionsCommand;
        private FeedbackCommand m_feedbackCommand;
        private LogoutCommand m_logoutCommand;

        [ImportingConstructor]
        public CommandManager()
        {

        }

        /// <summary>
        /// Creates and registers every menu command. Runs on the UI thread and stops when the
        /// package is disposed.
        /// </summary>
        public async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);

            OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            // If the service is missing, m_commandService stays null and each RegisteAsync returns
            // without registering.
            if (commandService != null)
            {
                m_commandService = commandService;
            }

            m_loginCommand = new LoginCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager);
            await m_loginCommand.RegisteAsync();
            m_switchUserCommand = new SwitchUserCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager, OutputWindow);
            await m_switchUserCommand.RegisteAsync();
            m_autoCompletionCommand = new AutoCompletionCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager, StatusManager);
            await m_autoCompletionCommand.RegisteAsync();
            m_copilotToolWindowCommand = new CopilotToolWindowCommand(m_commandService, CopilotChatManager, ProductConfigManager, package);
            await m_copilotToolWindowCommand.RegisteAsync();
            m_checkUpdateCommand = new CheckUpdateCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager, ClientManager, OutputWindow);
            await m_checkUpdateCommand.RegisteAsync();
            m_updateCommand = new UpdateCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager, StatusManager, OutputWindow);
            await m_updateCommand.RegisteAsync();
            m_instructionsCommand = new InstructionsCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager, OutputWindow);
            await m_instructionsCommand.RegisteAsync();
            m_feedbackCommand = new FeedbackCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager, OutputWindow);
            await m_feedbackCommand.RegisteAsync();
            m_logoutCommand = new LogoutCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager);
            await m_logoutCommand.RegisteAsync();
            // Chat commands share the handlers below instead of each having its own class.
            foreach (var commandID in ChatCommand.CommandIDArray)
            {
                await RegisterCommandAsync(commandID);
            }
        }

        internal async Task RegisterCommandAsync(CommandID commandID)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (m_commandService == null) return;

            OleMenuCommand command = new OleMenuCommand(OnExecuteCommand, null, OnQueryCommandStatus, commandID);
            m_commandService.AddCommand(command);
        }

        /// <summary>
        /// Status handler shared by every chat command.
        /// </summary>
        private void OnQueryCommandStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnExecuteCommand");

            if (sender is not OleMenuCommand command) return;
            // 隐藏产品入口
            if (ProductConfigManager.GetProductConfig() == null)
            {
                command.Enabled = false;
                return;
            }
            // CommandID compares by GUID and number, so IndexOf finds the matching entry in the
            // array.
            if (Array.IndexOf(ChatCommand.CommandIDArray, command.CommandID) != -1)
            {
                command.Enabled = CopilotChatManager.IsLanguageServerRunning() && AuthManager.IsAuthenticated;
            }
        }

        private void OnExecuteCommand(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnExecuteCommand");

            if (sender is not OleMenuCommand command) return;
            if (Array.IndexOf(ChatCommand.CommandIDArray, command.CommandID) == -1) return;

            var chatWithAction = ChatCommand.GetPromptAndType(command.CommandID.ID);
            if (chatWithAction == null) return;
            // Fire and forget: the menu handler returns at once and errors from the chat call are
            // not observed here.
            _ = CopilotChatManager.ChatWithActionAsync(chatWithAction);
        }
    }
}
