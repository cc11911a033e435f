/*
 * Stateless helpers that format booleans, paths and IDs, read the IDE's UI locale, take the tail
 * of a list, get the process ID and open URLs through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace WelriFen.Extension.Utilities
{
    public static class CommonUtilities
    {
        public static string Bool2String(bool val)
        {
            return val.ToString().ToLower();
        }

        /// <summary>
        /// Only absolute input succeeds; for example, a Windows drive path becomes a file URI.
        /// Relative, malformed or null input gives an empty string, never null.
        /// </summary>
        public static string Path2Uri(string path)
        {
            if (Uri.TryCreate(path, UriKind.Absolute, out var uri))
            {
                return uri.ToString();
            }

            return "";
        }

        // 获取程序集所在的文件夹
        public static string GetAssemblyFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Throws unless called on the UI thread. Any English culture collapses to "en": LCID 1033
        /// gives en-US and so "en", while 2052 returns "zh-CN".
        /// </summary>
        public static string GetVsLocale()
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("GetVsLocale");
            var vsService = (EnvDTE80.DTE2)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE));
            var vsLocale = new System.Globalization.CultureInfo(vsService.LocaleID);
            if (vsLocale != null && !string.IsNullOrEmpty(vsLocale.Name) && !vsLocale.Name.Contains("en-"))
            {
                return vsLocale.Name;
            }

            return "en";
        }

        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens.
        /// </summary>
        public static string GenerateUuid()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// If count exceeds the size, the same list instance is returned rather than a copy.
        /// Otherwise a new list holds the tail; for example, [1,2,3,4] with 2 gives [3,4].
        /// </summary>
        public static List<T> GetLastNItems<T>(this List<T> list, int count)
        {
            if (count > list.Count)
            {
                return list;
            }

            return list.Skip(list.Count - count).ToList();
        }

        /// <summary>
        /// Any failure yields 0 instead of an exception.
        /// </summary>
        public static int GetCurrentProcessId()
        {
            try
            {
                var currentProcess = Process.GetCurrentProcess();
                if (currentProcess == null)
                {
                    return 0;
                }

                return currentProcess.Id;
            }
            catch
            {
                return 0;
            }
        }

        public static void OpenUrl(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
