namespace WelriFen.Extension.Suggestion.Model;

/// <summary>
/// 0 Completion
/// 1 TypeChar
/// 2 Return
/// 3 CaretMove
/// 4 DivergedProposal
/// 5 CompletedProposal
/// 6 ExplicitInvocation
/// 7 Backspace
/// 8 CompletionAccepted
/// 9 CommentToCode.
/// </summary>
internal enum CompletionScenario
{
    Completion = 0,

    TypeChar = 1,

    /// <summary>
    /// Numbered implicitly from TypeChar = 1: Return is 2 and CommentToCode is 9. Inserting a
    /// member shifts all later values.
    /// </summary>
    Return,

    CaretMove,

    DivergedProposal,

    CompletedProposal,

    ExplicitInvocation,

    Backspace,

    CompletionAccepted,

    CommentToCode,

    UserDismissed
}
