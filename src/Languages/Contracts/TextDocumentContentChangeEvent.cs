/*
 * Converts an editor text change into a JSON change event made of a line and character range plus
 * the replacement text.
 */
using Microsoft.VisualStudio.Text;
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts
{
    internal class TextDocumentContentChangeEvent
    {
        [JsonProperty("range")]
        public Range Range { get; set; } = null;

        [JsonProperty("text")]
        public string Text { get; set; } = null;

        public static TextDocumentContentChangeEvent FromTextChange(ITextChange change, TextContentChangedEventArgs args)
        {
            // Positions are measured in the snapshot from before the edit, because the old span
            // only has meaning in that text.
            var before = args.Before;

            var beforeStartLine = before.GetLineFromPosition(change.OldSpan.Start);
            // The character offset is the absolute position minus the start of its line; for
            // example, an old span starting at 25 on a line that starts at 20 gives character 5.
            var startCharacter = (uint)(change.OldSpan.Start - beforeStartLine.Start.Position);

            var beforeEndLine = before.GetLineFromPosition(change.OldSpan.End);
            var endCharacter = (uint)(change.OldSpan.End - beforeEndLine.Start.Position);

            return new TextDocumentContentChangeEvent
            {
                Text = change.NewText,
                Range = Range.Create((uint)beforeStartLine.LineNumber, startCharacter, (uint)beforeEndLine.LineNumber, endCharacter),
            };
        }
    }
}
