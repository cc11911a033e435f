/*
 * Data classes that Newtonsoft.Json reads and writes for authentication settings. The outer record
 * holds an id, a type, a label and a nested attributes object. That object carries the client id,
 * the server and proxy hosts, the custom URL endpoint and header names, token values and types,
 * subtypes, and hostname postfix and title strings. Each property is a public get/set with an
 * explicit JsonProperty name, so renaming a C# property leaves the JSON keys unchanged, while
 * editing a JsonProperty string changes which key is read.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// 通知认证信息
    /// </summary>
    internal class AuthenticationConfiguration
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }
        /// <summary>
        /// A nested object that stays null when the JSON has no attributes key, so readers must
        /// check it before reading any attribute.
        /// </summary>
        [JsonProperty("attributes")]
        public Attributes Attributes { get; set; }
    }

    /// <summary>
    /// 认证属性
    /// </summary>
    internal class Attributes
    {
        /// <summary>
        /// 客户端Id
        /// </summary>
        [JsonProperty("clientId")]
        public string ClientId { get; set; }

        /// <summary>
        /// 鉴权服务地址
        /// </summary>
        [JsonProperty("serverHost")]
        public string ServerHost { get; set; }

        /// <summary>
        /// 代理服务器地址
        /// </summary>
        [JsonProperty("proxyServerHost")]
        public string ProxyServerHost { get; set; }

        /// <summary>
        /// 自定义URL的路径
        /// </summary>
        [JsonProperty("endpoint")]
        public string Endpoint { get; set; }

        /// <summary>
        /// 自定义URL的username请求头
        /// </summary>
        [JsonProperty("usernameHeader")]
        public string UsernameHeader { get; set; }
        /// <summary>
        /// 自定义URL的token请求头
        /// </summary>
        [JsonProperty("tokenHeader")]
        public string TokenHeader { get; set; }

        /// <summary>
        /// 区分token类型,用于自定义URL的认证
        /// </summary>
        [JsonProperty("tokenTyppe")]
        public string TokenTyppe { get; set; }

        /// <summary>
        /// 访问自定义URL的认证token
        /// </summary>
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("usernameEncode")]
        public string UsernameEncode { get; set; }
        [JsonProperty("tokenType")]
        public string TokenType { get; set; }

        /// <summary>
        /// A plain bool, so a missing startChatAfterCompleted key leaves it false.
        /// </summary>
        [JsonProperty("startChatAfterCompleted")]
        public bool StartChatAfterCompleted { get; set; }
        /// <summary>
        /// Stays null, not empty, when the subtypes key is absent.
        /// </summary>
        [JsonProperty("subtypes")]
        public List<string> Subtypes { get; set; }

        /// <summary>
        /// 用于给llm服务请求URL的后缀
        /// </summary>
        [JsonProperty("postfixForHostname")]
        public string PostfixForHostname { get; set; }
        [JsonProperty("titleForHostname")]
        public string TitleForHostname { get; set; }
    }
}
