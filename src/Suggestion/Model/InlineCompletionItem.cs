/*
 * Holds one inline proposal for the editor's suggestion system. The constructor sets every value
 * once, and the properties are read-only. The ProposalBase overrides carry the edits, caret,
 * completion state and flags. The extra members hold an id, a prediction marker and the display
 * and tip styles, which default to gray text and an always-shown tip.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Language.Suggestions;

namespace WelriFen.Extension.Suggestion.Model
{
  internal class InlineCompletionItem : ProposalBase
  {
    public string Id { get; }
    public EditDisplayStyle EditStyle { get; }
    public TipStyle TipStyle { get; }
    internal bool IsPrediction { get; }

    public override IReadOnlyList<ProposedEdit> Edits { get; }
    public override VirtualSnapshotPoint Caret { get; }
    public override CompletionState CompletionState { get; }
    public override ProposalFlags Flags { get; }


    public InlineCompletionItem(string id, VirtualSnapshotPoint caret, IReadOnlyList<ProposedEdit> edits, ProposalFlags flags, CompletionState completionState, bool isPrediction = false, EditDisplayStyle editStyle = EditDisplayStyle.GrayText,
     TipStyle tipStyle = TipStyle.AlwaysShowTip)
    {
      this.Id = id;
      this.Caret = caret;
      this.Edits = edits;
      this.Flags = flags;
      this.CompletionState = completionState;
      // Items are treated as non-predictions unless the caller passes true.
      this.IsPrediction = isPrediction;
      this.EditStyle = editStyle;
      this.TipStyle = tipStyle;
    }
  }
}
