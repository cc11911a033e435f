using System.Threading.Tasks;

namespace WelriFen.Extension.Logging;

/// <summary>
/// Copilot OutputWindow.
/// Initialize 之后才能使用.
/// https://devblogs.microsoft.com/visualstudio/how-to-write-to-the-visual-studio-output-window-using-the-vspackage-outputwindowpane-class/.
/// </summary>
public interface ICopilotOutputWindow
{
    /// <summary>
    /// Both flags are optional. A call with only a message uses logTime true.
    /// </summary>
    Task LogMessageAsync(string message, bool logTime = true, string prefix = "");

    void ShowOutputWindow();
}
