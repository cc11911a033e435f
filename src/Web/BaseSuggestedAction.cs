/*
 * Base for editor light-bulb actions that pass a chat request to a chat manager when chosen.
 * Subclasses supply a title, read once in the constructor to build the fixed display text, and a
 * chat action, built again on each Invoke. Invoke must run on the UI thread and does nothing when
 * the chat action is null. No nested action sets, icon, preview flag or telemetry id are offered.
 */
using WelriFen.Extension.Web.Models;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Controls;
using System.Windows;
using WelriFen.Resources;
using System.Windows.Documents;
using Microsoft.VisualStudio.Utilities;

namespace WelriFen.Extension.Web
{
    /// <summary>
    /// 创建一个 action
    /// </summary>
    internal abstract class BaseSuggestedAction : ISuggestedAction
    {
        internal readonly ICopilotChatManager CopilotChatManager;

        public BaseSuggestedAction(ICopilotChatManager copilotChatManager)
        {
            CopilotChatManager = copilotChatManager;
            // GetTitle runs from the base constructor before any derived constructor body, so an
            // override must not rely on fields that the derived constructor sets.
            DisplayText = string.Format(CopilotResource.ProductShowName + "：" + GetTitle());
        }

        public abstract string GetTitle();

        public abstract ChatWithAction GetChatAction();

        public Task<object> GetPreviewAsync(CancellationToken cancellationToken)
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Padding = new Thickness(5.0);
            textBlock.Inlines.Add(new Run
            {
                Text = ""
            });
            return Task.FromResult<object>(textBlock);
        }

        public Task<IEnumerable<SuggestedActionSet>> GetActionSetsAsync(CancellationToken cancellationToken)
        {
            // Returns null rather than an empty sequence, in line with HasActionSets being false.
            return Task.FromResult<IEnumerable<SuggestedActionSet>>(null);
        }

        public bool HasActionSets => false;

        public string DisplayText
        {
            get; 
        }

        public ImageMoniker IconMoniker => default;

        public string IconAutomationText => null;

        public string InputGestureText => null;

        public bool HasPreview => false;

        public void Invoke(CancellationToken cancellationToken)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Invoke));
            var chatAction = GetChatAction();
            if (chatAction == null) return;

            // The returned task is not awaited, so Invoke returns once the request has started.
            this.CopilotChatManager.ChatWithActionAsync(chatAction);
        }

        public void Dispose() { }

        public bool TryGetTelemetryId(out System.Guid telemetryId)
        {
            // Reports no telemetry id by returning false with an empty Guid.
            telemetryId = Guid.Empty;
            return false;
        }
    }
}
