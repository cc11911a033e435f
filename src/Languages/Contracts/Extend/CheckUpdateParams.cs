/*
 * JSON parameters for an update check, holding one flag that defaults to false.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    internal class CheckUpdateParams
    {
        [JsonProperty("rejectOnError")]
        public bool RejectOnError { get; set; } = false;
    }
}
