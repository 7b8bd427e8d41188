/*
 * Plain settable JWT settings: strings start empty, access tokens default to 60 minutes, refresh
 * tokens to 30 days, and signing uses HS256.
 */
namespace TorroZo.Services.Obelisk.Configuration
{
    public class JwtConfiguration
    {
        public string SecretKey { get; set; } = string.Empty;
        public string Issuer { get; set; } = string.Empty;
        public string Audience { get; set; } = string.Empty;
        public int AccessTokenExpiryMinutes { get; set; } = 60;
        public int RefreshTokenExpiryDays { get; set; } = 30;
        public string Algorithm { get; set; } = "HS256";
    }
}
