using Newtonsoft.Json;
using System;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// 链接配置
    /// </summary>
    internal class LinksConfiguration
    {
        /// <summary>
        /// 帮助文档
        /// </summary>
        [JsonProperty("helpDocument")]
        public string HelpDocument { get; set; }

        /// <summary>
        /// 问题反馈
        /// </summary>
        [JsonProperty("issueFeedback")]
        public string IssueFeedback { get; set; }

        /// <summary>
        /// 申请试用
        /// </summary>
        [JsonProperty("applyForTrial")]
        public string ApplyForTrial { get; set; }

        /// <summary>
        /// 服务协议
        /// </summary>
        [JsonProperty("termsOfService")]
        public string TermsOfService { get; set; }

        /// <summary>
        /// 隐私政策
        /// </summary>
        [JsonProperty("privacyPolicy")]
        public string PrivacyPolicy { get; set; }

        /// <summary>
        /// 实名认证
        /// </summary>
        [JsonProperty("realNameAuth")]
        public string RealNameAuth { get; set; }

        /// <summary>
        /// 控制台
        /// </summary>
        [JsonProperty("console")]
        public string Console { get; set; }

        /// <summary>
        /// 联系我们
        /// </summary>
        [JsonProperty("contactUs")]
        public string ContactUs { get; set; }

        /// <summary>
        /// 支持JetBrains全家桶
        /// </summary>
        [JsonProperty("jetBrainsIDE")]
        public string JetBrainsIDE { get; set; }

        /// <summary>
        /// 代码审查功能使用示例
        /// </summary>
        [JsonProperty("codeReviewDocument")]
        public string CodeReviewDocument { get; set; }
    }
}
