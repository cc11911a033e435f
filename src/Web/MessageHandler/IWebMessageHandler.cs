/*
 * Handles one raw message string asynchronously.
 */
using System.Threading.Tasks;

namespace WelriFen.Extension.Web.MessageHandler;

internal interface IWebMessageHandler
{
    Task HandleMessageAsync(string message);
}
