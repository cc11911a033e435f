using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using WelriFen.Extension.Logging;
using System.IO;
using System.Reflection;

namespace WelriFen.Extension.Utilities
{
    /// <summary>
    /// Stateless static helpers shared across the extension.
    /// </summary>
    public class CommonUtilities
    {
        /// <summary>
        /// 把bool值转换为小写字符串
        /// </summary>
        /// <param name="val">bool</param>
        /// <returns>小写字符串</returns>
        public static string Bool2String(bool val)
        {
            // bool.ToString gives "True"/"False"; lowering yields the JSON-style "true"/"false".
            return val.ToString().ToLower();
        }

        /// <summary>
        /// 把文件路径转成URI
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <returns>uri</returns>
        public static string Path2Uri(string path)
        {
            Uri uri;
            // Relative or unparsable paths give "" instead of throwing, so callers must test for
            // empty.
            if (Uri.TryCreate(path, UriKind.Absolute, out uri))
            {
                return uri.ToString();
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// 获取扩展安装路径
        /// </summary>
        /// <returns></returns>
        public static string GetAssemblyFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Must run on the UI thread because it reads DTE. Any culture whose name contains "en-"
        /// collapses to "en"; others keep their full name, e.g. "zh-CN".
        /// </summary>
        public static string GetVsLocale()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetVsLocale));
            var dte = (EnvDTE80.DTE2)Package.GetGlobalService(typeof(EnvDTE.DTE));
            // Get the locale id
            var culture = new System.Globalization.CultureInfo(dte.LocaleID);
            if (culture != null && !string.IsNullOrEmpty(culture.Name) && !culture.Name.Contains("en-"))
            {
                return culture.Name;
            }
            return "en";
        }

        public static string GenerateUuid()
        {
            // Format "N" gives 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 获取List child，取后几个
        /// </summary>
        /// <param name="list">要截取的List</param>
        /// <param name="count">要几个</param>
        /// <returns></returns>
        public static List<T> GetLastNItems<T>(List<T> list, int count)
        {
            // When count exceeds the size, the same list instance is returned, not a copy. When
            // count equals the size, a copy holding all items is returned. A negative count makes
            // Skip go past the end, which yields an empty list.
            if (count > list.Count)
            {
                return list;
            }

            return list.Skip(list.Count - count).ToList();
        }

        /// <summary>
        /// 安全获取当前进程 PID（失败返回0）
        /// </summary>
        public static int GetCurrentProcessId()
        {
            try
            {
                // Returns 0 on any failure, so 0 means "unknown", not a real PID.
                return System.Diagnostics.Process.GetCurrentProcess()?.Id ?? 0;
            }
            catch
            {
                return 0;
            }
        }
    }
}
