using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Holds only the command ID 4101 in the shared command set; no handler is registered here.
    /// </summary>
    internal class WorkthroughCommand
    {
        internal static readonly CommandID CommandID = new CommandID(CommandManager.CommandSet, 4101);

        public WorkthroughCommand()
        {
        }
    }
}
