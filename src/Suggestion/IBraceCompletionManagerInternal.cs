/*
 * Extends the editor's brace completion manager with the active sessions, the top session, and a
 * call that dismisses it and returns a bool.
 */
using Microsoft.VisualStudio.Text.BraceCompletion;
using System.Collections.Generic;

namespace WelriFen.Extension.Suggestion;

internal interface IBraceCompletionManagerInternal : IBraceCompletionManager
{
    IEnumerable<IBraceCompletionSession> ActiveSessions { get; }

    IBraceCompletionSession TopSession { get; }

    bool DismissTopSession();
}
