using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;

namespace WelriFen.Extension.Compatibility.InterLine
{
    /// <summary>
    /// Asks InterLineAdornmentManager for a row of Height pixels above (or below) the tagged line,
    /// filled with the element that AdornmentFactory makes.
    /// </summary>
    public class InterLineAdornmentTag : ITag
    {
        public InterLineAdornmentTag(InterLineAdornmentFactory adornmentFactory, bool isAboveText, double height, HorizontalPositioningMode horizontalPositioningMode, double horizontalOffset, AdornmentRemovedCallback removalCallback)
        {
            AdornmentFactory = adornmentFactory;
            IsAboveText = isAboveText;
            Height = height;
            HorizontalPositioningMode = horizontalPositioningMode;
            HorizontalOffset = horizontalOffset;
            RemovalCallback = removalCallback;
        }

        public InterLineAdornmentFactory AdornmentFactory { get; }

        public bool IsAboveText { get; }

        public double Height { get; }

        public HorizontalPositioningMode HorizontalPositioningMode { get; }

        public double HorizontalOffset { get; }

        public AdornmentRemovedCallback RemovalCallback { get; }
    }
}
