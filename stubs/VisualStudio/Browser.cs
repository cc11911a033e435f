// Stands in for Visual Studio's web browser: IVsUIShellOpenDocument.OpenStandardPreviewer, through which
// VsShellUtilities.OpenBrowser opens a page. No page is opened here; its address is printed as
// "[browser] <url>", so that a test can do on that page what the user would do.
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Members = System.Collections.Generic.Dictionary<string, System.Func<object[], object>>;

namespace Stubs.VisualStudio
{
    public static class Browser
    {
        public static void AddBrowser(this Host host)
        {
            host.Add(typeof(SVsUIShellOpenDocument), StandIn.Create<IVsUIShellOpenDocument>(new Members
            {
                ["OpenStandardPreviewer"] = a => { host.Log($"[browser] {a[1]}"); return VSConstants.S_OK; },
            }));
        }
    }
}
