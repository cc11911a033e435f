/*
 * Adds Copilot chat commands to the editor's light-bulb menu for text of any content type. The MEF
 * provider builds a source for each view and buffer and gives it the imported chat, auth and
 * configuration services. The source offers actions only while Enable holds: the suggested-actions
 * feature is not disabled in the features config, the language server is running and the user is
 * signed in. Each action subclass supplies a menu title and a ChatWithAction with its prompt, type
 * and source, and passes the chat manager to the shared base.
 */
using WelriFen.Extension.Auth;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Web.Models;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelriFen.Extension.Web
{
    [Export(typeof(ISuggestedActionsSourceProvider))]
    [Name("WelriFenChatActions")]
    [ContentType("any")]
    internal class CopilotChatActionsSourceProvider : ISuggestedActionsSourceProvider
    {
        [Import]
        internal ITextStructureNavigatorSelectorService NavigatorService { get; set; }

        [Import]
        internal ICopilotChatManager CopilotChatManager { get; set; }

        [Import]
        internal IAuthenticationManager AuthManager { get; set; }

        [Import]
        internal IProductionConfigurationManager ProductConfigManager { get; set; }

        /// <summary>
        /// Every source gets the same three services, whatever view or buffer it is for.
        /// </summary>
        public ISuggestedActionsSource CreateSuggestedActionsSource(ITextView textView, ITextBuffer textBuffer)
        {
            return new CopilotChatActionsSource(CopilotChatManager, AuthManager, ProductConfigManager);
        }

        /// <summary>
        /// A missing features config counts as not disabled: null gives false through ??, and the
        /// negation makes it true, so only an explicit true hides the actions. Must run on the UI
        /// thread.
        /// </summary>
        public static bool Enable(ICopilotChatManager copilotChatManager, IAuthenticationManager authManager, IProductionConfigurationManager productConfigManager)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            return !(productConfigManager.GetFeaturesConfig()?.VsSuggestedActionsDisabled ?? false) && copilotChatManager.IsLanguageServerRunning() && authManager.IsAuthenticated;
        }
    }

    internal class CopilotChatActionsSource : ISuggestedActionsSource
    {
        internal readonly ICopilotChatManager CopilotChatManager;
        internal readonly IAuthenticationManager AuthManager;
        internal readonly IProductionConfigurationManager ProductConfigManager;

        public CopilotChatActionsSource(ICopilotChatManager copilotChatManager, IAuthenticationManager authManager, IProductionConfigurationManager productConfigManager)
        {
            CopilotChatManager = copilotChatManager;
            AuthManager = authManager;
            ProductConfigManager = productConfigManager;
        }

        public async Task<bool> HasSuggestedActionsAsync(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
        {
            // Enable needs the UI thread, so the check waits for the switch.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            return CopilotChatActionsSourceProvider.Enable(CopilotChatManager, AuthManager, ProductConfigManager);
        }

        [Obsolete]
        public IEnumerable<SuggestedActionSet> GetSuggestedActions(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
        {
            // Checks Enable again on each call, so the actions disappear once the server stops or
            // the user signs out.
            ThreadHelper.ThrowIfNotOnUIThread();

            if (CopilotChatActionsSourceProvider.Enable(CopilotChatManager, AuthManager, ProductConfigManager))
            {
                // Menu order is explain, comments and fix, then the optional variable naming, then
                // tests.
                List<ISuggestedAction> actions = new List<ISuggestedAction>
                {
                    new ExplainAction(CopilotChatManager),
                    new CommentsAction(CopilotChatManager),
                    new FixAction(CopilotChatManager)                
                };
                // Variable naming appears only when ChatNameVariable is true; a missing config
                // hides it.
                if(ProductConfigManager.GetFeaturesConfig()?.ChatNameVariable ?? false)
                {
                    actions.Add(new NameVariableAction(CopilotChatManager));
                }
                actions.Add(new TestAction(CopilotChatManager));

                // All actions go into a single set, so they show as one group.
                return new[] { new SuggestedActionSet(actions) };
            }
            else
            {
                return Enumerable.Empty<SuggestedActionSet>();
            }
        }

        public event EventHandler<EventArgs> SuggestedActionsChanged;

        public void Dispose()
        {
            
        }

        /// <summary>
        /// Returning false with an empty id reports that this source has no telemetry id.
        /// </summary>
        public bool TryGetTelemetryId(out Guid telemetryId)
        {
            telemetryId = Guid.Empty;
            return false;
        }
    }

    internal class ExplainAction : BaseSuggestedAction
    {
        public ExplainAction(ICopilotChatManager copilotChatManager) : base(copilotChatManager)
        {

        }

        /// <summary>
        /// Explain and comments share the type explainCode and differ only in their prompts.
        /// </summary>
        public override ChatWithAction GetChatAction()
        {
            return new ChatWithAction
            {
                Prompt = "@workspace /explain",
                Type = "explainCode",
                Source = "menu-shortcut"
            };
        }
        public override string GetTitle()
        {
            return "解释代码";
        }
    }

    internal class CommentsAction : BaseSuggestedAction
    {
        public CommentsAction(ICopilotChatManager copilotChatManager) : base(copilotChatManager)
        {

        }
        public override ChatWithAction GetChatAction()
        {
            return new ChatWithAction
            {
                Prompt = "@workspace /comments",
                Type = "explainCode",
                Source = "menu-shortcut"
            };
        }
        public override string GetTitle()
        {
            return "补全注释";
        }
    }

    class TestAction : BaseSuggestedAction
    {
        public TestAction(ICopilotChatManager copilotChatManager) : base(copilotChatManager) { }

        public override ChatWithAction GetChatAction()
        {
            // Tests also uses the type explainCode, with its own prompt.
            return new ChatWithAction { Prompt = "@workspace /tests", Type = "explainCode", Source = "menu-shortcut" };
        }

        public override string GetTitle()
        {
            return "生成测试";
        }
    }

    class FixAction : BaseSuggestedAction
    {
        public FixAction(ICopilotChatManager copilotChatManager) : base(copilotChatManager) { }

        public override ChatWithAction GetChatAction()
        {
            // Fix is the one action that uses the type spotBug.
            return new ChatWithAction { Prompt = "@workspace /fix", Type = "spotBug", Source = "menu-shortcut" };
        }

        public override string GetTitle()
        {
            return "修复代码";
        }
    }

    class NameVariableAction : BaseSuggestedAction
    {
        public NameVariableAction(ICopilotChatManager copilotChatManager) : base(copilotChatManager) { }

        public override ChatWithAction GetChatAction()
        {
            // name-var serves as both the prompt command and the type.
            return new ChatWithAction { Prompt = "@workspace /name-var", Type = "name-var", Source = "menu-shortcut" };
        }

        public override string GetTitle()
        {
            return "变量命名";
        }
    }
}
