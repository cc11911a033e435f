/*
 * Contract for user-facing notices: a modal message box that returns an int, an info bar with any
 * number of labelled actions, and a call that closes the info bar.
 */
using Microsoft.VisualStudio.Shell.Interop;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelriFen.Extension.Notifications;

internal interface INotificationManager
{
    /// <summary>
    /// Called with only a title and a message, it shows no icon and a single OK button, with the
    /// first button as default.
    /// </summary>
    Task<int> ShowMessageBoxAsync(string title,
                                  string message,
                                  OLEMSGICON icon = OLEMSGICON.OLEMSGICON_NOICON,
                                  OLEMSGBUTTON buttonType = OLEMSGBUTTON.OLEMSGBUTTON_OK,
                                  OLEMSGDEFBUTTON defaultButton = OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);

    Task ShowInfoBarAsync(string message, params KeyValuePair<string, System.Action>[] actions);

    void CloseInfoBar(bool closeView = true);
}
