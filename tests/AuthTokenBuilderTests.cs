/*
 * Tests AuthTokenBuilder with the PEM private key read once from the test output folder;
 * ExampleAppTests signs its bearer tokens with the same key. A session token round-trips both
 * GUIDs through the embedded key. A token with altered claims fails, as does one signed by another
 * key, unless that key's public half is passed in. Typed tokens are HMAC-SHA256 JWTs that a
 * standard handler reads.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Peach.Ai.Chat.Sdk.Tests
{
    public class AuthTokenBuilderTests
    {
        /// <summary>The stand-in AI service's signing key, whose public half the SDK embeds.</summary>
        internal static readonly string ServiceKeyPem =
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CallbackPrivateKey.pem"));

        [Fact]
        public void SessionTokenValidatesThroughEmbeddedKey()
        {
            var sessionId = Guid.NewGuid();
            var agentKey = Guid.NewGuid();
            var token = AuthTokenBuilder.BuildAuthToken(sessionId, agentKey, "api-key", ServiceKeyPem);

            Assert.True(AuthTokenBuilder.TryValidateAuthToken(token, out var readSession, out var readAgent));
            Assert.Equal(sessionId, readSession);
            Assert.Equal(agentKey, readAgent);
            // Expects expiry about five minutes ahead, allowing ten seconds either way for elapsed
            // time and for JWT times being whole seconds.
            Assert.Equal(DateTime.UtcNow.AddMinutes(5), new JwtSecurityToken(token).ValidTo, TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void TamperedForeignOrMismatchedTokensFail()
        {
            var token = AuthTokenBuilder.BuildAuthToken(Guid.NewGuid(), Guid.NewGuid(), null, ServiceKeyPem);
            var parts = token.Split('.');
            // Keeps the original header and signature but swaps in a new payload, so the signature
            // no longer matches.
            var tampered = parts[0] + "." + Base64UrlEncoder.Encode("{\"SessionID\":\"" + Guid.NewGuid() + "\"}") + "." + parts[2];
            using var otherKey = RSA.Create(2048);
            var foreign = AuthTokenBuilder.BuildAuthToken(Guid.NewGuid(), Guid.NewGuid(), null, otherKey.ExportPkcs8PrivateKeyPem());

            Assert.False(AuthTokenBuilder.TryValidateAuthToken(tampered, out _, out _));
            Assert.False(AuthTokenBuilder.TryValidateAuthToken(foreign, out var sessionId, out _));
            // A failed validation leaves the out session id at Guid.Empty.
            Assert.Equal(Guid.Empty, sessionId);
            // With an explicit public key, that key replaces the embedded one. The service-signed
            // token then fails, while the other key's own token passes.
            Assert.False(AuthTokenBuilder.TryValidateAuthToken(token, otherKey.ExportSubjectPublicKeyInfoPem(), out _, out _));
            Assert.True(AuthTokenBuilder.TryValidateAuthToken(foreign, otherKey.ExportSubjectPublicKeyInfoPem(), out _, out _));
        }

        [Fact]
        public void TypedTokenClaimsReadBackWithSigningKey()
        {
            const string signingKey = "a signing key of at least thirty-two bytes";
            var tokenId = Guid.NewGuid();
            var token = AuthTokenBuilder.BuildTypedToken("invite", tokenId, signingKey);

            var principal = new JwtSecurityTokenHandler().ValidateToken(token, new TokenValidationParameters
            {
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signingKey)),
                ValidateIssuer = false,
                ValidateAudience = false,
                RequireExpirationTime = false,
            }, out var validated);

            Assert.Equal(SecurityAlgorithms.HmacSha256, ((JwtSecurityToken)validated).Header.Alg);
            Assert.Equal(tokenId.ToString(), principal.FindFirst("TokenID").Value);
            Assert.Equal("invite", principal.FindFirst("TokenType").Value);
        }
    }
}
