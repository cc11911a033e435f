namespace WelriFen.Extension.Languages.Contracts
{
    /// <summary>
    /// Values start at 1, so the default value 0 matches no member.
    /// </summary>
    internal enum EndOfLine
    {
        LF = 1,
        CRLF = 2,
    }
}
