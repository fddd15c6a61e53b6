/*
 * Issues and checks JSON Web Tokens. BuildAuthToken signs a five-minute RS256 token from a
 * private-key PEM. TryValidateAuthToken checks signature and lifetime against a public-key PEM, by
 * default the one embedded in the assembly, and reads back the session and agent ids. RSA keys
 * parsed from PEM text sit in one shared static cache, so repeated calls with the same PEM reuse
 * one key object. BuildTypedToken signs a separate HMAC token with no expiry and a different claim
 * set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace Peach.Ai.Chat.Sdk
{
    public static class AuthTokenBuilder
    {
        /// <summary>
        /// Reads the embedded resource on first access to CallbackPublicKeyPem, not at type load,
        /// so a missing resource throws only when a token is first validated with the default key.
        /// </summary>
        private static readonly Lazy<string> _callbackPublicKeyPem = new Lazy<string>(() =>
        {
            var assembly = typeof(AuthTokenBuilder).Assembly;
            using var stream = assembly.GetManifestResourceStream("Peach.Ai.Chat.Sdk.Resources.CallbackPublicKey.pem")
                ?? throw new InvalidOperationException("Embedded resource 'Peach.Ai.Chat.Sdk.Resources.CallbackPublicKey.pem' not found.");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        });

        public static string CallbackPublicKeyPem => _callbackPublicKeyPem.Value;

        /// <summary>
        /// Keyed by the exact PEM text, so the same key with different whitespace or line endings
        /// gets its own entry; the shown code never removes entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RsaSecurityKey> _rsaKeyCache = new();

        private static RsaSecurityKey GetRsaKey(string pem)
        {
            // GetOrAdd may run the factory more than once under contention but keeps a single
            // result; a PEM that fails to import throws and adds nothing.
            return _rsaKeyCache.GetOrAdd(pem, p =>
            {
                var rsa = RSA.Create();
                rsa.ImportFromPem(p);
                return new RsaSecurityKey(rsa);
            });
        }

        /// <summary>
        /// Builds a short-lived RS256 JWT carrying the session id, the agent key and an
        /// optional API key.
        /// </summary>
        public static string BuildAuthToken(Guid sessionId, Guid agentKey, string apiKey, string privateKeyPem)
        {
            // These claim names must match the lookups in TryValidateAuthToken, or validation
            // returns false.
            var claims = new List<Claim>
            {
                new Claim("SessionID", sessionId.ToString()),
                new Claim("AgentKey", agentKey.ToString()),
            };
            // A null or empty apiKey leaves the ApiKey claim out rather than adding an empty one.
            if (!string.IsNullOrEmpty(apiKey))
            {
                claims.Add(new Claim("ApiKey", apiKey));
            }

            // Shares the cache with validation, so each distinct private PEM string is imported
            // once.
            var rsaKey  = GetRsaKey(privateKeyPem);
            var jwt     = new JwtSecurityToken(
                claims:             claims,
                expires:            DateTime.UtcNow.AddMinutes(5),
                signingCredentials: new SigningCredentials(rsaKey, SecurityAlgorithms.RsaSha256));
            return new JwtSecurityTokenHandler().WriteToken(jwt);
        }

        /// <summary>
        /// Validates a JWT and extracts SessionID and AgentKey using the embedded CallbackPublicKey.pem.
        /// </summary>
        public static bool TryValidateAuthToken(string token, out Guid sessionId, out Guid agentKey)
        {
            // Same as the overload below, with the embedded callback public key.
            return TryValidateAuthToken(token, CallbackPublicKeyPem, out sessionId, out agentKey);
        }

        /// <summary>
        /// Validates a JWT using a custom string of a public key .PEM
        /// and extracts SessionID and AgentKey.
        /// </summary>
        public static bool TryValidateAuthToken(string token, string publicKeyPem, out Guid sessionId, out Guid agentKey)
        {
            // On any exception both stay Guid.Empty; if only the agent key fails to parse,
            // sessionId may already hold the parsed value.
            sessionId = Guid.Empty;
            agentKey = Guid.Empty;

            try
            {
                var rsaKey = GetRsaKey(publicKeyPem);
                // Only signature and lifetime are checked; issuer and audience are ignored, so any
                // unexpired token signed by the matching private key passes.
                var validationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = rsaKey,
                    ValidateLifetime = true,
                    ValidateIssuer = false,
                    ValidateAudience = false
                };

                var principal = new JwtSecurityTokenHandler().ValidateToken(token, validationParameters, out _);
                var sIdClaim = principal.FindFirst("SessionID")?.Value;
                var aKeyClaim = principal.FindFirst("AgentKey")?.Value;

                // Short-circuits: the agent key is parsed only after the session id parses.
                return Guid.TryParse(sIdClaim, out sessionId) && Guid.TryParse(aKeyClaim, out agentKey);
            }
            catch
            {
                // Any failure, including a PEM that fails to import inside GetRsaKey, becomes
                // false instead of an exception.
                return false;
            }
        }

        /// <summary>
        /// Builds an HS256 JWT without expiry carrying a token type and a token id
        /// instead of a session id.
        /// </summary>
        public static string BuildTypedToken(string tokenType, Guid tokenId, string signingKey)
        {
            var claims = new List<Claim>
            {
                new Claim("TokenID",   tokenId.ToString()),
                new Claim("TokenType", tokenType),
            };

            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signingKey));
            // No exp claim is written, and the token has TokenID and TokenType but no SessionID,
            // so TryValidateAuthToken returns false for it even when the signature checks out.
            var jwt = new JwtSecurityToken(
                claims:             claims,
                expires:            null,
                signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
            return new JwtSecurityTokenHandler().WriteToken(jwt);
        }
    }
}
