/*
 * Static helpers that read the active Visual Studio editor and solution through DTE, the text
 * manager service and the editor adapters. All of them except GetActiveDocumentUri throw unless
 * called on the UI thread. Most swallow exceptions and return null or an empty string.
 * GetEditorFileInfo gathers the document text, selection, caret and editor options into one
 * EditorFileInfo, converting DTE's 1-based lines and columns to 0-based ones. It also asks
 * GetSurroundingCodeLinesRange for a window of lines around the caret.
 */
using WelriFen.Extension.Contracts;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Windows.Documents;

namespace WelriFen.Extension.Utilities
{
    internal class ProjectUtilities
    {

        /// <summary>
        /// Inserts at the caret's buffer position as a single edit without replacing any selection.
        /// It does nothing when there is no active view, and any failure is ignored.
        /// </summary>
        public static void InsertText(IVsEditorAdaptersFactoryService AdapterService, string text)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(InsertText));
            try
            {
                IWpfTextView textView = GetActiveWpfTextView(AdapterService);
                if (textView != null)
                {
                    using (ITextEdit edit = textView.TextBuffer.CreateEdit())
                    {
                        var position = textView.Caret.Position.BufferPosition;
                        edit.Insert((int)position, text);
                        edit.Apply();
                    }
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Returns null when the text manager service is unavailable or any step throws.
        /// </summary>
        public static IWpfTextView GetActiveWpfTextView(IVsEditorAdaptersFactoryService AdapterService)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetActiveWpfTextView));
            try
            {
                IWpfTextView wpfTextView = null;
                var textManager = (IVsTextManager)Package.GetGlobalService(typeof(SVsTextManager));
                if (textManager != null)
                {
                    IVsTextView vsTextView;
                    textManager.GetActiveView(1, null, out vsTextView);
                    wpfTextView = AdapterService.GetWpfTextView(vsTextView);
                }
                return wpfTextView;
            }
            catch (Exception) { }
            return null;
        }
        /// <summary>
        /// False both when no document is active and when the selection is empty.
        /// </summary>
        public static bool IsCodeSelected()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IsCodeSelected));
            EnvDTE.TextSelection selection = GetTextSelection();
            return selection != null && !selection.IsEmpty;
        }
        public static string GetCodeSelect()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetCodeSelect));
            return GetTextSelection()?.Text;
        }
        public static EnvDTE.DTE GetDTE()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetDTE));
            return (EnvDTE.DTE)Package.GetGlobalService(typeof(EnvDTE.DTE));
        }
        /// <summary>
        /// Returns null when there is no active document, because of the null-conditional on
        /// ActiveDocument.
        /// </summary>
        public static EnvDTE.TextSelection GetTextSelection()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetTextSelection));
            EnvDTE.TextSelection textSelection = (EnvDTE.TextSelection)GetDTE().ActiveDocument?.Selection;
            return textSelection;
        }
        public static string GetLanguageId()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetLanguageId));
            return GetDTE().ActiveDocument?.Language;
        }
        public static EnvDTE.Document GetActiveDocument()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetActiveDocument));
            return GetDTE().ActiveDocument;
        }
        /// <summary>
        /// Returns null when no document is active or any step throws.
        /// </summary>
        public static EditorFileInfo GetEditorFileInfo(IVsEditorAdaptersFactoryService AdapterService)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetEditorFileInfo));
            
            try
            {
                EnvDTE.DTE dte = ProjectUtilities.GetDTE();
                EnvDTE.Document activeDoc = dte.ActiveDocument;
                if (activeDoc != null)
                {
                    string language = activeDoc.Language;
                    string fileName = activeDoc.Name;
                    string filePath = activeDoc.FullName;

                    // If the document has no TextDocument object, textDoc is null, the next line
                    // throws, and the catch makes the method return null.
                    EnvDTE.TextDocument textDoc = activeDoc.Object("TextDocument") as EnvDTE.TextDocument;
                    EnvDTE.EditPoint startPoint = textDoc.StartPoint.CreateEditPoint();
                    EnvDTE.EditPoint endPoint = textDoc.EndPoint.CreateEditPoint();
                    string content = startPoint.GetText(endPoint) ?? "";
                    int lineCount = endPoint.Line - startPoint.Line + 1;
                    // LineCharOffset is 1-based, so an end offset of 5 becomes the 0-based
                    // character 4.
                    int docEndChar = textDoc?.EndPoint?.LineCharOffset - 1 ?? 0;

                    EnvDTE.TextSelection textSelection = activeDoc.Selection as EnvDTE.TextSelection;
                    // AbsoluteCharOffset is 1-based; the active point (the caret end of the
                    // selection) becomes a 0-based offset.
                    int offset = textSelection?.ActivePoint?.AbsoluteCharOffset - 1 ?? 0;
                    string selection = textSelection?.Text ?? "";
                    // Converts to 0-based lines; with no selection object this becomes -1.
                    int startLine = (textSelection?.TopPoint?.Line ?? 0) - 1;
                    int endLine = (textSelection?.BottomPoint?.Line ?? 0) - 1;
                    var editorView = GetActiveWpfTextView(AdapterService);

                    // These defaults stay when there is no WPF view: tabs, indent size 4, LF line
                    // endings and no virtual spaces.
                    var insertSpaces = false;
                    var indentSize = 4; // 默认4
                    var eol = Extension.Languages.Contracts.EndOfLine.LF; // 默认LF
                    int? virtualSpaces = 0;
                    if (editorView != null)
                    {
                        insertSpaces = editorView.Options.GetOptionValue(DefaultOptions.ConvertTabsToSpacesOptionId);
                        indentSize = editorView.Options.GetOptionValue(DefaultOptions.TabSizeOptionId);
                        // Only an exact "\r\n" newline option gives CRLF; any other value gives
                        // LF.
                        eol = editorView.Options.GetOptionValue(DefaultOptions.NewLineCharacterOptionId) == "\r\n"
                               ? Extension.Languages.Contracts.EndOfLine.CRLF
                               : Extension.Languages.Contracts.EndOfLine.LF; ;
                        // Counts how far the caret sits past the end of the line in virtual space.
                        virtualSpaces = editorView.Caret.Position.VirtualBufferPosition.VirtualSpaces;
                    }
                    // This call moves startPoint and endPoint, so content, lineCount and
                    // docEndChar must be read before it. The window reaches 20 lines each side of
                    // the active line.
                    var visibleRange = GetSurroundingCodeLinesRange(startPoint, endPoint, textSelection?.ActivePoint?.Line ?? 0, lineCount, 20);
                    // Selection.End takes the bottom column minus 2 when that column is above 1,
                    // so an offset of 6 becomes 4 and an offset of 1 becomes 0. Cursor is the
                    // 0-based top line of the selection.
                    return new EditorFileInfo
                    {
                        Language = language,
                        FileName = fileName,
                        FilePath = filePath,
                        Content = content,
                        Offset = offset,
                        LineCount = lineCount,
                        InsertSpaces = insertSpaces,
                        IndentSize = indentSize,
                        Eol = eol,
                        VirtualSpaces = virtualSpaces ?? 0,
                        DocEnd = new TextPosition { Line = lineCount - 1, Character = docEndChar },
                        Selection = new EditorSelection
                        {
                            Text = selection,
                            StartLine = startLine,
                            EndLine = endLine,
                            Start = new TextPosition
                            {
                                Line = textSelection?.TopPoint?.Line - 1 ?? 0,
                                Character = textSelection?.TopPoint?.LineCharOffset - 1 ?? 0
                            },
                            End = new TextPosition
                            {
                                Line = textSelection?.BottomPoint?.Line - 1 ?? 0,
                                Character = textSelection?.BottomPoint?.LineCharOffset > 1 ? textSelection?.BottomPoint?.LineCharOffset - 2 ?? 0 : 0
                            }
                        },
                        Cursor = textSelection?.TopPoint?.Line - 1 ?? 0,
                        Uri = GetActiveDocumentUri(filePath),
                        VisibleRange = visibleRange
                    };
                }
            }
            catch
            {
            }            
            return null;
        }

        static CodeLinesRange GetSurroundingCodeLinesRange(EnvDTE.EditPoint startPoint, EnvDTE.EditPoint endPoint, int currentLine, int docLineCount, int count)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetSurroundingCodeLinesRange));
            try
            {
                if (startPoint == null || endPoint == null)
                {
                    return null;
                }
                startPoint.MoveToLineAndOffset(Math.Max(currentLine - count, 1), 1);
                endPoint.MoveToLineAndOffset(Math.Min(currentLine + count + 1, docLineCount), 1);
                string content = startPoint.GetText(endPoint);
                var range = new CodeLinesRange
                {
                    Start = new TextPosition
                    {
                        Line = startPoint.Line > 0 ? startPoint.Line - 1 : 0,
                        Character = 0
                    },
                    End = new TextPosition
                    {
                        Line = Math.Min(currentLine + count - 1, docLineCount - 1) > 0 ? Math.Min(currentLine + count - 1, docLineCount - 1) : 0,
                        Character = 0
                    },
                    Content = content
                };
                return range;
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// Needs no UI thread. An absolute path yields a file URI; an empty, whitespace-only or
        /// relative path yields null.
        /// </summary>
        public static Uri GetActiveDocumentUri(string filePath)
        {
            Uri uri;
            if (!string.IsNullOrWhiteSpace(filePath) && Uri.TryCreate(filePath, UriKind.Absolute, out uri))
            {
                return uri;
            }
            return null;
        }
        /// <summary>
        /// Solution.FullName can be a directory or a solution file path; a file path is reduced to
        /// its containing folder. Returns an empty string when there is no solution or a call
        /// throws.
        /// </summary>
        public static string GetSolutionFolderPath()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetSolutionFolderPath));
            var solutionFolderPath = "";
            try
            {
                string solutionPath = GetDTE().Solution.FullName;
                if (!string.IsNullOrWhiteSpace(solutionPath))
                {
                    solutionFolderPath = System.IO.Directory.Exists(solutionPath)
                        ? solutionPath
                        :  System.IO.Path.GetDirectoryName(solutionPath);
                    
                }
            }
            catch (Exception) { }
            return solutionFolderPath;
            
        }
        /// <summary>
        /// Returns null when the folder path is empty or is not an absolute URI.
        /// </summary>
        public static Uri GetSolutionUri()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetSolutionFolderPath));
            try
            {
                string solutionFolderPath = GetSolutionFolderPath();
                Uri uri;
                if (!string.IsNullOrWhiteSpace(solutionFolderPath) && Uri.TryCreate(solutionFolderPath, UriKind.Absolute, out uri))
                {
                    return uri;
                }
            }
            catch (Exception) { }
            return null;
        }
        /// <summary>
        /// Returns the last segment of the folder path, so C:\src\App gives App; returns an empty
        /// string when there is no solution folder.
        /// </summary>
        public static string GetSolutionFolderName()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetSolutionFolderName));
            string solutionFolderPath = GetSolutionFolderPath();
            if(!string.IsNullOrWhiteSpace(solutionFolderPath))
            {
                return System.IO.Path.GetFileName(solutionFolderPath);
            }       
            return "";
        }
    }
}
