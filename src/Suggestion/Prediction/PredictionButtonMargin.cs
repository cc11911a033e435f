/*
 * Puts a 20-pixel-wide button in the editor's left margin that tracks one buffer position. The
 * button sits beside that line when the line is on screen, and turns into an up or down arrow when
 * the line is scrolled away. Update stores the position and lays out the button. Layout and
 * viewport-size events call ReRender, which repeats Update for the stored position. Accept scrolls
 * to an off-screen line; otherwise it focuses the editor and sends Tab. Reject sends Escape. The
 * margin is stored as a property of the view, so the provider, Get and GetOrCreate share one
 * instance.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Formatting;
using WelriFen.Extension.Suggestion.Models;
using System.Windows.Forms;

namespace WelriFen.Extension.Suggestion.Prediction
{
  internal class PredictionButtonMargin : IWpfTextViewMargin
  {
    const string MarginName = "PredictionButtonMargin";

    readonly IWpfTextView TextView;
    readonly PredictionControl Button;
    readonly Grid MarginControl;

    /// <summary>
    /// A default value means nothing is tracked; Hide resets it to default, and ReRender then does
    /// nothing.
    /// </summary>
    SnapshotPoint m_snapshotPoint;

    public PredictionButtonMargin(IWpfTextView textView)
    {
      TextView = textView;

      MarginControl = new Grid
      {
        Width = 20,
        Background = Brushes.Transparent,
      };

      Button = new PredictionControl();
      Button.AcceptClick += OnAcceptClick;
      Button.RejectClick += OnRejectClick;
      MarginControl.Children.Add(Button);

      TextView.LayoutChanged += LayoutChanged;
      TextView.ViewportHeightChanged += ViewportHeightChanged;
      TextView.ViewportWidthChanged += ViewportWidthChanged;
    }

    #region Interaction

    /// <summary>
    /// Blocks the caller until the work has run on the UI thread.
    /// </summary>
    private void SendKey(string key)
    {
      ThreadHelper.JoinableTaskFactory.Run(async () =>
      {
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
        TextView.VisualElement.Focus(); // Ensure focus is on the text editor first
        SendKeys.SendWait(key);
      });

    }
    private void OnRejectClick(object sender, RoutedEventArgs e)
    {
      SendKey("{ESC}");
    }

    private void OnAcceptClick(object sender, RoutedEventArgs e)
    {

      // When the line is off screen, the first click only scrolls. A later click, once the line is
      // visible, sends Tab.
      if (GetLineVisibilityState() != LineVisibilityState.CurrentlyVisible)
      {
        EnsureSpanVisible();
        return;
      }

      SendKey("{TAB}");


    }

    #endregion

    private void ViewportWidthChanged(object sender, EventArgs e)
    {
      ReRender();
    }

    private void ViewportHeightChanged(object sender, EventArgs e)
    {
      ReRender();
    }

    private void LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
    {
      ReRender();
    }

    private void ReRender()
    {
      if (m_snapshotPoint != default)
        Update(m_snapshotPoint);
    }

    public void Update(SnapshotPoint? snapshotPoint = null)
    {
      ThreadHelper.JoinableTaskFactory.Run(async () =>
      {
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

        if (snapshotPoint == null)
        {
          Hide();
          return;
        }

        // A point from an older snapshot is ignored, so the stored point and the button keep their
        // last state.
        if (snapshotPoint.Value.Snapshot.Version != TextView.TextSnapshot.Version)
          return; // The snapshot is outdated

        m_snapshotPoint = snapshotPoint.Value;

        var textViewLine = TextView.GetTextViewLineContainingBufferPosition(m_snapshotPoint);
        var lineVisibilityState = GetLineVisibilityState();

        // The offset is relative to the viewport. For example, a line top of 340 with a viewport
        // top of 300 gives 40. Off-screen lines get 0, and the control's alignment then pins the
        // button to the top or bottom.
        double top = lineVisibilityState == LineVisibilityState.CurrentlyVisible ? textViewLine.Top - TextView.ViewportTop : 0;
        // The size is capped at the margin width: a 16-pixel line gives 16, and a 24-pixel line
        // gives 20.
        double height = Math.Min(MarginControl.Width, textViewLine.Height);

        Button.RefreshButtonAppearance(height, top, lineVisibilityState);
      });
    }

    private void Hide()
    {
      m_snapshotPoint = default;
      Button.Hide();
    }

    /// <summary>
    /// Returns true only when a scroll was started, which tells the caller that the line was off
    /// screen.
    /// </summary>
    public bool EnsureSpanVisible()
    {
      if (m_snapshotPoint != default && GetLineVisibilityState() != LineVisibilityState.CurrentlyVisible)
      {


        ThreadHelper.JoinableTaskFactory.Run(async () =>
        {
          var targetLine = TextView.TextBuffer.CurrentSnapshot.GetLineFromPosition(m_snapshotPoint);

          await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

          // Scrolls just far enough to show the start of the tracked line.
          TextView.ViewScroller.EnsureSpanVisible(new SnapshotSpan(targetLine.Start, 0));
        });

        return true;
      }

      return false;
    }

    private LineVisibilityState GetLineVisibilityState()
    {
      var firstLine = TextView.TextViewLines.FirstVisibleLine;
      var lastLine = TextView.TextViewLines.LastVisibleLine;
      var targetLine = TextView.TextSnapshot.GetLineFromPosition(m_snapshotPoint);

      // A partly visible line counts as visible: it may contain the first visible line's start or
      // the last visible line's end, or it may start inside the visible range.
      if (targetLine.ExtentIncludingLineBreak.Contains(firstLine.Start)
        || targetLine.ExtentIncludingLineBreak.Contains(lastLine.End)
        || (targetLine.Start >= firstLine.Start && targetLine.Start <= lastLine.End))
        return LineVisibilityState.CurrentlyVisible;

      if (targetLine.Start < firstLine.Start)
        return LineVisibilityState.AboveViewport;

      return LineVisibilityState.BelowViewport;
    }

    #region IWpfTextViewMargin

    public FrameworkElement VisualElement => MarginControl;

    public double MarginSize => MarginControl.Width;

    public bool Enabled => true;

    public void Dispose()
    {
      TextView.LayoutChanged -= LayoutChanged;
      TextView.ViewportHeightChanged -= ViewportHeightChanged;
      TextView.ViewportWidthChanged -= ViewportWidthChanged;
    }

    /// <summary>
    /// Expects the margin to exist already, because GetProperty throws when the key is missing.
    /// </summary>
    public static PredictionButtonMargin Get(ITextView textView)
      => textView.Properties.GetProperty<PredictionButtonMargin>(MarginName);

    public static PredictionButtonMargin GetOrCreate(IWpfTextView textView)
      => textView.Properties.GetOrCreateSingletonProperty(MarginName, () => new PredictionButtonMargin(textView));

    public ITextViewMargin GetTextViewMargin(string marginName)
      => marginName == MarginName ? this : null;

    #endregion
  }

  /// <summary>
  /// Places the margin in the left selection container after the line numbers, for document views
  /// of any content type.
  /// </summary>
  [Export(typeof(IWpfTextViewMarginProvider))]
  [Name("PredictionButtonMarginProvider")]
  [Order(After = "LineNumber")]
  [MarginContainer("LeftSelection")]
  [TextViewRole("DOCUMENT")]
  [ContentType("any")]
  class PredictionButtonMarginProvider : IWpfTextViewMarginProvider
  {
    public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
    {
      return PredictionButtonMargin.GetOrCreate(wpfTextViewHost.TextView);
    }
  }
}
