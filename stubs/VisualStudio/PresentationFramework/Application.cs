// Stands in for WPF's System.Windows.Application under Mono: there is no WPF application here.
namespace System.Windows
{
    public class Application
    {
        public static Application Current => null;
    }
}
