/*
 * Pairs a progress token with a value of any type, so the value's JSON shape depends on the object
 * the caller passes.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    internal class ProgressResponse
    {
        public ProgressResponse(string token, object value)
        {
            Token = token;
            Value = value;
        }

        [JsonProperty("token")]
        public string Token { get; set; } = null;

        [JsonProperty("value")]
        public object Value { get; set; } = null;
    }

}
