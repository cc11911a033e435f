/*
 * Maps a JSON response's prompt, completions and trace keys onto a prompt string, a completion
 * item list and a trace string.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    internal class StreamCompletionsResponse
    {
        [JsonProperty("prompt")]
        public string Prompt { get; set; }

        [JsonProperty("completions")]
        public List<CompletionItem> Completions { get; set; }

        [JsonProperty("trace")]
        public string Trace { get; set; }
    }
}
