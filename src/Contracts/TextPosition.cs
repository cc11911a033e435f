namespace WelriFen.Extension.Contracts
{
    /// <summary>
    /// 文本位置
    /// </summary>
    internal class TextPosition
    {
        /// <summary>
        /// 字符
        /// </summary>
        public int? Character { get; set; }
        /// <summary>
        /// 行
        /// </summary>
        public int? Line { get; set; }
    }
}
