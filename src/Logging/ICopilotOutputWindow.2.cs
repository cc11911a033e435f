using System.Threading.Tasks;

namespace WelriFen.Extension.Logging
{
    /// <summary>
    /// withTimestamp defaults to true; an empty channel means the default channel.
    /// </summary>
    internal interface ICopilotOutputWindow
    {
        Task LogMessageAsync(string message, bool withTimestamp = true, string channel = "");

        void ShowOutputWindow();
    }
}
