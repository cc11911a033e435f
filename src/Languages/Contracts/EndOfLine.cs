namespace WelriFen.Extension.Languages.Contracts;

/// <summary>
/// 	End of line character preference.
///     https://code.visualstudio.com/api/references/extension-manifest.
/// </summary>
internal enum EndOfLine
{
    /// <summary>
    /// Starts at 1, so CRLF is 2 and default(EndOfLine) names no member.
    /// </summary>
    LF = 1,

    CRLF,
}
