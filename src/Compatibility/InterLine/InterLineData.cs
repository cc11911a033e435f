using Microsoft.VisualStudio.Text.Editor;
using System.Windows;
using System.Windows.Controls;

namespace WelriFen.Extension.Compatibility.InterLine;

/// <summary>
/// TextRelative is 0, so a default HorizontalPositioningMode value means TextRelative.
/// </summary>
public enum HorizontalPositioningMode
{
    // The image is placed relative to the text before which it is inserted. The right edge of the view never goes outside the right edge of the line.

    TextRelative,
    // The image is placed in an absolute position relative to the view. It does not scroll horizontally with the text and the right edge of the view can go outside the right edge of the line.
    ViewRelative,


    // The image is placed in an absolute position relative to the upper left corner of the canvas. It does not scroll horizontally with the text.

    Absolute
}
/// <summary>
/// Receives the tag, the view and the snapshot point, and returns the WPF element for that spot.
/// </summary>
public delegate UIElement InterLineAdornmentFactory(InterLineAdornmentTag tag, IWpfTextView view, Microsoft.VisualStudio.Text.SnapshotPoint position);
