// Stands in for WPF's System.Windows.FrameworkElement and Thickness under Mono: names for the types that
// IWpfTextView and its line collection give in their signatures, so that the editor stand-in can answer
// for them; no element is ever made here.
namespace System.Windows
{
    public class FrameworkElement
    {
    }

    public struct Thickness
    {
    }
}
