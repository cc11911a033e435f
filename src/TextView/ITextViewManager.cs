/*
 * Contract that tracks one active WPF text view. It sets, reads and unsets that view, and an event
 * carries a view when the active one changes.
 */
using Microsoft.VisualStudio.Text.Editor;
using System;

namespace WelriFen.Extension.TextView;

/// <summary>
/// 文本视图管理器.
/// </summary>
internal interface ITextViewManager
{
    event EventHandler<IWpfTextView> ActiveTextViewChanged;

    void SetActiveTextView(IWpfTextView textView);

    IWpfTextView GetActiveTextView();

    void UnsetActiveTextView(IWpfTextView textView);
}
