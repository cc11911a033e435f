using System;

namespace WelriFen.Extension.Utilities
{
    class ExceptionUtilities
    {
        public static String GetExceptionMessageSimple(Exception ex)
        {
            return ex.GetType().FullName + ": " + ex.Message;
        }
    }
}
