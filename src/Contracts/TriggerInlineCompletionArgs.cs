/*
 * Editor command argument type for triggering inline completion, carrying the text view and
 * subject buffer.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor.Commanding;

namespace WelriFen.Extension.Contracts
{
    /// <summary>
    /// 触发内联补全参数
    /// </summary>
    internal class TriggerInlineCompletionArgs : EditorCommandArgs
    {
        /// <summary>
        /// Passes both arguments straight to EditorCommandArgs and adds no state.
        /// </summary>
        public TriggerInlineCompletionArgs(Microsoft.VisualStudio.Text.Editor.ITextView textView, ITextBuffer subjectBuffer) : base(textView, subjectBuffer)
        {
        }
    }
}
