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
using WelriFen.Extension.Web.Models;
using WelriFen.Extension.Auth;

namespace WelriFen.Extension.Web
{
    [Export(typeof(ISuggestedActionsSourceProvider))]
    [Name("WelriFenChatActions")]
    [ContentType("any")]
    class CopilotChatActionsSourceProvider : ISuggestedActionsSourceProvider
    {
        [Import]
        internal readonly ITextStructureNavigatorSelectorService NavigatorService;
        [Import]
        internal readonly ICopilotChatManager CopilotChatManager;
        [Import]
        internal readonly IAuthenticationManager AuthManager;

        public ISuggestedActionsSource CreateSuggestedActionsSource(ITextView textView, ITextBuffer textBuffer)
        {
            return new CopilotChatActionsSource(this.CopilotChatManager, this.AuthManager);
        }

        /// <summary>
        /// Actions appear only when the language server is running and the user is signed in; must
        /// be called on the UI thread.
        /// </summary>
        public static bool Enable(ICopilotChatManager CopilotChatManager, IAuthenticationManager AuthManager)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            return CopilotChatManager.IsLanguageServerRunning() && AuthManager.IsAuthenticated;
        }
    }

    class CopilotChatActionsSource : ISuggestedActionsSource
    {
        internal readonly ICopilotChatManager CopilotChatManager;
        internal readonly IAuthenticationManager AuthManager;

        public CopilotChatActionsSource(ICopilotChatManager copilotChatManager, IAuthenticationManager authManager)
        {
            this.CopilotChatManager = copilotChatManager;
            AuthManager = authManager;
        }

        /// <summary>
        /// Switches to the UI thread because Enable asserts it.
        /// </summary>
        public async Task<bool> HasSuggestedActionsAsync(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                
            return CopilotChatActionsSourceProvider.Enable(this.CopilotChatManager, AuthManager);
        }

        [Obsolete]
        public IEnumerable<SuggestedActionSet> GetSuggestedActions(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (CopilotChatActionsSourceProvider.Enable(this.CopilotChatManager, AuthManager))
            {
                // All five actions are offered together in one set, in this order in the light
                // bulb menu.
                return new[]
                {
                    new SuggestedActionSet(new ISuggestedAction[]
                    {
                        new ExplainAction(this.CopilotChatManager),

                        new CompletionAction(this.CopilotChatManager),

                        new FixAction(this.CopilotChatManager),

                        new NameVariableAction(this.CopilotChatManager),

                        new TestAction(this.CopilotChatManager)
                    }),
                };
            }

            return Enumerable.Empty<SuggestedActionSet>();
        }

        #region Unuse

#pragma warning disable 67
        public event EventHandler<EventArgs> SuggestedActionsChanged;
#pragma warning restore 67

        public void Dispose() { }

        public bool TryGetTelemetryId(out Guid telemetryId)
        {
            telemetryId = Guid.Empty;
            return false;
        }

        #endregion
    }

    class ExplainAction : BaseSuggestedAction
    {
        public ExplainAction(ICopilotChatManager copilotChatManager) : base(copilotChatManager) { }

        public override ChatWithAction GetChatAction()
        {
            return new ChatWithAction { Prompt = "@workspace /explain", Type = "explainCode", Source = "menu-shortcut" };
        }

        public override string GetTitle()
        {
            return "解释代码";
        }
    }

    class CompletionAction : BaseSuggestedAction
    {
        public CompletionAction(ICopilotChatManager copilotChatManager) : base(copilotChatManager) { }

        public override ChatWithAction GetChatAction()
        {
            // Uses the same Type as explain and tests; only the Prompt tells these actions apart.
            return new ChatWithAction { Prompt = "@workspace /comments", Type = "explainCode", Source = "menu-shortcut" };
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
            return new ChatWithAction { Prompt = "@workspace /nameVariable", Type = "nameVariable", Source = "menu-shortcut" };
        }

        public override string GetTitle()
        {
            return "变量命名";
        }
    }
}
