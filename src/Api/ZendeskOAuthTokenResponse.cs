/*
 * Token response with access and refresh tokens, type and scope. Both expiry fields are nullable,
 * so a missing lifetime stays null rather than zero.
 */
namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskOAuthTokenResponse
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public string TokenType { get; set; }

        public string Scope { get; set; }

        public long? ExpiresIn { get; set; }

        public long? RefreshTokenExpiresIn { get; set; }
    }
}
