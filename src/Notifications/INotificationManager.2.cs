using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;

namespace WelriFen.Extension.Notifications
{
    /// <summary>
    /// The returned int is the button result of the message box.
    /// </summary>
    internal interface INotificationManager
    {
        Task<int> ShowMessageBoxAsync(string title, string message,
            OLEMSGICON icon = OLEMSGICON.OLEMSGICON_NOICON,
            OLEMSGBUTTON msgButton = OLEMSGBUTTON.OLEMSGBUTTON_OK,
            OLEMSGDEFBUTTON defaultButton = OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);

        /// <summary>
        /// Each action pairs a button label with the callback invoked when it is chosen.
        /// </summary>
        Task ShowInfoBarAsync(string message, KeyValuePair<string, Action>[] actions);

        /// <summary>
        /// closeView defaults to true, so the hosting view is closed as well.
        /// </summary>
        void CloseInfoBar(bool closeView = true);
    }
}
