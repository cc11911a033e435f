/*
 * JSON reply to an update check, whose boolean result stays false if absent.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    internal class CheckUpdateResponse
    {
        [JsonProperty("result")]
        public bool Result { get; set; } = false;
    }
}
