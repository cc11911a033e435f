using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;

namespace WelriFen.Extension.Compatibility.InterLine
{
    /// <summary>
    /// One per view. Reserves space above each line that carries InterLineAdornmentTags and draws
    /// the tags' elements in that space, placed relative to the text (what CommentManager asks for).
    /// </summary>
    internal sealed class InterLineAdornmentManager : ILineTransformSource
    {
        internal const string LayerName = "WelriFen.InterLineAdornment";

        private readonly IWpfTextView View;
        private readonly InterLineAdornmentManagerFactory Factory;
        private readonly ITagAggregator<InterLineAdornmentTag> TagAggregator;
        private readonly IAdornmentLayer Layer;

        private InterLineAdornmentManager(IWpfTextView view, InterLineAdornmentManagerFactory factory)
        {
            View = view;
            Factory = factory;
            TagAggregator = factory.TagAggregatorFactoryService.CreateTagAggregator<InterLineAdornmentTag>(view);
            Layer = view.GetAdornmentLayer(LayerName);

            TagAggregator.BatchedTagsChanged += OnBatchedTagsChanged;
            view.LayoutChanged += OnLayoutChanged;
            view.Closed += OnClosed;
        }

        public static InterLineAdornmentManager Create(IWpfTextView view, InterLineAdornmentManagerFactory factory)
        {
            return view.Properties.GetOrCreateSingletonProperty(typeof(InterLineAdornmentManager), () => new InterLineAdornmentManager(view, factory));
        }

        public LineTransform GetLineTransform(ITextViewLine line, double yPosition, ViewRelativePosition placement)
        {
            return new LineTransform(GetTags(line).Sum(t => t.Tag.Height), 0.0, 1.0);
        }

        /// <summary>
        /// Tags whose span starts on the line, in the order the taggers give them.
        /// </summary>
        private List<(InterLineAdornmentTag Tag, SnapshotPoint Start)> GetTags(ITextViewLine line)
        {
            var result = new List<(InterLineAdornmentTag, SnapshotPoint)>();
            foreach (var mappingTagSpan in TagAggregator.GetTags(line.ExtentAsMappingSpan))
            {
                foreach (var span in mappingTagSpan.Span.GetSpans(line.Snapshot))
                {
                    if (span.Start >= line.Start && span.Start < line.EndIncludingLineBreak)
                    {
                        result.Add((mappingTagSpan.Tag, span.Start));
                    }
                }
            }

            return result;
        }

        private void OnBatchedTagsChanged(object sender, BatchedTagsChangedEventArgs e)
        {
            if (View.IsClosed || View.InLayout || View.TextViewLines == null)
            {
                return;
            }

            // A new layout asks GetLineTransform again for every visible line, so the reserved
            // space follows the tags.
            var firstLine = View.TextViewLines.FirstVisibleLine;
            View.DisplayTextLineContainingBufferPosition(firstLine.Start, firstLine.Top - View.ViewportTop, ViewRelativePosition.Top);
        }

        private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            foreach (var line in e.NewOrReformattedLines)
            {
                var above = line.TextTop;
                foreach (var (tag, start) in GetTags(line))
                {
                    UIElement element = Factory.GuardedOperations.CallExtensionPoint(() => tag.AdornmentFactory?.Invoke(tag, View, start), null);
                    if (element == null)
                    {
                        continue;
                    }

                    above -= tag.Height;
                    Canvas.SetLeft(element, line.GetCharacterBounds(start).Left + tag.HorizontalOffset);
                    Canvas.SetTop(element, above);
                    Layer.AddAdornment(AdornmentPositioningBehavior.TextRelative, line.Extent, tag, element, tag.RemovalCallback);
                }
            }
        }

        private void OnClosed(object sender, System.EventArgs e)
        {
            TagAggregator.BatchedTagsChanged -= OnBatchedTagsChanged;
            View.LayoutChanged -= OnLayoutChanged;
            View.Closed -= OnClosed;
            TagAggregator.Dispose();
        }
    }
}
