namespace WelriFen.Extension.Auth
{
    /// <summary>
    /// Session details of the signed-in user; the tokens are held as plain strings.
    /// </summary>
    internal class AuthenticatedSession
    {
        /// <summary>
        /// 用户账号ID
        /// </summary>
        public string UserId { get; set; }
        /// <summary>
        /// 用户名称
        /// </summary>
        public string Nickname { get; set; }
        /// <summary>
        /// 用户UC账号
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// 用户Token
        /// </summary>
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        /// <summary>
        /// 企业ID
        /// </summary>
        public string EnterpriseId { get; set; }
        /// <summary>
        /// 企业名称
        /// </summary>
        public string EnterpriseName { get; set; }

        public string Domain { get; set; }
    }
}
