#nullable enable
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell;
using System;
using System.Runtime.InteropServices;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Command filter in the text view's command chain that drives word completion. It starts a
    /// session on typed letters or digits, refilters on deletions, and commits or dismisses on
    /// commit keys.
    /// </summary>
    internal class CompletionCommandHandler : IOleCommandTarget
    {
        private readonly IOleCommandTarget NextCommandHandler;
        private readonly ITextView TextView;
        private readonly CompletionHandlerProvider Provider;
        private ICompletionSession? m_session;

        public CompletionCommandHandler(IVsTextView textViewAdapter, ITextView textView, CompletionHandlerProvider provider)
        {
            TextView = textView;
            Provider = provider;            
            // AddCommandFilter puts this filter ahead of the existing ones and hands back the next
            // handler. Every command this class does not consume must be forwarded to it.
            textViewAdapter.AddCommandFilter(this, out NextCommandHandler);            

        }

        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            return NextCommandHandler.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
        }

        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // While automation is running, completion is bypassed entirely and the command goes
            // straight down the chain.
            if (VsShellUtilities.IsInAutomationFunction(Provider.ServiceProvider))
            {
                return NextCommandHandler.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
            }
            var commandID = nCmdID;

            // char.MinValue means "no character typed". It stays so for every command except
            // TYPECHAR, so the whitespace, punctuation and letter checks below fail for it.
            char typedChar = char.MinValue;

            // make sure the input is a char before getting it
            if (pguidCmdGroup == VSConstants.VSStd2K && nCmdID == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
            {
                // For TYPECHAR, pvaIn holds a VARIANT carrying the character as an unsigned 16-bit
                // value, hence the cast through ushort.
                typedChar = (char)(ushort)Marshal.GetObjectForNativeVariant(pvaIn);
            }

            //check for a commit character
            if (nCmdID == (uint)VSConstants.VSStd2KCmdID.RETURN
                || nCmdID == (uint)VSConstants.VSStd2KCmdID.TAB
                || (char.IsWhiteSpace(typedChar) || char.IsPunctuation(typedChar)))
            {
                //check for a a selection
                if (m_session != null && !m_session.IsDismissed)
                {
                    //if the selection is fully selected, commit the current session
                    if (m_session.SelectedCompletionSet.SelectionStatus.IsSelected)
                    {
                        // Returning here without forwarding consumes the key, so the Return, Tab,
                        // space or punctuation is not inserted after the committed item.
                        m_session.Commit();
                        //also, don't add the character to the buffer
                        return VSConstants.S_OK;
                    }
                    else
                    {
                        //if there is no selection, dismiss the session
                        m_session.Dismiss();
                    }
                }
            }

            //pass along the command so the char is added to the buffer

            int retVal = NextCommandHandler.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
            // When true, the method returns S_OK whatever the next handler returned.
            bool handled = false;
            if (!typedChar.Equals(char.MinValue) && char.IsLetterOrDigit(typedChar))
            {
                // The character has already reached the buffer, so a new session starts with it
                // included and the filter narrows on it.
                if (m_session == null || m_session.IsDismissed)
                {
                    TriggerCompletion();
                    // TriggerCompletion leaves m_session null when no caret point lies outside a
                    // projection buffer, hence the null check.
                    m_session?.Filter();
                }
                else
                {   
                    m_session.Filter();
                }
                handled = true;
            }
            else if (commandID == (uint)VSConstants.VSStd2KCmdID.BACKSPACE
                || commandID == (uint)VSConstants.VSStd2KCmdID.DELETE)  //redo the filter if there is a deletion
            {
                // Deletions only refilter an open session; they never start a new one.
                if (m_session != null && !m_session.IsDismissed)
                    m_session.Filter();

                handled = true;
            }
            if (handled) return VSConstants.S_OK;

            return retVal;
        }
        /// <summary>
        /// Returns false and creates no session when the caret cannot be mapped into a
        /// non-projection buffer.
        /// </summary>
        private bool TriggerCompletion()
        {
            //the caret must be in a non-projection location 
            SnapshotPoint? caretPoint =
            TextView.Caret.Position.Point.GetPoint(
            textBuffer => (!textBuffer.ContentType.IsOfType("projection")), PositionAffinity.Predecessor);
            if (!caretPoint.HasValue)
            {
                return false;
            }

            m_session = Provider.CompletionBroker.CreateCompletionSession
                (TextView,
                caretPoint.Value.Snapshot.CreateTrackingPoint(caretPoint.Value.Position, PointTrackingMode.Positive),
                true);

            //subscribe to the Dismissed event on the session 
            m_session.Dismissed += OnSessionDismissed;
            // The Dismissed handler is attached before Start, so a dismissal raised during Start
            // still clears the field.
            m_session.Start();

            return true;
        }


        private void OnSessionDismissed(object sender, EventArgs e)
        {
            // Clearing the field makes the next letter or digit start a fresh session.
            // Unsubscribing drops the reference to the dismissed session.
            m_session!.Dismissed -= OnSessionDismissed;
            m_session = null;
        }
    }
}
