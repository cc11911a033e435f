namespace WelriFen.Extension.Contracts
{
    /// <summary>
    /// 编辑器选择
    /// </summary>
    internal class EditorSelection
    {

        /// <summary>
        /// Line numbers are kept alongside Start/End positions, and nothing in this type keeps the
        /// two in agreement.
        /// </summary>
        public string Text { get; set; }
        public int StartLine { get; set; }
        public int EndLine { get; set; }

        /// <summary>
        /// 选择开始
        /// </summary>
        public TextPosition Start { get; set; }

        /// <summary>
        /// 选择结束
        /// </summary>
        public TextPosition End { get; set; }
    }
}
