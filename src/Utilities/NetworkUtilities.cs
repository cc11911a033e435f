/*
 * Reports the proxy setup: the mode is always "system" with an empty custom URL, and the system
 * URL comes from the default web proxy or is left empty.
 */
using WelriFen.Extension.Contracts;
using System;
using System.Net;
namespace WelriFen.Extension.Utilities
{
    internal class NetworkUtilities
    {
        public static ProxyConfiguration GetProxyConfiguration()
        {
            var proxyMode = "system";
            var customerUrl = "";
            var systemUrl = GetSystemProxy() ?? "";
            return new ProxyConfiguration() { Mode = proxyMode, SystemProxyURL = systemUrl, CustomerProxyURL = customerUrl };
        }

        /// <summary>
        /// Asks the default proxy which proxy it would use for a fixed probe address. A bypass, no
        /// proxy or any exception all give null.
        /// </summary>
        private static string GetSystemProxy()
        {
            try
            {
                var proxy = WebRequest.DefaultWebProxy;
                var url = new Uri("http://copilot.example");
                // 判断是否设置了代理
                if (proxy.IsBypassed(url))
                {
                    return null;
                }
                var proxyUri = proxy.GetProxy(url);
                if (proxyUri == null)
                {
                    return null;
                }
                return proxyUri.ToString();
            }
            catch
            {
                return null;
            }
        }
    }
}
