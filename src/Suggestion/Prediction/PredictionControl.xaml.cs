/*
 * Draws the margin's button and its popup of accept, reject and settings actions, and raises
 * accept and reject as events for the margin to handle. RefreshButtonAppearance makes the button a
 * square of the given size, moves it down by the offset and picks an arrow from the visibility
 * state. Hide only hides the button. Leaving the button closes the popup after a short delay
 * unless the mouse is over the popup.
 */
using System.Windows;
using System.Windows.Controls;
using WelriFen.Extension.Options;
using WelriFen.Extension.Suggestion.Models;
using System;
using System.Windows.Input;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using System.Threading;

namespace WelriFen.Extension.Suggestion.Prediction
{
  /// <summary>
  /// Interaction logic for PredictionControl.xaml
  /// </summary>
  public partial class PredictionControl : UserControl
  {
    public event RoutedEventHandler AcceptClick;

    public event RoutedEventHandler RejectClick;

    public PredictionControl()
    {
      InitializeComponent();

      ButtonPopup.IsOpen = false;
      // The button stays hidden until the first RefreshButtonAppearance call.
      Button.Visibility = Visibility.Hidden;
    }

    private void Button_MouseEnter(object sender, MouseEventArgs e)
    {
      ButtonPopup.IsOpen = true;
    }

    private void AcceptButton_Click(object sender, RoutedEventArgs e)
    {

      // The event is raised before the popup closes, so handlers run while the popup is still
      // open.
      AcceptClick?.Invoke(this, e);
      ButtonPopup.IsOpen = false;
    }

    private void RejectButton_Click(object sender, RoutedEventArgs e)
    {
      RejectClick?.Invoke(this, e);
      ButtonPopup.IsOpen = false;
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
      ButtonPopup.IsOpen = true;
    }
    private void Button_MouseLeave(object sender, MouseEventArgs e)
    {
      // The 300 ms delay gives the pointer time to move from the button onto the popup. The check
      // then runs on the UI thread.
      Task.Delay(300).ContinueWith(async t =>
        {
          await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
          if (ButtonPopup.IsMouseOver == false)
          {
            ButtonPopup.IsOpen = false;
          }
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    public void RefreshButtonAppearance(double height, double top, LineVisibilityState visibilityState)
    {
      Button.Content = GetContentForVisibilityState(visibilityState);
      Button.Height = height;
      Button.Width = height;
      Button.Margin = new Thickness(0, top, 0, 0);
      // Only BelowViewport aligns to the bottom. Above and visible both align to the top, and only
      // a visible line has a non-zero top margin.
      Button.VerticalAlignment = visibilityState == LineVisibilityState.AboveViewport
        ? VerticalAlignment.Top
        : visibilityState == LineVisibilityState.CurrentlyVisible
        ? VerticalAlignment.Top
        : VerticalAlignment.Bottom;
      Button.Visibility = Visibility.Visible;
    }

    private string GetContentForVisibilityState(LineVisibilityState visibilityState)
    {
      switch (visibilityState)
      {
        case LineVisibilityState.AboveViewport:
          return "↑";
        case LineVisibilityState.BelowViewport:
          return "↓";
        default:
          // The default case covers CurrentlyVisible.
          return "→";
      }
    }

    public void Hide()
    {
      Button.Visibility = Visibility.Hidden;
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
      // Opens the extension's options page through the shared options instance.
      CopilotOptions.Instance.OpenOptions();
    }
  }
}
