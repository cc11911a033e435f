/*
 * Declares the message sent under the cancel-switch-enterprise command. Its parameter type has no
 * properties, so the command itself carries the whole meaning.
 */
namespace WelriFen.Extension.Web.Contracts
{
    internal class CancelSwitchEnterpriseMessage:IDEWebMessage<CancelSwitchEnterpriseMessage.CancelSwitchEnterpriseParams>
    {
        internal static readonly string CMD = "telralio/cancel-switch-enterprise";
        internal CancelSwitchEnterpriseMessage()
        {
            Command = CMD;
        }

        internal class CancelSwitchEnterpriseParams
        {
           
        }
    }
}
