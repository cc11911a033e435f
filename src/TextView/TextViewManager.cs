/*
 * Tracks the one active text view shared by all proposal sources and raises ActiveTextViewChanged,
 * with the new view or null, when it changes. Views are compared by text buffer, so another view
 * on the same buffer neither replaces the stored view nor raises the event.
 */
using System;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Windows.Threading;

namespace WelriFen.Extension.TextView;

[Export(typeof(ITextViewManager))]
internal class TextViewManager : ITextViewManager
{
    private IWpfTextView m_wpfTextView;

    public event EventHandler<IWpfTextView> ActiveTextViewChanged;

    [ImportingConstructor]
    public TextViewManager()
    {
    }

    public IWpfTextView GetActiveTextView() => m_wpfTextView;

    public void SetActiveTextView(IWpfTextView textView)
    {
        if (m_wpfTextView?.TextBuffer != textView.TextBuffer)
        {
            m_wpfTextView = textView;
            ActiveTextViewChanged?.Invoke(this, textView);
        }
    }

    /// <summary>
    /// Closing a view whose buffer is not the active one leaves the stored view untouched.
    /// </summary>
    public void UnsetActiveTextView(IWpfTextView textView)
    {
        if (m_wpfTextView?.TextBuffer == textView.TextBuffer)
        {
            m_wpfTextView = null;
            ActiveTextViewChanged?.Invoke(this, null);
        }
    }
}
