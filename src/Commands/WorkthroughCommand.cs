/*
 * Holds only a command ID, pairing CommandManager.CommandSet with ID 4101.
 */
using System.ComponentModel.Design;

namespace WelriFen.Extension.Commands
{
    internal class WorkthroughCommand
    {
        internal static readonly CommandID CommandID = new CommandID(
            CommandManager.CommandSet, 4101);
    }
}
