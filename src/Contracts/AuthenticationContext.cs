using System.Net;
using System.Security;

namespace WelriFen.Extension.Contracts
{
    /// <summary>
    /// Holds login tokens as SecureString so they do not stay as plain managed strings in memory.
    /// </summary>
    internal class AuthenticationContext
    {
        //
        // Summary:
        //     Username
        internal string Username { get; set; }

        //
        // Summary:
        //     AccessToken
        internal SecureString AccessToken { get; set; }

        //
        // Summary:
        //     RefreshToken
        internal SecureString RefreshToken { get; set; }

        //
        // Summary:
        //     Domain( empty)
        internal string Domain { get; set; }

        //
        // Summary:
        //     Creates an AuthenticationContext instance.
        //
        // Parameters:
        //   username:
        //     The username for the authentication context instance.
        //
        //   accessToken:
        //     The password for the authentication context instance.
        internal static AuthenticationContext Create(string username, string accessToken, string refreshToken, string domain = "")
        {
            // NetworkCredential copies each plain token into a new SecureString. The user name
            // passed to it is irrelevant here.
            return new AuthenticationContext(username, new NetworkCredential("", accessToken).SecurePassword, new NetworkCredential("", refreshToken).SecurePassword, domain);
        }

        //
        // Summary:
        //     Constructs an AuthenticationContext instance.
        //
        // Parameters:
        //   username:
        //     The username for the authentication context instance.
        //
        //   accessToken:
        //     The password for the authentication context instance.
        internal AuthenticationContext(string username, SecureString accessToken, SecureString refreshToken, string domain)
        {
            this.Username = username;
            this.AccessToken = accessToken;
            this.RefreshToken = refreshToken;
            this.Domain = domain;
        }

        internal string GetAccessTokenString()
        {
            // Returns a plain string copy of the token, and that copy stays in ordinary managed
            // memory.
            return new NetworkCredential("", this.AccessToken).Password;
        }

        internal string GetRefreshTokenString()
        {
            return new NetworkCredential("", this.RefreshToken).Password;
        }
    }
}
