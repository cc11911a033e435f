/*
 * Declares the options shown for inline code completion, reads their stored values back as typed
 * properties, and opens the matching Tools > Options page. Groups describes each setting's key,
 * default, label and description. The properties read values by those same keys through GetValue.
 * The two callbacks on the last two settings take values from a config object.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using WelriFen.Extension.Options.Models;

namespace WelriFen.Extension.Options
{
    internal class CopilotOptions : CopilotOptionsBase
    {
        internal static readonly CopilotOptions Instance = new CopilotOptions();
        /// <summary>
        /// This is built anew on every read, so each caller gets a fresh list. The three key
        /// strings here must match the keys that the properties below pass to GetValue.
        /// </summary>
        internal override IReadOnlyList<SettingsGroup> Groups => new List<SettingsGroup>
        {
            new SettingsGroup("Copilot 补全", new List<Setting>()
            {
                new BoolSetting("AutoCodeCompletion", defaultValue: true, "启用 Copilot 补全", "是否自动触发代码补全。开启后，回车，停顿等操作均会触发代码补全；\n若关闭选项，可通过\"ALT + C\"手动触发补全"),
                new BoolSetting("CodelensForComments", defaultValue: true, "Enable Codelens For Comments", "启用代码注释上方关于 DeepSeek-V3 的操作提示", (config) => config?.EnableCodelensForComments ?? true),
                new BoolSetting("NextEditSuggestions", defaultValue: false, "Copilot Next Edit Suggestion", "启用下一个代码编辑预测 (NES)", (config) => config.LocalDiffHistoryEnabled),
            })
        };

        internal bool AutoCodeCompletion => GetValue<bool>("AutoCodeCompletion");
        internal bool CodelensForComments => GetValue<bool>("CodelensForComments");
        internal bool NextEditSuggestions => GetValue<bool>("NextEditSuggestions");

        internal void OpenOptions()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var shell = Package.GetGlobalService(typeof(SVsUIShell)) as IVsUIShell;
            if (shell != null)
            {
                // The page is identified by the GUID of the CopilotOptionsPage type. That GUID is
                // passed as a string argument to the standard Tools Options command.
                var pageGuid = typeof(CopilotOptionsPage).GUID;
                var commandSet = VSConstants.GUID_VSStandardCommandSet97;
                object argument = pageGuid.ToString();
                // PostExecCommand queues the command instead of running it immediately, so the
                // options dialog opens after this method has returned.
                shell.PostExecCommand(ref commandSet, (uint)VSConstants.VSStd97CmdID.ToolsOptions, 0, ref argument);
            }
        }
    }
}
