// Stand-in for Amazon Cognito (a test fixture, not Amazon's code), written from the calls that SOLNOTECCognito makes:
// JSON 1.1 POSTs to cognito-idp.<region>.amazonaws.com and cognito-identity.<region>.amazonaws.com, told apart by
// X-Amz-Target. User pool: InitiateAuth USER_SRP_AUTH answers the PASSWORD_VERIFIER challenge (SALT, SRP_B,
// SECRET_BLOCK, USER_ID_FOR_SRP) from the user's SRP-6a verifier (3072-bit group, g = 2, SHA-256; the password itself
// is not kept), RespondToAuthChallenge checks the client's proof (HMAC of pool name, user id, secret block and
// timestamp under the key derived from the shared secret), InitiateAuth REFRESH_TOKEN_AUTH renews the id token.
// Identity pool: GetId and GetCredentialsForIdentity take a valid id token of this pool and hand out temporary keys,
// AccessKeyId, SecretKey, SessionToken, Expiration. Errors answer 400 with "__type" and "message".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using static CloudSignIn.HttpsStandIn;

namespace CloudSignIn
{
    public sealed class CognitoService
    {
        static readonly BigInteger N = BigInteger.Parse("0FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A93AD2CAFFFFFFFFFFFFFFFF", NumberStyles.HexNumber);
        static readonly BigInteger g = 2, k = Hash(Pad(N) + Pad(g));

        readonly string region, poolId, clientId, identityPoolId, username, userId = Guid.NewGuid().ToString();
        readonly BigInteger salt, verifier;
        readonly object sync = new object();
        readonly Dictionary<string, BigInteger[]> challenges = new Dictionary<string, BigInteger[]>();   // secret block -> A, b, B
        readonly Dictionary<string, long> idTokens = new Dictionary<string, long>();                      // id token -> expiry
        readonly HashSet<string> refreshTokens = new HashSet<string>();

        /// <summary>SRP sign-ins started (InitiateAuth USER_SRP_AUTH) and proven</summary>
        public int srpStarts, signIns;

        public CognitoService(string region, string poolId, string clientId, string identityPoolId, string username, string password)
        {
            this.region = region;
            this.poolId = poolId;
            this.clientId = clientId;
            this.identityPoolId = identityPoolId;
            this.username = username;
            salt = Big(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
            string inner = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(PoolName + userId + ":" + password)));
            verifier = BigInteger.ModPow(g, Hash(Pad(salt) + inner), N);
        }

        string PoolName => poolId.Substring(poolId.IndexOf('_') + 1);

        static BigInteger Big(string hex) => BigInteger.Parse("0" + hex, NumberStyles.HexNumber);

        /// <summary>hex of a positive number, of even length, with a leading 00 where the first bit is set</summary>
        static string Pad(BigInteger n)
        {
            string hex = n.ToString("x").TrimStart('0');
            if (hex.Length % 2 == 1) hex = "0" + hex;
            return hex.Length == 0 || "89abcdef".Contains(hex[0]) ? "00" + hex : hex;
        }

        static BigInteger Hash(string hex) => Big(Convert.ToHexString(SHA256.HashData(Convert.FromHexString(hex))));

        static Response Fail(string type, string message) => Response.Json(400, new { __type = type, message });

        public Response Handle(Request r)
        {
            lock (sync)
            {
                JObject body = r.Json();
                switch (r.Header("X-Amz-Target"))
                {
                    case "AWSCognitoIdentityProviderService.InitiateAuth": return Initiate(body);
                    case "AWSCognitoIdentityProviderService.RespondToAuthChallenge": return Respond(body);
                    case "AWSCognitoIdentityService.GetId": return Identity(body, null);
                    case "AWSCognitoIdentityService.GetCredentialsForIdentity": return Identity(body, (string)body["IdentityId"]);
                    default: return Fail("UnknownOperationException", "Unknown operation");
                }
            }
        }

