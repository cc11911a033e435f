/*
 * Base class for web message handlers. HandleMessageAsync turns the raw JSON string into T with
 * JsonUtilities and then hands the result to the subclass's InternalMessageAsync.
 */
using WelriFen.Extension.Utilities;
using System.Threading.Tasks;

namespace WelriFen.Extension.Web.MessageHandler
{
    internal abstract class AbstractWebMessageHandler<T> : IWebMessageHandler
    {
        public abstract Task InternalMessageAsync(T message);

        public async Task HandleMessageAsync(string message)
        {
            var typedMessage = JsonUtilities.DeserializeObject<T>(message);
            await InternalMessageAsync(typedMessage);
        }
    }
}
