/*
 * Checks that the help and feedback links the configuration manager returns are the running
 * client's base URL with "/help" and "/feedback" appended.
 */
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WelriFen.Extension.ProductConfig;
using Xunit;

namespace WelriFen.Extension.Tests
{
    public class HelpAndFeedbackTests
    {
        /// <summary>
        /// Help (id 67) and feedback (id 68) open these links with CommonUtilities.OpenUrl.
        /// </summary>
        [Fact]
        public async Task HelpAndFeedbackLinksComeFromTheLoadedConfiguration()
        {
            var config = VisualStudioHost.Get<IProductionConfigurationManager>();
            // The links are read only after the client has started, so they come from the
            // configuration it loaded.
            await RunningClient.StartedAsync();
            var webServices = RunningClient.BaseUrl;

            Assert.Equal(webServices + "/help", config.GetLinksConfig().HelpDocument);
            Assert.Equal(webServices + "/feedback", config.GetLinksConfig().IssueFeedback);
        }
    }
}