        Response Initiate(JObject body)
        {
            // Only ClientId is checked here and SECRET_HASH is never read. Cognito requires
            // SECRET_HASH for an app client that has a secret.
            if ((string)body["ClientId"] != clientId) return Fail("ResourceNotFoundException", "User pool client does not exist.");
            JToken auth = body["AuthParameters"];
            if ((string)body["AuthFlow"] == "REFRESH_TOKEN_AUTH")
                return refreshTokens.Contains((string)auth?["REFRESH_TOKEN"] ?? string.Empty) ? Tokens(null) : Fail("NotAuthorizedException", "Invalid Refresh Token.");
            if ((string)body["AuthFlow"] != "USER_SRP_AUTH") return Fail("InvalidParameterException", "Unsupported AuthFlow");
            if ((string)auth?["USERNAME"] != username) return Fail("UserNotFoundException", "User does not exist.");
            BigInteger A = Big((string)auth["SRP_A"] ?? string.Empty);
            if (A % N == 0) return Fail("InvalidParameterException", "Invalid SRP_A");
            srpStarts++;
            BigInteger b = Big(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
            BigInteger B = (k * verifier + BigInteger.ModPow(g, b, N)) % N;
            string block = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
            challenges[block] = new[] { A, b, B };
            return Response.Json(200, new JObject
            {
                ["ChallengeName"] = "PASSWORD_VERIFIER",
                ["ChallengeParameters"] = new JObject { ["SALT"] = Pad(salt), ["SRP_B"] = Pad(B), ["SECRET_BLOCK"] = block, ["USERNAME"] = userId, ["USER_ID_FOR_SRP"] = userId }
            });
        }

        Response Respond(JObject body)
        {
            JToken answer = body["ChallengeResponses"];
            string block = (string)answer?["SECRET_BLOCK"] ?? string.Empty;
            if ((string)body["ClientId"] != clientId || (string)body["ChallengeName"] != "PASSWORD_VERIFIER" || !challenges.Remove(block, out BigInteger[] c) || (string)answer["USERNAME"] != userId)
                return Fail("NotAuthorizedException", "Invalid session for the user.");
            BigInteger A = c[0], b = c[1], B = c[2];
            BigInteger u = Hash(Pad(A) + Pad(B));
            BigInteger S = BigInteger.ModPow(A * BigInteger.ModPow(verifier, u, N) % N, b, N);
            byte[] key = HKDF.DeriveKey(HashAlgorithmName.SHA256, Convert.FromHexString(Pad(S)), 16, Convert.FromHexString(Pad(u)), Encoding.UTF8.GetBytes("Caldera Derived Key"));
            byte[] message = Encoding.UTF8.GetBytes(PoolName + userId).Concat(Convert.FromBase64String(block)).Concat(Encoding.UTF8.GetBytes((string)answer["TIMESTAMP"] ?? string.Empty)).ToArray();
            string expected = Convert.ToBase64String(HMACSHA256.HashData(key, message));
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes((string)answer["SIGNATURE"] ?? string.Empty)))
                return Fail("NotAuthorizedException", "Incorrect username or password.");
            signIns++;
            string refresh = Random();
            refreshTokens.Add(refresh);
            return Tokens(refresh);
        }

        Response Tokens(string refresh)
        {
            string id = Jwt(new JObject { ["sub"] = userId, ["iss"] = "https://cognito-idp." + region + ".amazonaws.com/" + poolId, ["aud"] = clientId, ["cognito:username"] = username, ["exp"] = Now + 3600, ["jti"] = Random(8) });
            idTokens[id] = Now + 3600;
            // AccessToken is an opaque random string, unlike Cognito, whose access tokens are
            // signed JWTs. The id token also lacks Cognito's token_use, auth_time and iat claims.
            var result = new JObject { ["IdToken"] = id, ["AccessToken"] = Random(), ["ExpiresIn"] = 3600, ["TokenType"] = "Bearer" };
            if (refresh != null) result["RefreshToken"] = refresh;
            return Response.Json(200, new JObject { ["AuthenticationResult"] = result, ["ChallengeParameters"] = new JObject() });
        }

        /// <summary>GetId (identity null) or GetCredentialsForIdentity, for a valid login of this pool</summary>
        Response Identity(JObject body, string identity)
        {
            // Both calls here need a valid id token of this pool in Logins. Cognito can also give
            // out an unauthenticated identity without Logins when the identity pool allows it.
            string login = (string)body["Logins"]?["cognito-idp." + region + ".amazonaws.com/" + poolId] ?? string.Empty;
            if (!idTokens.TryGetValue(login, out long expiry) || expiry < Now) return Fail("NotAuthorizedException", "Invalid login token.");
            string id = region + ":" + userId;
            if (identity == null)
                return (string)body["IdentityPoolId"] == identityPoolId ? Response.Json(200, new { IdentityId = id }) : Fail("ResourceNotFoundException", "IdentityPool not found.");
            if (identity != id) return Fail("NotAuthorizedException", "Logins don't match the identity.");
            string accessKey = "ASIA" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)), secretKey = Random(30), sessionToken = Random(48);
            return Response.Json(200, new JObject { ["IdentityId"] = id, ["Credentials"] = new JObject { ["AccessKeyId"] = accessKey, ["SecretKey"] = secretKey, ["SessionToken"] = sessionToken, ["Expiration"] = Now + 3600 } });
        }
    }
}
