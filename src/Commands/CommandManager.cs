/*
 * Creates and registers every menu command once the package has loaded. A single shared MEF
 * instance receives its services by import. InitializeAsync then looks up the menu command service
 * on the main thread and hands it, with the imports each command needs, to each command class,
 * awaiting each registration in turn. The chat commands listed in ChatCommand.CommandIDArray have
 * no class of their own: this class registers them with its own status and execute callbacks,
 * which build a chat request from the command ID and pass it to the chat manager.
 */
using WelriFen.Extension.Auth;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Extension.Suggestion.CommentToCode.Core;
using WelriFen.Extension.TextView;
using WelriFen.Extension.Web;
using WelriFen.Extension.Web.Models;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor.Commanding;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System;
using System.ComponentModel.Design;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Command handler
    /// </summary>
    [Export, PartCreationPolicy(CreationPolicy.Shared)]
    internal class CommandManager
    {
        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("83d5fb2e-74c7-4ff0-a36d-797e57fdf13a");
        #region  [Properties]
        /// <summary>
        /// Null until InitializeAsync finds an OleMenuCommandService; every registration checks it
        /// before adding a command.
        /// </summary>
        private OleMenuCommandService? m_commandService;
        [Import]
        internal readonly ILanguageClientManager ClientManager;
        [Import]
        internal readonly ICopilotChatManager CopilotChatManager;
        [Import]
        internal readonly ICopilotOutputWindow OutputWindow;
        [Import]
        private readonly ITextViewManager TextViewManager;
        /// <summary>
        /// Lazy, so the factory is created only when Value is first read during InitializeAsync.
        /// </summary>
        [Import]
        private readonly Lazy<IEditorCommandHandlerServiceFactory> CommandHandlerServiceFactory;
        [Import]
        private readonly CommentManager CommentManager;
        [Import]
        internal readonly IProductionConfigurationManager ProductConfigManager;
        [Import]
        internal readonly IAuthenticationManager AuthManager;
        [Import]
        internal readonly IStatusManager StatusManager;
        #endregion
        #region  [Commands]
        /// <summary>
        /// Each field holds the instance built in InitializeAsync and stays null until that method
        /// runs.
        /// </summary>
        private LoginCommand                 m_loginCommand;
        private SwitchUserCommand            m_switchUserCommand;
        private TriggerInlineCompletionCommand m_triggerInlineCompletionCommand;
        private AutoCompletionCommand        m_autoCompletionCommand;
        private CopilotToolWindowCommand     m_copilotToolWindowCommand;
        private CheckUpdateCommand           m_checkUpdateCommand;
        private UpdateCommand                m_updateCommand;
        private InstructionsCommand          m_instructionsCommand;
        private FeedbackCommand              m_feedbackCommand;
        private LogoutCommand                m_logoutCommand;
        #endregion
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandManager"/> class.
        /// </summary>
        [ImportingConstructor]
        public CommandManager()
        {
        }
        public async Task InitializeAsync(AsyncPackage package)
        {
            // The service lookup and all registrations run on the UI thread; the disposal token
            // ends the wait if the package is disposed first.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
            // If the service is missing or of another type, m_commandService stays null and every
            // RegisterAsync below returns without adding its command.
            if (await package.GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService commandService)
            {
                m_commandService = commandService;
            }
            m_loginCommand = new LoginCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager);
            await m_loginCommand.RegisterAsync();

            m_switchUserCommand = new SwitchUserCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager, OutputWindow);
            await m_switchUserCommand.RegisterAsync();

            m_triggerInlineCompletionCommand = new TriggerInlineCompletionCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager, TextViewManager, CommandHandlerServiceFactory.Value);
            await m_triggerInlineCompletionCommand.RegisterAsync();

            // This command is held only in a local, unlike the others, but it is registered the
            // same way.
            var triggerCommentToCodeCommand = new TriggerCommentToCodeCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager, TextViewManager, CommandHandlerServiceFactory.Value, CommentManager);

            await triggerCommentToCodeCommand.RegisterAsync();

            m_autoCompletionCommand = new AutoCompletionCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager, StatusManager);
            await m_autoCompletionCommand.RegisterAsync();

            m_copilotToolWindowCommand = new CopilotToolWindowCommand(m_commandService, CopilotChatManager, ProductConfigManager, package);
            await m_copilotToolWindowCommand.RegisterAsync();

            m_checkUpdateCommand = new CheckUpdateCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager, ClientManager, OutputWindow);
            await m_checkUpdateCommand.RegisterAsync();

            m_updateCommand = new UpdateCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager, StatusManager, OutputWindow);
            await m_updateCommand.RegisterAsync();

            m_instructionsCommand = new InstructionsCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager, OutputWindow);
            await m_instructionsCommand.RegisterAsync();

            m_feedbackCommand = new FeedbackCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager, OutputWindow);
            await m_feedbackCommand.RegisterAsync();

            m_logoutCommand   = new LogoutCommand(m_commandService, CopilotChatManager, ProductConfigManager, AuthManager);
            await m_logoutCommand.RegisterAsync();

            // The five chat IDs all share this class's callbacks rather than each having a handler
            // class.
            foreach (var id in ChatCommand.CommandIDArray)
            {
                await RegisterCommandAsync(id);
            }
        }
        /// <summary>
        /// Register command handler
        /// </summary>
        internal async Task RegisterCommandAsync(CommandID commandID)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // Same guard as the command classes: with no service, the chat items are never added.
            if (m_commandService is null)
            {
                return ;
            }
            var menuItem = new OleMenuCommand(OnExecuteCommand, null, OnQueryCommandStatus ,commandID);
            m_commandService.AddCommand(menuItem);
        }
        private void OnQueryCommandStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnExecuteCommand));
            if (sender is not OleMenuCommand oleMenuCommand)
            {
                return;
            }
            // Without a product configuration every chat item is disabled, and the visibility rule
            // below isn't reached.
            if (ProductConfigManager.GetProductConfig() is null)
            {
                oleMenuCommand.Enabled = false;
                return;
            }
            // IndexOf relies on CommandID equality, which compares both the GUID and the number,
            // so only the five registered IDs pass.
            if (Array.IndexOf(ChatCommand.CommandIDArray, oleMenuCommand.CommandID) != -1)
            {
                oleMenuCommand.Enabled = CopilotChatManager.IsLanguageServerRunning() && AuthManager.IsAuthenticated;
            }
            if (ChatCommand.CommandIDNameVariable.Equals(oleMenuCommand.CommandID))
            {
                // When the features configuration is missing, ChatNameVariable falls back to false
                // and the item is hidden; its Enabled state was still set above.
                var visible = ProductConfigManager.GetFeaturesConfig()?.ChatNameVariable ?? false;
                oleMenuCommand.Visible = visible;
            }
        }
        private void OnExecuteCommand(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnExecuteCommand));
            if (sender is not OleMenuCommand oleMenuCommand)
            {
                return;
            }
            // Rejects IDs outside the chat group before looking up a prompt.
            if (Array.IndexOf(ChatCommand.CommandIDArray, oleMenuCommand.CommandID) == -1)
            {
                return;
            }
            ChatWithAction? chatWithAction = ChatCommand.GetPromptAndType(oleMenuCommand.CommandID.ID);
            if (chatWithAction is null)
            {
                return;
            }
            // The returned task isn't awaited, so the handler returns while the chat request is
            // still running.
            CopilotChatManager.ChatWithActionAsync(chatWithAction);
        }
    }
}
