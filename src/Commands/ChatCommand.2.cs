using WelriFen.Extension.Web;
using WelriFen.Extension.Web.Models;
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Maps the chat context-menu command IDs to the chat prompt each one sends.
    /// </summary>
    internal sealed class ChatCommand
    {
        internal static readonly CommandID CommandIDExplain = new CommandID(CommandManager.CommandSet, 0x3100);
        internal static readonly CommandID CommandIDCompletion = new CommandID(CommandManager.CommandSet, 0x3101);
        internal static readonly CommandID CommandIDUnitTest = new CommandID(CommandManager.CommandSet, 0x3103);
        internal static readonly CommandID CommandIDNameVariable = new CommandID(CommandManager.CommandSet, 0x3105);
        internal static readonly CommandID CommandIDStopBug = new CommandID(CommandManager.CommandSet, 0x3106);

        /// <summary>
        /// CommandManager registers and filters exactly these IDs; a new chat command must be added
        /// here and in GetPromptAndType.
        /// </summary>
        internal static readonly CommandID[] CommandIDArray = new[] { CommandIDExplain, CommandIDCompletion, CommandIDUnitTest, CommandIDNameVariable, CommandIDStopBug };

        /// <summary>
        /// Returns null for any ID not listed, which callers treat as "do nothing".
        /// </summary>
        internal static ChatWithAction GetPromptAndType(int commandValue)
        {
            if (commandValue == CommandIDExplain.ID)
            {
                return new ChatWithAction()
                {
                    Prompt = "@workspace /explain",
                    Type = "explainCode",
                    Source = "menu-shortcut"
                };
            }
            // Despite its name, this ID sends the comment-generation prompt.
            if (commandValue == CommandIDCompletion.ID)
            {
                return new ChatWithAction()
                {
                    Prompt = "@workspace /comments",
                    Type = "codeSummary",
                    Source = "menu-shortcut"
                };
            }
            if (commandValue == CommandIDNameVariable.ID)
            {
                return new ChatWithAction()
                {
                    Prompt = "@workspace /nameVariable",
                    Type = "nameVariable",
                    Source = "menu-shortcut"
                };
            }
            if (commandValue == CommandIDUnitTest.ID)
            {
                return new ChatWithAction()
                {
                    Prompt = "@workspace /tests",
                    Type = "unitTest",
                    Source = "menu-shortcut"
                };
            }
            // This ID sends the fix prompt.
            if (commandValue == CommandIDStopBug.ID)
            {
                return new ChatWithAction()
                {
                    Prompt = "@workspace /fix",
                    Type = "spotBug",
                    Source = "menu-shortcut"
                };
            }

            return null;
        }
    }
}
