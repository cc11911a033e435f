/*
 * Registers a MEF-exported boolean editor option that defaults to true and that editor code can
 * look up through KeyId.
 */
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Utilities.BaseUtility;
using System.ComponentModel.Composition;

namespace WelriFen.Extension.Compatibility.InterLine
{
    /// <summary>
    /// 是否使用行次编辑
    /// </summary>
    [Export(typeof(EditorOptionDefinition))]
    [Name("WelriFen DisplaceCaretLineOption")]

    [DefaultEditorOptionValue(true)]
    public sealed class DisplaceCaretLineOption : EditorOptionDefinition<bool>
    {
        public const string OptionName = "DisplaceCaretLineOption";

        /// <summary>
        /// KeyId is built from OptionName, so the key and the plain string name refer to the same
        /// option.
        /// </summary>
        public static readonly EditorOptionKey<bool> KeyId = new EditorOptionKey<bool>(OptionName);

        public override bool Default => true;
        public override EditorOptionKey<bool> Key => KeyId;
    }
}
