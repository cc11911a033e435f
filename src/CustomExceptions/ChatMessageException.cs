/*
 * Exception for chat message failures that also carries optional flags marking the response as
 * incomplete or filtered.
 */
using System;

namespace WelriFen.Extension.CustomExceptions
{
    internal class ChatMessageException : Exception
    {
        public bool? ResponseIsIncomplete { get; }

        public bool? ResponseIsFiltered { get; }

        /// <summary>
        /// Both flags default to false, and only the filtered flag can be passed as null.
        /// </summary>
        public ChatMessageException(string message,
            bool responseIsIncomplete = false,
            bool? responseIsFiltered = false) : base(message)
        {
            ResponseIsIncomplete = responseIsIncomplete;
            ResponseIsFiltered = responseIsFiltered;
        }
    }
}
