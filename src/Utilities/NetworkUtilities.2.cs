using WelriFen.Extension.Contracts;
using System;
using System.Net.Http;
using WelriFen.Extension.Helpers;
using Microsoft.VisualStudio.Shell;
using System.Net;

namespace WelriFen.Extension.Utilities
{
    internal class NetworkUtilities
    {
        public static ProxyConfiguration GetProxyConfiguration()
        {
            // Mode is always "system" and the custom URL is always empty; only the system proxy is
            // read.
            string selectedMode = "system";
            string customerProxyURL = "";
            var systemProxyURL = GetSystemProxy() ?? "";

            return new ProxyConfiguration
            {
                Mode = selectedMode,
                SystemProxyURL = systemProxyURL,
                CustomerProxyURL = customerProxyURL,
            };
        }

        /// <summary>
        /// 获取系统级别的代理配置
        /// </summary>
        /// <returns></returns>
        private static string GetSystemProxy()
        {
            try
            {
                var proxy = WebRequest.DefaultWebProxy;
                // A fixed probe address; the proxy chosen for it stands for all traffic.
                var testUri = new Uri("http://copilot.example");
                
                // 检查是否需要代理
                if (!proxy.IsBypassed(testUri))
                {
                    // GetProxy returns the target itself when no proxy applies, so the IsBypassed
                    // check comes first.
                    var proxyUri = proxy.GetProxy(testUri);
                    if (proxyUri != null)
                    {
                        return proxyUri.ToString();
                    }
                }
                
                return null;
            }
            catch
            {
                // Any failure, including a null default proxy, means "no proxy" rather than an
                // error.
                return null;
            }
        }
    }
}
