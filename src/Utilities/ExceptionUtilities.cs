using System;
using static System.Net.Mime.MediaTypeNames;

namespace WelriFen.Extension.Utilities
{
    internal class ExceptionUtilities
    {
        public static string GetExceptionMessageSimple(Exception ex)
        {
            return ex.GetType().FullName + ": " + ex.Message;
        }
    }
}
