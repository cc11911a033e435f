/*
 * Maps the chat menu commands to the chat requests they send. The five IDs live in one command
 * set, and CommandIDArray lists them so CommandManager can register each one and test whether a
 * menu callback belongs to this group. GetPromptAndType turns a raised command's numeric ID into a
 * ChatWithAction that holds a workspace prompt, an action type and the source "menu-shortcut".
 */
using WelriFen.Extension.Auth;
using WelriFen.Extension.Web;
using WelriFen.Extension.Web.Models;
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Design;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Command handler
    /// </summary>
    internal sealed class ChatCommand
    {
        /// <summary>
        /// Command ID SendChatExplain.
        /// </summary>
        internal static readonly CommandID CommandIDExplain = new CommandID(CommandManager.CommandSet, 12544);

        /// <summary>
        /// Command ID SendChatCompletion.
        /// </summary>
        internal static readonly CommandID CommandIDCompletion = new CommandID(CommandManager.CommandSet, 12545);

        /// <summary>
        /// Command ID SendChatUnitTest.
        /// </summary>
        internal static readonly CommandID CommandIDUnitTest = new CommandID(CommandManager.CommandSet, 12547);

        /// <summary>
        /// Command ID SendChatNameVariable.
        /// </summary>
        internal static readonly CommandID CommandIDNameVariable = new CommandID(CommandManager.CommandSet, 12549);

        /// <summary>
        /// Command ID SendChatStopBug.
        /// </summary>
        internal static readonly CommandID CommandIDStopBug = new CommandID(CommandManager.CommandSet, 12550);

        /// <summary>
        /// Command array
        /// </summary>
        internal static readonly CommandID[] CommandIDArray = new CommandID[]
        {
            CommandIDExplain, CommandIDCompletion, CommandIDUnitTest, CommandIDNameVariable, CommandIDStopBug
        };

        internal static ChatWithAction? GetPromptAndType(int commandValue)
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
                    Prompt = "@workspace /name-var",
                    Type = "name-var",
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
            if (commandValue == CommandIDStopBug.ID)
            {
                return new ChatWithAction()
                {
                    Prompt = "@workspace /fix",
                    Type = "spotBug",
                    Source = "menu-shortcut"
                };
            }
            // Any ID outside the five above, such as 12546 or 12548, gets null, and the caller
            // then sends nothing.
            return null;
        }
    }
}
