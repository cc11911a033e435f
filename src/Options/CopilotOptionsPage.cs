/*
 * Hosts one lazily created OptionsControl as a Tools > Options page. The control reloads stored
 * values when the page is activated for the first time after being closed, and again on close, so
 * edits that were not applied are dropped. OnApply passes straight to the control.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.VisualStudio.Shell;

namespace WelriFen.Extension.Options;

[Guid("E0FCB7F8-D31B-8365-1458-1C002802C42A")]
public class CopilotOptionsPage : UIElementDialogPage
{
    private OptionsControl m_control;

    /// <summary>
    /// Starts true so that the very first activation also loads the values.
    /// </summary>
    private bool m_isClosed = true;

    protected override UIElement Child => GetControl();

    protected override void OnActivate(CancelEventArgs e)
    {
        ThreadHelper.ThrowIfNotOnUIThread("OnActivate");
        base.OnActivate(e);
        // Activation can repeat while the dialog stays open, so values reload only on the first
        // one and edits in progress survive.
        if (m_isClosed)
        {
            m_isClosed = false;
            GetControl().OnReset();
        }
    }

    protected override void OnApply(PageApplyEventArgs e)
    {
        ThreadHelper.ThrowIfNotOnUIThread("OnApply");
        base.OnApply(e);
        GetControl().OnApply();
    }

    protected override void OnClosed(System.EventArgs e)
    {
        ThreadHelper.ThrowIfNotOnUIThread("OnClosed");
        m_isClosed = true;
        base.OnClosed(e);
        // Reloading after close throws away changes the user made without applying them.
        GetControl().OnReset();
    }

    private OptionsControl GetControl()
    {
        if (m_control == null)
        {
            m_control = new OptionsControl();
        }
        return m_control;
    }
}
