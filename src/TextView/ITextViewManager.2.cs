using System;
using Microsoft.VisualStudio.Text.Editor;

namespace WelriFen.Extension.TextView
{
    /// <summary>
    /// Tracks a single active view; UnsetActiveTextView receives the view so a stale close can be
    /// told apart.
    /// </summary>
    internal interface ITextViewManager
    {
        event EventHandler<IWpfTextView> ActiveTextViewChanged;

        void SetActiveTextView(IWpfTextView textView);

        IWpfTextView GetActiveTextView();

        void UnsetActiveTextView(IWpfTextView textView);
    }
}
