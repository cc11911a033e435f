/*
 * Relays Visual Studio shell broadcast messages to subscribers as theme and font events. The
 * constructor registers the instance with the shell's broadcast service and keeps the returned
 * cookie, which Dispose uses to unregister. When the shell calls OnBroadcastMessage, a theme
 * change raises OnThemeChange with true for a dark background. A font change raises OnFontChange
 * with the text editor point size read by GetFontInfoSize. The constructor and each method check
 * that they run on the UI thread.
 */
using System;
using System.ComponentModel.Composition;
using WelriFen.Extension.Utilities;
using static WelriFen.Extension.Web.Contracts.FontSizeMessage;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Editor;

namespace WelriFen.Extension.Web
{
    [Export(typeof(IMessageEvents))]
    internal class MessageEvents : IVsBroadcastMessageEvents, IDisposable, IMessageEvents
    {
        /// <summary>
        /// Zero means no registration is active, so Dispose skips unregistering and a second
        /// Dispose call does nothing.
        /// </summary>
        private uint m_broadcastMessageCookie;
        private readonly IVsShell ShellService;

        private const uint WM_SYSCOLORCHANGE = 0x0015;   // Theme changed
        private const uint WM_FONTCHANGE = 0x1057;       // The font of an IDE setting changed. This value is sent for all font changes,
                                                         // including zoom control changes which don't have their own broadcast message.

        public event EventHandler<bool> OnThemeChange;
        public event EventHandler<int> OnFontChange;


        [ImportingConstructor]
        internal MessageEvents()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            ShellService = Package.GetGlobalService(typeof(SVsShell)) as IVsShell;
            // If the shell service is unavailable, nothing is registered and the cookie stays
            // zero.
            ShellService?.AdviseBroadcastMessages(this, out m_broadcastMessageCookie);

        }

        public void Dispose()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (m_broadcastMessageCookie != 0)
            {
                ShellService?.UnadviseBroadcastMessages(m_broadcastMessageCookie);
                m_broadcastMessageCookie = 0;
            }
        }

        /// <summary>
        ///  Check if visual studio ide theme is light.
        /// </summary>
        public static bool UseLightTheme()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var brush = System.Windows.Application.Current.Resources[CommonControlsColors.TextBoxBackgroundBrushKey] as System.Windows.Media.SolidColorBrush;
            // A background whose contrast is higher with black is treated as a light theme.
            return ColorUtilities.CompareContrastWithBlackAndWhite(brush.Color) == ContrastComparisonResult.ContrastHigherWithBlack;
        }

        /// <summary>
        /// get font size in visual studio.
        /// </summary>
        public static int GetFontInfoSize()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var fontService = Package.GetGlobalService(typeof(SVsFontAndColorStorage)) as IVsFontAndColorStorage;
            // Returning 0 both here and on a failed category open means callers cannot tell a
            // missing service from a failed lookup.
            if (fontService == null) {
                return 0;
            }
            Guid textEditorCategory = DefGuidList.guidTextEditorFontCategory;

            var categoryResult = fontService.OpenCategory(ref textEditorCategory, (uint)__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS);
            if (categoryResult != VSConstants.S_OK)
            {
                return 0;
            }

            FontInfo[] fontInfoArray = new FontInfo[1];
            var fontResult = fontService.GetFont(null, fontInfoArray);
            // The category is closed before the result is examined, so it is released whether or
            // not GetFont succeeded.
            fontService.CloseCategory();
            // Converts the native FontInfo into FontSizeParams through a JSON serialize and
            // deserialize round trip.
            FontSizeParams fontInfo = JsonUtilities.DeserializeObject<FontSizeParams>(JsonUtilities.SerializeObject(fontInfoArray[0], false));
            if (fontResult == VSConstants.S_OK)
            {
                return fontInfo.PointSize;
            }
            return 0;
        }

        /// <summary>Called when [broadcast message]. </summary>
        /// <param name="msg">The MSG.</param>
        /// <param name="wParam">The w parameter.</param>
        /// <param name="lParam">The l parameter.</param>
        /// <returns>System.Int32.</returns>
        public int OnBroadcastMessage(uint msg, IntPtr wParam, IntPtr lParam)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (msg == WM_SYSCOLORCHANGE)
            {
                // The result is negated so that the argument is true when the background is dark.
                OnThemeChange?.Invoke(this, !UseLightTheme());
            }
            else if (msg == WM_FONTCHANGE)
            {
                OnFontChange?.Invoke(this, GetFontInfoSize());
            }
            // S_OK is returned for every message, including those neither branch handles.
            return VSConstants.S_OK;
        }
    }
}
