using WelriFen.Extension.TextView;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Runtime.InteropServices;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Command handler to show IntelliSense after a period.
    /// </summary>
    internal class CompletionCommandHandler : IOleCommandTarget
    {
        private readonly IOleCommandTarget NextCommandHandler;
        private readonly CompletionHandlerProvider Provider;
        private Microsoft.VisualStudio.Language.Intellisense.ICompletionSession m_session;
        private readonly Microsoft.VisualStudio.Text.Editor.ITextView TextView;
        public CompletionCommandHandler(IVsTextView textViewAdapter, Microsoft.VisualStudio.Text.Editor.ITextView textView, CompletionHandlerProvider provider)
        {
            TextView = textView;
            Provider = provider;
            // AddCommandFilter puts this object in front of the view's command chain and returns
            // the previous target. Every command not consumed here must be passed on to
            // NextCommandHandler.
            textViewAdapter.AddCommandFilter(this, out NextCommandHandler);
        }
        /// <summary>
        /// Determine the status of the current command.
        /// Mandatory function
        /// </summary>
        /// <param name="pguidCmdGroup"></param>
        /// <param name="cCmds"></param>
        /// <param name="prgCmds"></param>
        /// <param name="pCmdText"></param>
        /// <returns></returns>
        public int QueryStatus(ref System.Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, System.IntPtr pCmdText)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(QueryStatus));
            // All status queries are forwarded, because this filter adds no commands of its own.
            return this.NextCommandHandler.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
        }

        /// <summary>
        /// Executes the specified command or displays help for a command.
        /// Execute a command. Called after QueryStatus.
        /// </summary>
        /// <param name="pguidCmdGroup"></param>
        /// <param name="nCmdID"></param>
        /// <param name="nCmdexecopt"></param>
        /// <param name="pvaIn"></param>
        /// <param name="pvaOut"></param>
        /// <returns></returns>
        public int Exec(ref System.Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, System.IntPtr pvaIn, System.IntPtr pvaOut)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Exec));
            // Make sure not to intercept a command used by another tool, eg a macro recorder.
            if (VsShellUtilities.IsInAutomationFunction(Provider.ServiceProvider))
            {
                return this.NextCommandHandler.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
            }
            uint commandId = nCmdID;
            // '\0' means "no typed character" for the rest of this method.
            char typedChar = '\0';
            // Make sure the input is a typed char.
            if (pguidCmdGroup == VSConstants.VSStd2K && nCmdID == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
            {
                // pvaIn holds the character as a 16-bit VARIANT value, so it is cast through
                // ushort to char.
                typedChar = (char)(ushort)Marshal.GetObjectForNativeVariant(pvaIn);
            }
            // check for a commit character
            if (nCmdID == (uint)VSConstants.VSStd2KCmdID.RETURN
                || nCmdID == (uint)VSConstants.VSStd2KCmdID.TAB
                || char.IsWhiteSpace(typedChar) || char.IsPunctuation(typedChar))
            {
                // Check for a selection
                if (m_session != null && !m_session.IsDismissed)
                {
                    // If the selection is fully selected, commit the current session
                    if (m_session.SelectedCompletionSet.SelectionStatus.IsSelected)
                    {
                        // Committing consumes the key, so the next handler never receives it.
                        m_session.Commit();
                        // Also, don't add the character to the buffer
                        return VSConstants.S_OK;
                    }
                    else
                    {
                        // If there is no selection, dismiss the session
                        m_session.Dismiss();
                    }
                }
            }
            // Pass along the command so the char is added to the buffer
            int retVal = this.NextCommandHandler.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
            // Set when the key also drove the completion session. S_OK is then returned in place
            // of the next handler's result.
            bool handled = false;
            // Letters and digits start or narrow a session. Whitespace and punctuation were
            // already handled above as commit characters.
            if (!typedChar.Equals('\0') && char.IsLetterOrDigit(typedChar))
            {
                if (m_session == null || m_session.IsDismissed) // If there is no active session, bring up completion
                {
                    // TriggerCompletion leaves m_session unchanged when no caret point is found.
                    // m_session can then still be null, hence the null-conditional call.
                    this.TriggerCompletion();
                    m_session?.Filter();
                }
                else     //the completion session is already active, so just filter
                {
                    m_session.Filter();
                }
                handled = true;
            }
            else if (commandId == (uint)VSConstants.VSStd2KCmdID.BACKSPACE   //redo the filter if there is a deletion
                || commandId == (uint)VSConstants.VSStd2KCmdID.DELETE)
            {
                // Backspace and Delete only re-filter a live session and never start one.
                if (m_session != null && !m_session.IsDismissed)
                {
                    m_session.Filter();
                }
                handled = true;
            }
            if (handled)
            {
                // Returns S_OK for letters, digits, Backspace and Delete, whatever the next
                // handler returned.
                return VSConstants.S_OK;
            }
            return retVal;
        }
        /// <summary>
        /// Displays a completion session.
        /// </summary>
        private bool TriggerCompletion()
        {
            // The completion provider will provide IntelliSense completions when this returns true.
            var caretPoint = TextView.Caret.Position.Point.GetPoint(
                textBuffer => (!textBuffer.ContentType.IsOfType("projection")), Microsoft.VisualStudio.Text.PositionAffinity.Predecessor);
            // The predicate skips projection buffers so the point falls in an underlying buffer.
            // If none is found, no session is created.
            if (!caretPoint.HasValue)
            {
                return false;
            }
            // With Positive tracking, text typed at the trigger point pushes the point forward.
            // The final true makes the session follow the caret.
            m_session = Provider.CompletionBroker.CreateCompletionSession
                (TextView,
                caretPoint.Value.Snapshot.CreateTrackingPoint(caretPoint.Value.Position, Microsoft.VisualStudio.Text.PointTrackingMode.Positive),
                true);
            //subscribe to the Dismissed event on the session
            m_session.Dismissed += this.OnSessionDismissed;
            // The Dismissed handler is attached before Start, so a dismissal at any point after
            // starting clears m_session.
            m_session.Start();
            return true;
        }
        private void OnSessionDismissed(object sender, System.EventArgs e)
        {
            // The handler is detached and m_session cleared, so the next letter or digit opens a
            // fresh session. The sender is not checked against m_session.
            m_session.Dismissed -= this.OnSessionDismissed;
            m_session = null;
        }
    }
}
