/*
 * A start and end Position pair, which the two Create overloads build either from existing
 * positions or from four raw numbers.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts
{
    internal class Range
    {
        [JsonProperty("start")]
        public Position Start { get; set; } = null;

        [JsonProperty("end")]
        public Position End { get; set; } = null;

        public static Range Create(Position start, Position end)
        {
            return new Range
            {
                Start = start,
                End = end
            };
        }

        public static Range Create(uint startLine, uint startCharacter, uint endLine, uint endCharacter)
        {
            Position start = Position.Create(startLine, startCharacter);
            Position end = Position.Create(endLine, endCharacter);
            return Create(start, end);
        }
    }
}
