using WelriFen.Extension.Contracts;
using WelriFen.Extension.Languages.Contracts;
using WelriFen.Resources;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.IO;

namespace WelriFen.Extension.Utilities
{
    class ProjectUtilities
    {
        public static void InsertText(IVsEditorAdaptersFactoryService AdapterService, string text)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(InsertText));
            try
            {
                var activeWpfTextView = GetActiveWpfTextView(AdapterService);
                if (activeWpfTextView != null)
                {
                    using (var edit = activeWpfTextView.TextBuffer.CreateEdit())
                    {
                        edit.Insert(activeWpfTextView.Caret.Position.BufferPosition, text);
                        edit.Apply();
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        public static IWpfTextView GetActiveWpfTextView(IVsEditorAdaptersFactoryService AdapterService)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetActiveWpfTextView));
            try
            {
                var textManager = Package.GetGlobalService(typeof(SVsTextManager)) as IVsTextManager;
                if (textManager != null)
                {
                    textManager.GetActiveView(1, null, out var textView);
                    return AdapterService.GetWpfTextView(textView);
                }
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        public static bool IsCodeSelected()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IsCodeSelected));
            return !GetTextSelection().IsEmpty;
        }

        public static string GetCodeSelect()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetCodeSelect));
            return GetTextSelection().Text;
        }

        public static EnvDTE.DTE GetDTE()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetDTE));
            return (EnvDTE.DTE)Package.GetGlobalService(typeof(EnvDTE.DTE));
        }

        public static EnvDTE.TextSelection GetTextSelection()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetTextSelection));
            return (EnvDTE.TextSelection)GetDTE().ActiveDocument.Selection;
        }
        public static string GetLanguageId()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetLanguageId));
            return GetDTE().ActiveDocument.Language;
        }

        public static EnvDTE.Document GetActiveDocument()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetActiveDocument));
            return GetDTE().ActiveDocument;
        }

        // Helper method to collect the active document's content, selection and editor settings
        public static EditorFileInfo GetEditorFileInfo(IVsEditorAdaptersFactoryService AdapterService)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetEditorFileInfo));
            try
            {
                var document = GetDTE().ActiveDocument;
                if (document == null) return null;
                string language = document.Language;
                string fileName = document.Name;
                string filePath = document.FullName;

                // Get the full text of the document
                EnvDTE.TextDocument textDocument = document.Object("TextDocument") as EnvDTE.TextDocument;
                var startPoint = textDocument.StartPoint.CreateEditPoint();
                var endPoint = textDocument.EndPoint.CreateEditPoint();
                var fullText = startPoint.GetText(endPoint) ?? "";

                // Get LineCount
                var docLineCount = endPoint.Line - startPoint.Line + 1;

                // Get EndCharacter of the last line.
                int lastCharacter = textDocument?.EndPoint?.LineCharOffset != null ? textDocument.EndPoint.LineCharOffset - 1 : 0;

                // Get the current offset of the cursor
                var selection = document.Selection as EnvDTE.TextSelection;
                int offset = selection?.ActivePoint?.AbsoluteCharOffset != null ? selection.ActivePoint.AbsoluteCharOffset - 1 : 0;

                // Get selected text
                var selectionText = selection?.Text ?? "";

                // Get selection StartLine
                int startLine = selection?.TopPoint?.Line != null ? selection.TopPoint.Line - 1 : 0;

                // Get selection EndLine
                int endLine = selection?.BottomPoint?.Line != null ? selection.BottomPoint.Line - 1 : 0;

                // Get some editor config
                var activeView = GetActiveWpfTextView(AdapterService);
                bool insertSpaces = false;
                int indentSize = 4;
                EndOfLine eol = EndOfLine.LF;
                int virtualSpaces = 0;
                if (activeView != null)
                {
                    insertSpaces = activeView.Options.GetOptionValue<bool>(DefaultOptions.ConvertTabsToSpacesOptionId);
                    indentSize = activeView.Options.GetOptionValue<int>(DefaultOptions.TabSizeOptionId);
                    eol = activeView.Options.GetOptionValue<string>(DefaultOptions.NewLineCharacterOptionId) == "\r\n" ? EndOfLine.CRLF : EndOfLine.LF;
                    virtualSpaces = activeView.Caret.Position.VirtualBufferPosition.VirtualSpaces;
                }

                var visibleRange = GetSurroundingCodeLinesRange(startPoint, endPoint, selection?.ActivePoint?.Line ?? 0, docLineCount, 20);

                return new EditorFileInfo
                {
                    Language = language,
                    FileName = fileName,
                    FilePath = filePath,
                    Content = fullText,
                    DocEnd = new TextPosition
                    {
                        Line = docLineCount - 1,
                        Character = lastCharacter
                    },
                    Offset = offset,
                    LineCount = docLineCount,
                    Selection = new EditorSelection
                    {
                        Text = selectionText,
                        StartLine = startLine,
                        Start = new TextPosition
                        {
                            Line = selection?.TopPoint?.Line != null ? selection.TopPoint.Line - 1 : 0,
                            Character = selection?.TopPoint?.LineCharOffset != null ? selection.TopPoint.LineCharOffset - 1 : 0
                        },
                        EndLine = endLine,
                        End = new TextPosition
                        {
                            Line = selection?.BottomPoint?.Line != null ? selection.BottomPoint.Line - 1 : 0,
                            Character = selection?.BottomPoint?.LineCharOffset != null
                                        && selection.BottomPoint.LineCharOffset > 1 ? selection.BottomPoint.LineCharOffset - 2 : 0
                        }
                    },
                    InsertSpaces = insertSpaces,
                    IndentSize = indentSize,
                    Eol = eol,
                    Cursor = selection?.TopPoint?.Line != null ? selection.TopPoint.Line - 1 : 0,
                    VirtualSpaces = virtualSpaces,
                    Uri = GetActiveDocumentUri(filePath),
                    VisibleRange = visibleRange
                };
            }
            catch
            {
                return null;
            }
        }

        private static CodeLinesRange GetSurroundingCodeLinesRange(EnvDTE.EditPoint startPoint, EnvDTE.EditPoint endPoint, int currentLine, int docLineCount, int count)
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
                string text = startPoint.GetText(endPoint);

                return new CodeLinesRange
                {
                    Start = new TextPosition
                    {
                        Line = startPoint.Line > 0 ? startPoint.Line - 1 : 0,
                        Character = 0
                    },
                    End = new TextPosition
                    {
                        Line = Math.Min(currentLine + count - 1, docLineCount - 1) > 0
                             ? Math.Min(currentLine + count - 1, docLineCount - 1) : 0,
                        Character = 0
                    },
                    Content = text
                };
            } catch
            {
                return null;
            }
        }

        public static Uri GetActiveDocumentUri(string filePath)
        {
            if (!string.IsNullOrWhiteSpace(filePath) && Uri.TryCreate(filePath, UriKind.Absolute, out Uri uri))
            {
                return uri;
            }
            return null;
        }

        public static string GetSolutionFolderPath()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetSolutionFolderPath));
            string folderPath = "";
            try
            {
                string fullPath = GetDTE().Solution.FullName;
                if (!string.IsNullOrWhiteSpace(fullPath))
                {
                    folderPath = Directory.Exists(fullPath) ? fullPath : Path.GetDirectoryName(fullPath);
                }
            }
            catch (Exception ex)
            {

            }
            return folderPath;
        }

        public static Uri GetSolutionUri()
        {

            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetSolutionFolderPath));
            try
            {
                string folderPath = GetSolutionFolderPath();
                if (!string.IsNullOrWhiteSpace(folderPath) && Uri.TryCreate(folderPath, UriKind.Absolute, out Uri uri))
                {
                    return uri;
                }
            }
            catch (Exception ex)
            {
                
            }
            return null;
        }

        public static string GetSolutionFolderName()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetSolutionFolderName));
            string folderPath = GetSolutionFolderPath();
            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                return Path.GetFileNameWithoutExtension(folderPath);
            }
            return "";
        }
    }
}
