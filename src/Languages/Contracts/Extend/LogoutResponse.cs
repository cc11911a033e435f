/*
 * Public JSON reply type for logout, with a boolean result that defaults to false.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    public class LogoutResponse
    {
        [JsonProperty("result")]
        public bool Result { get; set; } = false;
    }

}
