/*
 * A line and character pair, both unsigned and zero by default.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts
{
    internal class Position
    {
        [JsonProperty("line")]
        public uint Line { get; set; } = 0;

        [JsonProperty("character")]
        public uint Character { get; set; } = 0;

        /// <summary>
        /// Builds a position in one call, and Range.Create relies on it.
        /// </summary>
        public static Position Create(uint line, uint character)
        {
            return new Position
            {
                Character = character,
                Line = line
            };
        }
    }
}
