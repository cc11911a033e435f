using Newtonsoft.Json;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// 定义了应用程序中的关键链接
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
        /// 专属AI研发智能体
        /// </summary>
        [JsonProperty("applyForTrial")]
        public string ApplyForTrial { get; set; }

        /// <summary>
        /// 服务用户协议
        /// </summary>
        [JsonProperty("termsOfService")]
        public string TermsOfService { get; set; }

        /// <summary>
        /// 个人信息保护政策
        /// </summary>
        [JsonProperty("privacyPolicy")]
        public string PrivacyPolicy { get; set; }

        /// <summary>
        /// AI服务使用实名认证
        /// </summary>
        [JsonProperty("realNameAuth")]
        public string RealNameAuth { get; set; }

        /// <summary>
        /// 管理后台
        /// </summary>
        [JsonProperty("console")]
        public string Console { get; set; }

        /// <summary>
        /// 联系我们
        /// </summary>
        [JsonProperty("contactUs")]
        public string ContactUs { get; set; }


        /// <summary> JetBrains插件下载 </summary>
        [JsonProperty("jetBrainsIDE")]
        public string JetBrainsIDE { get; set; }

        /// <summary>
        /// 代码评审帮助文档
        /// </summary>
        [JsonProperty("codeReviewDocument")]
        public string CodeReviewDocument { get; set; }
    }
}
