using WelriFen.Extension.Contracts;
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// The ready signal. Its command has no "telralio/" prefix, unlike the others.
    /// </summary>
    internal class ReadyMessage: IDEWebMessage<ReadyMessage.ReadyParams>
    {
        public static readonly string CMD = "$/ready";
        public ReadyMessage()
        {
            this.Command = CMD;
        }

        /// <summary>
        /// Has no fields, so the payload serializes as an empty object.
        /// </summary>
        internal class ReadyParams
        {
        }
    }
}
