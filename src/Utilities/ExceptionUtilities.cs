/*
 * Formats an exception as its full type name, a colon, then its message.
 */
using System;
using static System.Net.Mime.MediaTypeNames;

namespace WelriFen.Extension.Utilities
{
    internal static class ExceptionUtilities
    {
        public static string GetExceptionMessageSimple(this Exception ex)
        {
            return ex.GetType().FullName + ": " + ex.Message;
        }
    }
}
