// Stands in for WPF's media types under Mono: names for the types that the signatures of IWpfTextView,
// its line collection and its lines give (the view's background, marker geometry, line formatting), so
// that the editor stand-in can answer for them. None is ever made here.
namespace System.Windows.Media
{
    public abstract class Brush
    {
    }

    public abstract class Geometry
    {
    }
}

namespace System.Windows.Media.TextFormatting
{
    public abstract class TextRunProperties
    {
    }

    public abstract class TextLine
    {
    }
}
