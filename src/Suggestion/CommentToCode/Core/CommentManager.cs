/*
 * Shows a clickable hint above the comment at the caret and, when it is clicked, moves the caret
 * below that comment and asks inline completion to generate code for it. Each caret move or buffer
 * edit restarts a 300 ms debounce. After the wait, the highest-priority parser that supports the
 * buffer's content type returns the comment's line range. An inter-line adornment is placed over
 * the range's first line, and its last line is stored in the view's properties. OnCodeGeneration
 * reads that stored line back, while HideTags resets it to -1 and clears the adornments.
 * OnViewCreated must run first, because IsEnabled reads the listener it stores.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelriFen.Extension.Options;
using WelriFen.Extension.Suggestion.Adornments;
using WelriFen.Extension.Suggestion.Model;
using WelriFen.Extension.TextView;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using WelriFen.Extension.Suggestion.CommentToCode.Models;
using System.Windows.Media;
using WelriFen.Extension.Compatibility.InterLine;
using InterLineAdornmentTag = WelriFen.Extension.Compatibility.InterLine.InterLineAdornmentTag;
using InterLineAdornmentFactory = WelriFen.Extension.Compatibility.InterLine.InterLineAdornmentFactory;
using HorizontalPositioningMode = WelriFen.Extension.Compatibility.InterLine.HorizontalPositioningMode;

namespace WelriFen.Extension.Suggestion.CommentToCode.Core
{
    /// <summary>
    /// The debounce source and the listener are instance fields, so every view hooked through
    /// OnViewCreated on this instance shares them.
    /// </summary>
    [Export(typeof(CommentManager))]
    internal class CommentManager
    {
        //防抖延迟
        private CancellationTokenSource m_debounceTimer;
        /// <summary>
        /// Wait after the last caret move or edit before parsing; each new event cancels the wait
        /// still pending.
        /// </summary>
        private const int DEBOUNCE_DELAY_MS = 300;

        private readonly IEnumerable<ICommentParser> CommentParsers;
        //vs上下文
        private readonly ITextViewManager TextViewManager;
        
        //内联建议
        private InlineCompletionsListener m_inlineCompletions;

        /// <summary>
        /// View property key holding the last line of the comment the hint belongs to, or -1 when
        /// no hint is shown; OnCodeGeneration places the caret only when the value is above -1.
        /// </summary>
        const string CommentToCodePropertyKey = "CodelensForComments_EndLine";

        [ImportingConstructor]
        internal CommentManager(ITextViewManager textViewManager, [ImportMany] IEnumerable<ICommentParser> commentParsers)
        {
            TextViewManager = textViewManager;
            
            var commentParserList = commentParsers.ToList();
            //按照优先级排序
            commentParserList.Sort((first, second) => (int)second.Priority - (int)first.Priority);
            CommentParsers = commentParserList;
        }

        internal void OnViewCreated(ITextView textView, InlineCompletionsListener inlineCompletionsListener)
        {
            m_inlineCompletions = inlineCompletionsListener;

            // Caret moves and text edits both re-run comment detection through the same handler.
            textView.Caret.PositionChanged += OnPositionChanged;
            textView.TextBuffer.Changed += OnPositionChanged;
            textView.Closed += OnViewClosed; // 添加textView关闭时的清理
            CopilotOptions.Instance.PropertyChanged += OptionsPropertyChanged;
        }

        private void OnViewClosed(object sender, EventArgs e)
        {
            if (sender is ITextView textView)
            {
                textView.Caret.PositionChanged -= OnPositionChanged;
                textView.TextBuffer.Changed -= OnPositionChanged;
                textView.Closed -= OnViewClosed;
            }
            CopilotOptions.Instance.PropertyChanged -= OptionsPropertyChanged;
        }

        void OptionsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(CopilotOptions.CodelensForComments))
            {
                return;
            }

            // Only turning the option off acts here; after turning it on, the hint appears on the
            // next caret move or edit.
            if (!IsEnabled)
            {
                HideTags(m_inlineCompletions.TextViewManager.GetActiveTextView());
            }
        }

        private void OnPositionChanged(object sender, EventArgs e)
        {
            if (!IsEnabled)
            {
                return;
            }

            // 取消之前的防抖计时器
            m_debounceTimer?.Cancel();
            // A fresh source per event: cancelling the previous one makes its pending delay throw,
            // so its work is dropped.
            m_debounceTimer = new CancellationTokenSource();

            // Tags are built for the active view, which is looked up rather than taken from the
            // sender.
            var textView = TextViewManager.GetActiveTextView();
            if (textView == null)
            {
                return;
            }

            ThreadHelper.ThrowIfNotOnUIThread();
            CreateTags(textView, m_debounceTimer.Token);
        }

        private void HideTags(ITextView textView)
        {
            if (textView == null)
            {
                return;
            }

            // Storing -1 makes a later OnCodeGeneration skip caret placement until a new comment
            // range is stored.
            textView.Properties[CommentToCodePropertyKey] = -1;
            AdornmentTagger.Get(textView).UpdateTags(new List<Microsoft.VisualStudio.Text.Tagging.TagSpan<IntraTextAdornmentTag>>(), 
                new List<Microsoft.VisualStudio.Text.Tagging.TagSpan<InterLineAdornmentTag>>(), null);
        }

        internal void OnCodeGeneration(IWpfTextView textView)
        {
            if (!IsEnabled)
            {
                return;
            }

            if (textView.Properties.TryGetProperty(CommentToCodePropertyKey, out int line) && line > -1)
            {
                var nextLine = line + 1;
                if (nextLine >= textView.TextSnapshot.LineCount || textView.TextSnapshot.GetLineFromLineNumber(nextLine).GetText().Trim().Length != 0)
                {
                    // Inserting at the end of the comment's last line creates an empty line
                    // directly after it.
                    textView.TextBuffer.Insert(textView.TextSnapshot.GetLineFromLineNumber(line).End, "\n");
                }
                textView.VisualElement.Focus();

                // The snapshot is read again here, so after an insert the new empty line is
                // already present.
                var newLine = textView.TextSnapshot.GetLineFromLineNumber(line + 1);
                textView.Caret.MoveTo(newLine.Start);
            }

            // Generation is delegated to an action stored on the view under the
            // explicit-invocation key, when present, with the comment-to-code scenario.
            if (textView.Properties.TryGetProperty(InlineCompletionsInstance.s_explicitInvocationPropertyKey, out Action<CompletionScenario> invokeExplicitly))
            {
                invokeExplicitly.Invoke(CompletionScenario.CommentToCode);
            }
            
            // Hiding runs whether or not a comment line was stored, so the hint and stored line
            // are always cleared.
            HideTags(textView);
        }

        private bool IsEnabled
        {
            // All three must hold: the option is on, the client is initialised and the user is
            // authenticated.
            get { return CopilotOptions.Instance.CodelensForComments && m_inlineCompletions.ClientManager.IsInitialized && m_inlineCompletions.StatusManager.GetAuthenticationManager().IsAuthenticated; }
        }

        private void CreateTags(IWpfTextView textView, CancellationToken token)
        { 
            var languageId = textView.TextBuffer.ContentType.TypeName;
            var commentParser = CommentParsers.FirstOrDefault(x => x.IsSupport(languageId));
            if (commentParser == null)
            {
                return;
            }

            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    // Throws OperationCanceledException when a newer event cancels the token; it
                    // is caught below, so only the last event within 300 ms builds tags.
                    await Task.Delay(DEBOUNCE_DELAY_MS, token);
                    // The parser call and the adornment creation both need the UI thread.
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);

                    var commentRange = await commentParser.GetCommentRangeAsync(textView);
                    // An empty range has start -1, which yields empty tag lists, so UpdateTags
                    // clears the earlier hint and the stored line becomes -1.
                    var tagsInfo = CreateAdornmentTags(textView, commentRange.start);
                    AdornmentTagger.Get(textView).UpdateTags(tagsInfo.intras, tagsInfo.lines, null);
                    textView.Properties[CommentToCodePropertyKey] = commentRange.end;
                }
                catch (OperationCanceledException)
                {
                    // 被取消，不做处理
                }
            });
        }

        private (List<Microsoft.VisualStudio.Text.Tagging.TagSpan<IntraTextAdornmentTag>> intras, List<Microsoft.VisualStudio.Text.Tagging.TagSpan<InterLineAdornmentTag>> lines) CreateAdornmentTags(IWpfTextView textView, int line)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var lines = new List<Microsoft.VisualStudio.Text.Tagging.TagSpan<InterLineAdornmentTag>>();
            var intras = new List<Microsoft.VisualStudio.Text.Tagging.TagSpan<IntraTextAdornmentTag>>();
            
            if (line <= -1)
            {
                return (intras, lines);
            }

            var position = textView.Caret.Position.BufferPosition;
            // The caret's snapshot turns the comment's start line number into a line, whose extent
            // spans that whole line.
            var textLine = position.Snapshot.GetLineFromLineNumber(line);
            lines.Add(CreateLineAdornmentTag(textView, textLine.Extent));

            return (intras, lines);
        }

        private Microsoft.VisualStudio.Text.Tagging.TagSpan<InterLineAdornmentTag> CreateLineAdornmentTag(IWpfTextView textView, SnapshotSpan span)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            string lineText = textView.TextSnapshot.GetText(span);//当前行文本内容
            // Count the leading whitespace so the hint starts above the comment text, not at
            // column 0. For "    // x", indent is 4.
            int indent = lineText.Length - lineText.TrimStart().Length; //当前行空格数
            // The span starts at the first non-space character, so text-relative positioning lines
            // the hint up with the comment text.
            SnapshotSpan snapshotSpan = new SnapshotSpan(span.Start + indent, span.End);

            // Each call of the factory builds a new button panel through CreateElement.
            var factory = new InterLineAdornmentFactory((tag, view, position) => CreateElement(textView));
            // Placed above the comment's first line, with a height of one editor line.
            return new Microsoft.VisualStudio.Text.Tagging.TagSpan<InterLineAdornmentTag>(snapshotSpan, new InterLineAdornmentTag(factory, isAboveText: true, textView.LineHeight, HorizontalPositioningMode.TextRelative, 0.0, null));
        }

        Button CreateButton(IWpfTextView textView, string content, RoutedEventHandler clickHandler, string toolTip = null)
        {
            // Buttons take the editor's font, size and foreground, so the hint looks like editor
            // text.
            var properties = textView.FormattedLineSource.DefaultTextProperties;

            // 创建自定义模板以确保内容完美居中
            var template = new ControlTemplate(typeof(Button));
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The template holds only a centered ContentPresenter, so the default button chrome
            // and border are not drawn.
            template.VisualTree = contentPresenter;

            var button = new Button
            {
                Content = new TextBlock // 使用TextBlock并设置内联样式
                {
                    Text = content,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                Cursor = Cursors.Hand,
                Foreground = properties.ForegroundBrush,
                FontFamily = properties.Typeface.FontFamily,
                FontSize = properties.FontRenderingEmSize,
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                Opacity = 0.5,
                Template = template,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Hovering underlines the label and raises the opacity to 0.7; leaving removes the
            // underline and sets the opacity to 0.55.
            button.MouseEnter += (sender, args) =>
            {
                if (button.Content is TextBlock textBlock)
                {
                    textBlock.TextDecorations = System.Windows.TextDecorations.Underline;
                }
                button.Opacity = 0.7;
            };
            button.MouseLeave += (sender, args) =>
            {
                if (button.Content is TextBlock textBlock)
                {
                    textBlock.TextDecorations = null;
                }
                button.Opacity = 0.55;
            };

            if (!string.IsNullOrEmpty(toolTip))
            {
                button.ToolTip = toolTip;
            }
            if (clickHandler != null)
            {
                button.Click += clickHandler;
            }
            return button;
        }

        FrameworkElement CreateElement(IWpfTextView textView)
        {
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Clicking runs OnCodeGeneration, including its enabled check, for the view the hint
            // belongs to.
            var generateButton = CreateButton(textView, "ALT + D 注释生成代码(使用DeepSeek V3)", (sender, args) =>
            {
                //触发内联建议
                OnCodeGeneration(textView);
            });
            stackPanel.Children.Add(generateButton);

            // Opens the options page; this button also carries a tooltip.
            var settingButton = CreateButton(textView, "🔧", (sender, args) =>
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                CopilotOptions.Instance.OpenOptions();
            }, "设置");
            stackPanel.Children.Add(settingButton);

            return stackPanel;
        }
    }
}
