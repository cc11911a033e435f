/*
 * Exception carrying an integer code and reason phrase, set in the constructor and read-only from
 * outside.
 */
using System;

namespace WelriFen.Extension.Utilities
{
    public class CustomHttpException : Exception
    {
        public int Code { get; private set; }
        public string ReasonPhrase { get; private set; }

        public CustomHttpException(int code, string reasonPhrase)
        {
            Code = code;
            ReasonPhrase = reasonPhrase;
        }
    }
}
