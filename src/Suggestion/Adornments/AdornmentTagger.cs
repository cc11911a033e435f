/*
 * Keeps one tagger per text view that supplies both inter-line and intra-text adornment tags to
 * the editor. Callers push complete tag lists through UpdateTags. UpdateTags swaps each stored
 * list and then raises that tag type's change event over the merged old and new spans, so the
 * editor asks GetTags again. GetTags drops tags whose text was overwritten after the tag's
 * snapshot was taken. ViewTaggerProvider hands the editor the single instance kept in the view's
 * property bag, whichever of the two tag types is requested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ComponentModel.Composition;
using WelriFen.Extension.Compatibility.InterLine;
using InterLineAdornmentTag = WelriFen.Extension.Compatibility.InterLine.InterLineAdornmentTag;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace WelriFen.Extension.Suggestion.Adornments
{
    /// <summary>
    /// 此类通过将文本映射到图形元素来执行实际的文本到图形元素转换.
    /// </summary>
    /// <remarks>
    /// 每当需要在视图中为文本呈现某些内容时，都会调用标记器.
    /// </remarks>
    internal class AdornmentTagger : ITagger<InterLineAdornmentTag>, ITagger<IntraTextAdornmentTag>
    {
        /// <summary>
        /// Both lists are replaced as a whole by UpdateTags. They start empty so that GetTags and
        /// RaiseChangedTags can run before the first update.
        /// </summary>
        private IReadOnlyList<ITagSpan<InterLineAdornmentTag>> m_interLineAdornmentTags = Array.Empty<ITagSpan<InterLineAdornmentTag>>();
        private IReadOnlyList<ITagSpan<IntraTextAdornmentTag>> m_intraTextAdornmentTags = Array.Empty<ITagSpan<IntraTextAdornmentTag>>();
        private readonly ITextView View;
        private AdornmentTagger(ITextView view)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            View = view;
        }

        #region 实现我们自己的可调用事件

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;
        private event EventHandler<SnapshotSpanEventArgs> _interLineAdornmentTagsChanged;
        private event EventHandler<SnapshotSpanEventArgs> _intraTextAdornmentTagsChanged;
        /// <summary>
        /// These explicit implementations send each interface's subscribers to their own private
        /// event. A change to one tag type therefore notifies only the consumers of that type.
        /// </summary>
        event EventHandler<SnapshotSpanEventArgs> ITagger<IntraTextAdornmentTag>.TagsChanged
        {
            add { _intraTextAdornmentTagsChanged += value; }
            remove { _intraTextAdornmentTagsChanged -= value; }
        }
        event EventHandler<SnapshotSpanEventArgs> ITagger<InterLineAdornmentTag>.TagsChanged
        {
            add { _interLineAdornmentTagsChanged += value; }
            remove { _interLineAdornmentTagsChanged -= value; }
        }
        #endregion 实现我们自己的可调用事件


        #region Static Methods
        /// <summary>
        /// 给定视图，该方法要么返回一个在视图的属性列表中注册的对象，要么创建一个新的对象并以相同的方式注册。
        /// </summary>
        internal static AdornmentTagger GetOrCreate(ITextView view)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Keying the property bag by this type makes the tagger a per-view singleton. The
            // factory runs only on the first call for a given view.
            return view.Properties.GetOrCreateSingletonProperty<AdornmentTagger>(typeof(AdornmentTagger), () => new AdornmentTagger(view));
        }

        internal static AdornmentTagger Get(ITextView view)
        {
            // Unlike GetOrCreate, GetProperty throws if no tagger has been registered for the view
            // yet.
            return view.Properties.GetProperty<AdornmentTagger>(typeof(AdornmentTagger));
        }

        #endregion // 静态方法

        #region ITagger<InterLineAdornmentTag>成员
        IEnumerable<ITagSpan<InterLineAdornmentTag>> ITagger<InterLineAdornmentTag>.GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // Tags are returned whether or not they intersect the requested spans. The only tags
            // removed are those whose text has since been replaced.
            return m_interLineAdornmentTags.Where(t => NotDeleted(spans, t.Span));
        }
        #endregion

        #region ITagger<IntraTextAdornmentTag>成员
        public IEnumerable<ITagSpan<IntraTextAdornmentTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            return m_intraTextAdornmentTags.Where(t => NotDeleted(spans, t.Span));
        }
        #endregion
        /// <summary>
        /// Each list is assigned before its event fires, so a handler that calls GetTags sees the
        /// new tags. The inter-line list is swapped and announced before the intra-text list.
        /// </summary>
        internal void UpdateTags(IReadOnlyList<ITagSpan<IntraTextAdornmentTag>> intraTextAdornmentTags,
            IReadOnlyList<ITagSpan<InterLineAdornmentTag>> interLineAdornmentTags,
            NormalizedSnapshotSpanCollection scopeSpans = null)
        {
            {
                var old = m_interLineAdornmentTags;
                m_interLineAdornmentTags = interLineAdornmentTags;
                RaiseChangedTags(this, _interLineAdornmentTagsChanged, View.TextBuffer.CurrentSnapshot, old, interLineAdornmentTags);
            }
            {
                var old = m_intraTextAdornmentTags;
                m_intraTextAdornmentTags = intraTextAdornmentTags;
                RaiseChangedTags(this, _intraTextAdornmentTagsChanged, View.TextBuffer.CurrentSnapshot, old, intraTextAdornmentTags);
            }
        }
        internal void RaiseChangedTags<T>(
            object sender,
            EventHandler<SnapshotSpanEventArgs> handler,
            ITextSnapshot snapshot,
            IReadOnlyList<ITagSpan<T>> oldTags,
            IReadOnlyList<ITagSpan<T>> newTags) where T : ITag
        {
            //是否正在侦听事件？ 如果没有，请不要费心继续。
            if (handler == null || (oldTags.Count <= 0 && newTags.Count <= 0))
            {
                return;
            }
            // Old and new spans are moved to the current snapshot and then normalized together.
            // For example, an old tag at 10..20 and a new one at 15..30 merge into 10..30, so one
            // event covers both the removal and the addition.
            var combinedSpans = new NormalizedSnapshotSpanCollection(
                oldTags.Select(t => t.Span.TranslateTo(snapshot, SpanTrackingMode.EdgeInclusive))
                .Concat(newTags.Select(t => t.Span.TranslateTo(snapshot, SpanTrackingMode.EdgeInclusive)))
                );

            Debug.Assert(combinedSpans.Count != 0);

            // One event is raised for each disjoint span, so the text between separate tags is not
            // invalidated.
            foreach (var span in combinedSpans)
            {
                handler(sender, new SnapshotSpanEventArgs(span));
            }
        }


        private static bool NotDeleted(NormalizedSnapshotSpanCollection spans, SnapshotSpan testSpan)
        {
            // If the request is empty, no tag passes the filter.
            if (spans.Count == 0)
            {
                return false;
            }
            var first = spans[0];
            var snapshot = first.Snapshot;
            // A tag created on the requested snapshot needs no tracking.
            if (snapshot == testSpan.Snapshot)
            {
                return true;
            }

            // 逐步将testSpan从其原始快照转换到新快照.
            var topVersion = testSpan.Snapshot.Version;
            var trackingSpan = testSpan.Span;
            // This walks version by version from the tag's snapshot up to the requested one. If
            // any single change's old range fully covers the tracked span, the tag's text is gone.
            // For example, a tag at 5..8 and a change replacing 4..10 gives false. If the tag's
            // snapshot is newer than the requested one, the loop is skipped and the result is
            // true.
            while (topVersion.VersionNumber < snapshot.Version.VersionNumber)
            {
                foreach (ITextChange currentChange in topVersion.Changes)
                {
                    if (currentChange.OldPosition <= trackingSpan.Start && currentChange.OldEnd >= trackingSpan.End)
                    {
                        return false;
                    }
                }

                // 将跨度转换到下一个快照..
                trackingSpan = Tracking.TrackSpanForwardInTime(SpanTrackingMode.EdgeInclusive, trackingSpan, topVersion, topVersion.Next);
                topVersion = topVersion.Next;
            }

            return true;
        }
    }

    [Export(typeof(IViewTaggerProvider))]
    [ContentType("any")]
    [Name("ViewTaggerProvider")]
    [TagType(typeof(InterLineAdornmentTag))]
    [TagType(typeof(IntraTextAdornmentTag))]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    internal class ViewTaggerProvider : IViewTaggerProvider
    {
        #region IViewTaggerProvider Members
        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // A tagger is given only to WPF views, and only for the view's own top buffer. For
            // anything else, returning null means no tagger is used.
            if (textView.TextBuffer != buffer || !(textView is IWpfTextView view))
            {
                return null;
            }
            // The same instance serves both tag types. The cast yields null for any other T.
            return AdornmentTagger.GetOrCreate(view) as ITagger<T>;
        }
        #endregion
    }
}
