using WelriFen.Extension.Languages.Contracts;
using System;

namespace WelriFen.Extension.Contracts
{
    /// <summary>
    /// 编辑器文件信息
    /// </summary>
    internal class EditorFileInfo
    {
        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 文件路径
        /// </summary>
        public string FilePath { get; set; }


        /// <summary>
        /// 语言
        /// </summary>
        public string Language { get; set; }

        /// <summary>
        /// 行数
        /// </summary>
        public int LineCount { get; set; }

        /// <summary>
        /// 内容
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// 偏移量
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// 插入空格
        /// </summary>
        public bool InsertSpaces { get; set; }

        /// <summary>
        /// 缩进大小
        /// </summary>
        public int IndentSize { get; set; }


        /// <summary>
        /// 行尾标记
        /// </summary>
        public EndOfLine Eol { get; set; }

        /// <summary>
        /// 虚拟间隔
        /// </summary>
        public int VirtualSpaces { get; set; }

        /// <summary>
        /// 文档末尾
        /// </summary>
        public TextPosition DocEnd { get; set; }

        /// <summary>
        /// 当前选择
        /// </summary>
        public EditorSelection Selection { get; set; }

        /// <summary>
        /// 光标所在位置
        /// </summary>
        public int Cursor { get; set; }

        /// <summary>
        /// 统一资源标识符
        /// </summary>
        public Uri Uri { get; set; }

        /// <summary>
        /// 可见范围
        /// 文件视图中可见的行的范围
        /// </summary>
        public CodeLinesRange VisibleRange { get; set; }
    }
}
