/*
 * Signs a user in to a Cognito user pool and hands out the ID token and, on request, temporary AWS
 * credentials. idToken returns the cached token until it expires, then tries the saved refresh
 * token, and only if that fails runs the two-step SRP exchange with the password. keys exchanges
 * the ID token for an identity id and credentials and caches both. All token, key and refusal
 * state sits behind one mutex. Callbacks that report results are queued while the lock is held and
 * run after it is released.
 */
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Amazon Cognito User Pools sign-in with the SRP protocol, renewal with the refresh token and
    /// temporary credentials from Cognito Identity. The token property holds the SRP user id and the
    /// refresh token, in the form Link accepts back as its saved value.
    /// </summary>
    public class SOLNOTECCognito : IDisposable
    {
        /// <summary>
        /// Guards every mutable field below; the public members take it before reading or changing
        /// token, key or refusal state.
        /// </summary>
        private readonly object mutex = new object();
        private readonly string region;
        private readonly string pool;
        private readonly string clientId;
        private readonly string clientSecret;
        private string user = string.Empty;
        private string secret = string.Empty;
        private string currentIdToken = string.Empty;
        /// <summary>
        /// The user id the service returned during SRP (USER_ID_FOR_SRP), kept with the refresh
        /// token because the secret hash for a refresh must be computed over it rather than over
        /// the typed username.
        /// </summary>
        private string tokenUser = string.Empty;
        private string refreshToken = string.Empty;
        private DateTime expires = DateTime.MinValue;
        /// <summary>
        /// Set when the service rejects the credentials themselves; while true, idToken no longer
        /// attempts an SRP login, and only Link clears it.
        /// </summary>
        private bool refusedLogin = false;
        private string identityId = string.Empty;
        private string identityPool = string.Empty;
        private SOLNOTECAwsKeys awsKeys = null;
        private int timeoutSeconds = 20;
        /// <summary>
        /// Hex text of the SRP group modulus; every exponentiation below is reduced by it.
        /// </summary>
        private const string SrpModulusHex = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A93AD2CAFFFFFFFFFFFFFFFF";
        private static readonly BigInteger N = Big(SrpModulusHex);
        private static readonly BigInteger G = new BigInteger(2);
        /// <summary>
        /// The SRP multiplier k, the hash of the padded hex of N followed by the padded hex of g,
        /// computed once for the type.
        /// </summary>
        private static readonly BigInteger K = Big(HashHex(Hex(N) + Hex(G)));
        /// <summary>
        /// onConsole and onException are invoked directly, sometimes while the mutex is held;
        /// onError, onInvalidLogin and onToken are queued and run only after the lock is released.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidLogin;
        public Action<string> onToken;
        public SOLNOTECCognito(string region, string userPoolId, string clientId, string clientSecret = "")
        {
            this.region = region ?? string.Empty;
            this.pool = userPoolId ?? string.Empty;
            this.clientId = clientId ?? string.Empty;
            this.clientSecret = clientSecret ?? string.Empty;
        }
        /// <summary>
        /// Seconds allowed for each HTTP call made by Call; read fresh on every call, so a change
        /// affects the next request.
        /// </summary>
        public int timeout
        {
            get { return timeoutSeconds; }
            set { timeoutSeconds = value; }
        }
        /// <summary>
        /// Joins the SRP user id and refresh token with a bar, the same shape Link parses back, and
        /// returns empty while no refresh token is held.
        /// </summary>
        public string token
        {
            get { lock (mutex) { return string.IsNullOrEmpty(refreshToken) ? string.Empty : tokenUser + "|" + refreshToken; } }
        }
        public bool refused
        {
            get { lock (mutex) { return refusedLogin; } }
        }
        /// <summary>
        /// Stores the credentials and optionally seeds the refresh token from a saved value. A
        /// username change that differs only in case does not count as a change; a password change
        /// does. A change discards every token, the identity id and the cached keys.
        /// </summary>
        public void Link(string username, string password, string saved = "")
        {
            onConsole?.Invoke("Cognito::Link(...) username=" + username);
            lock (mutex)
            {
                bool changed = !string.Equals(user, username ?? string.Empty, StringComparison.OrdinalIgnoreCase) || secret != (password ?? string.Empty);
                user = username ?? string.Empty;
                secret = password ?? string.Empty;
                // Clears any earlier refusal even if nothing changed, so calling Link again allows
                // a fresh login attempt.
                refusedLogin = false;
                if (changed)
                {
                    currentIdToken = string.Empty;
                    expires = DateTime.MinValue;
                    awsKeys = null;
                    identityId = string.Empty;
                    refreshToken = string.Empty;
                    tokenUser = string.Empty;
                }
                // The saved value is used only when no refresh token is held. The bar must come
                // after at least one character: "|abc" gives split 0 and is ignored, while
                // "id|tok" gives tokenUser "id" and refreshToken "tok".
                int split = (saved ?? string.Empty).IndexOf('|');
                if (string.IsNullOrEmpty(refreshToken) && split > 0)
                {
                    tokenUser = saved.Substring(0, split);
                    refreshToken = saved.Substring(split + 1);
                }
            }
        }

        /// <summary>
        /// Returns the cached ID token if it is still before its expiry. Otherwise it refreshes, or
        /// logs in with SRP when the refresh fails and login has not been refused. It returns empty
        /// when both fail.
        /// </summary>
        public string idToken()
        {
            onConsole?.Invoke("Cognito::idToken() #entry");
            List<Action> actions = new List<Action>();
            string value;
            lock (mutex)
            {
                if (!string.IsNullOrEmpty(currentIdToken) && DateTime.UtcNow < expires) return currentIdToken;
                // Refresh and SrpLogin only append notifications to the list. The list runs below,
                // outside the lock, so a callback that calls back into this object cannot block on
                // the mutex.
                if (!Refresh(actions) && !refusedLogin) SrpLogin(actions);
                value = currentIdToken;
            }
            foreach (var action in actions) action();
            return value;
        }
        /// <summary>
        /// Forces the next idToken to authenticate again; the refresh token is kept, so that
        /// attempt starts with a refresh.
        /// </summary>
        public void invalidate()
        {
            onConsole?.Invoke("Cognito::invalidate() #clear token so the next request re-authenticates");
            lock (mutex)
            {
                currentIdToken = string.Empty;
                expires = DateTime.MinValue;
                awsKeys = null;
            }
        }
        /// <summary>
        /// Returns credentials for the identity pool, reusing cached keys until five minutes before
        /// they expire and only for the same pool id. It returns null when no ID token can be had
        /// or when a call fails.
        /// </summary>
        public SOLNOTECAwsKeys keys(string identityPoolId)
        {
            onConsole?.Invoke("Cognito::keys(...) identityPoolId=" + identityPoolId);
            lock (mutex)
            {
                if (awsKeys != null && identityPool == identityPoolId && DateTime.UtcNow < awsKeys.Expires.AddMinutes(-5)) return awsKeys;
            }
            // The lock is released around this call because idToken may perform network logins and
            // then runs queued callbacks.
            string id = idToken();
            if (string.IsNullOrEmpty(id)) return null;
            lock (mutex)
            {
                try
                {
                    Dictionary<string, string> logins = new Dictionary<string, string> { { "cognito-idp." + region + ".amazonaws.com/" + pool, id } };
                    // GetId is called only for a new pool or after the identity id was cleared;
                    // otherwise the stored id is reused.
                    if (identityPool != identityPoolId || string.IsNullOrEmpty(identityId))
                    {
                        awsKeys = null;
                        JObject got = Call("cognito-identity", "AWSCognitoIdentityService.GetId", new Dictionary<string, object> { { "IdentityPoolId", identityPoolId }, { "Logins", logins } });
                        identityId = (string)got?["IdentityId"] ?? string.Empty;
                        identityPool = identityPoolId;
                        if (string.IsNullOrEmpty(identityId)) return null;
                    }
                    string reason;
                    JObject response = Call("cognito-identity", "AWSCognitoIdentityService.GetCredentialsForIdentity", new Dictionary<string, object> { { "IdentityId", identityId }, { "Logins", logins } }, out reason);
                    JToken creds = response?["Credentials"];
                    if (creds == null)
                    {
                        // Clearing the identity id makes the next call start again with GetId. A
                        // NotAuthorized reason also drops the ID token, so the next idToken
                        // refreshes or logs in.
                        identityId = string.Empty;
                        if (reason.Contains("NotAuthorized"))
                        {
                            currentIdToken = string.Empty;
                            expires = DateTime.MinValue;
                        }
                        return null;
                    }
                    // Default lifetime of 55 minutes, replaced below when the response carries
                    // Expiration as Unix epoch seconds.
                    awsKeys = new SOLNOTECAwsKeys
                    {
                        AccessKey = (string)creds["AccessKeyId"] ?? string.Empty,
                        SecretKey = (string)creds["SecretKey"] ?? string.Empty,
                        SessionToken = (string)creds["SessionToken"] ?? string.Empty,
                        Expires = DateTime.UtcNow.AddMinutes(55)
                    };
                    double exp;
                    if (double.TryParse((creds["Expiration"])?.ToString() ?? string.Empty, NumberStyles.Float, CultureInfo.InvariantCulture, out exp) && exp > 0) awsKeys.Expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(exp);
                    return awsKeys;
                }
                catch (Exception ex)
                {
                    onException?.Invoke("Cognito::keys(...) #failed", ex);
                }
            }
            return null;
        }

        // The caller holds the mutex. A refresh reuses the saved refresh token instead of
        // the username/password.
        private bool Refresh(List<Action> actions)
        {
            onConsole?.Invoke("Cognito::Refresh(...) #");
            if (string.IsNullOrEmpty(refreshToken)) return false;
            Dictionary<string, string> auth = new Dictionary<string, string> { { "REFRESH_TOKEN", refreshToken } };
            if (!string.IsNullOrEmpty(clientSecret)) auth["SECRET_HASH"] = SecretHash(string.IsNullOrEmpty(tokenUser) ? user : tokenUser);
            string reason;
            JObject parsed = Call("cognito-idp", "AWSCognitoIdentityProviderService.InitiateAuth", new Dictionary<string, object> { { "AuthFlow", "REFRESH_TOKEN_AUTH" }, { "ClientId", clientId }, { "AuthParameters", auth } }, out reason);
            if (Accepted(parsed?["AuthenticationResult"])) return true;
            if (reason.Contains("NotAuthorized")) { onConsole?.Invoke("Cognito::Refresh(...) #refresh token is no longer valid"); refreshToken = string.Empty; }
            else onConsole?.Invoke("Cognito::Refresh(...) #reason := " + reason);
            return false;
        }

        /// <summary>
        /// Runs the user SRP exchange. It sends A = g^a mod N, receives B, salt and the secret
        /// block, derives the shared key from the password, and answers with an HMAC signature over
        /// the pool name, user id, secret block and timestamp. Any failure is queued as a
        /// notification.
        /// </summary>
        private void SrpLogin(List<Action> actions)
        {
            onConsole?.Invoke("Cognito::SrpLogin(...) user=" + user);
            // Without both username and password no request is made, and idToken returns whatever
            // token it still holds, normally empty.
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(secret)) return;
            try
            {
                BigInteger a = RandomA(); BigInteger A = BigInteger.ModPow(G, a, N);
                Dictionary<string, string> auth = new Dictionary<string, string> { { "USERNAME", user }, { "SRP_A", Hex(A) } };
                if (!string.IsNullOrEmpty(clientSecret)) auth["SECRET_HASH"] = SecretHash(user);
                JObject init = Call("cognito-idp", "AWSCognitoIdentityProviderService.InitiateAuth", new Dictionary<string, object> { { "AuthFlow", "USER_SRP_AUTH" }, { "ClientId", clientId }, { "AuthParameters", auth } }, out string reason);
                // Any non-empty reason from the first step ends the login here; FatalAuth decides
                // whether it also counts as a refusal.
                if (FatalAuth(reason, actions)) return;
                string challengeName = (string)init?["ChallengeName"] ?? string.Empty;
                JToken param = init?["ChallengeParameters"];
                if (challengeName != "PASSWORD_VERIFIER" || param == null) { Report("Login challenge: " + (string.IsNullOrEmpty(reason) ? ("ChallengeName=" + challengeName) : reason), actions); return; }
                string id = (string)param["USER_ID_FOR_SRP"] ?? user;
                BigInteger B = Big((string)param["SRP_B"] ?? string.Empty);
                BigInteger salt = Big((string)param["SALT"] ?? string.Empty);
                string secBlock = (string)param["SECRET_BLOCK"] ?? string.Empty;
                // A B that is a multiple of N would make the shared secret predictable, so the
                // exchange is abandoned.
                if (B % N == 0) { Report("Login challenge: invalid SRP value", actions); return; }
                // The pool name is the part of the pool id after its first underscore:
                // "region_Abc" gives "Abc"; an id without one is used whole.
                string poolName = pool.Contains("_") ? pool.Substring(pool.IndexOf('_') + 1) : pool;
                BigInteger u = Big(HashHex(Hex(A) + Hex(B)));
                BigInteger x = Big(HashHex(Hex(salt) + Hex(Sha256(Encoding.UTF8.GetBytes(poolName + id + ":" + secret)))));
                // C# remainder keeps the sign of the dividend, so a negative result is lifted into
                // 0..N-1 on the next line.
                BigInteger B0 = (B - K * BigInteger.ModPow(G, x, N)) % N;
                if (B0 < 0) B0 += N;
                // S = (B - k*g^x)^(a + u*x) mod N; its padded bytes, with u's padded bytes as
                // salt, go through Digest to give the 16-byte signing key.
                byte[] key = Digest(Bytes(Hex(BigInteger.ModPow(B0, a + u * x, N))), Bytes(Hex(u)));
                // Day of month without a leading zero, the literal word UTC, and invariant culture
                // so that day and month names stay English on any locale.
                string when = DateTime.UtcNow.ToString("ddd MMM d HH:mm:ss \"UTC\" yyyy", CultureInfo.InvariantCulture);
                List<byte> data = new List<byte>(Encoding.UTF8.GetBytes(poolName)); data.AddRange(Encoding.UTF8.GetBytes(id)); data.AddRange(Convert.FromBase64String(secBlock)); data.AddRange(Encoding.UTF8.GetBytes(when));
                string m1;
                using (var mac = new HMACSHA256(key)) m1 = Convert.ToBase64String(mac.ComputeHash(data.ToArray()));
                Dictionary<string, string> answer = new Dictionary<string, string> { { "USERNAME", id }, { "SECRET_BLOCK", secBlock }, { "SIGNATURE", m1 }, { "TIMESTAMP", when } };
                if (!string.IsNullOrEmpty(clientSecret)) answer["SECRET_HASH"] = SecretHash(id);
                JObject answered = Call("cognito-idp", "AWSCognitoIdentityProviderService.RespondToAuthChallenge", new Dictionary<string, object> { { "ChallengeName", "PASSWORD_VERIFIER" }, { "ClientId", clientId }, { "ChallengeResponses", answer } }, out reason);
                if (FatalAuth(reason, actions)) return;
                // A further named challenge cannot be answered here, so it is treated as a refusal
                // and stops later attempts until Link.
                if (answered?["ChallengeName"] != null && answered["ChallengeName"].Type == JTokenType.String) { Fatal("Login challenge " + (string)answered["ChallengeName"] + " requires a console action", actions); return; }
                // Set before the result check so the token property, read next, pairs the refresh
                // token with the SRP user id.
                tokenUser = id;
                if (!Accepted(answered?["AuthenticationResult"])) { Report("Login failed: " + (string.IsNullOrEmpty(reason) ? string.Empty : ("Reason="+reason+ ", ")), actions); return; }
                // The value is copied now, under the lock, so the queued callback reports the
                // token as it stood at this login.
                string saved = token;
                actions.Add(() => onToken?.Invoke(saved));
            }
            catch (Exception ex) { onException?.Invoke("Cognito::SrpLogin(...) #failed", ex); }
        }

        /// <summary>
        /// Stores a successful authentication result and returns false when it has no IdToken.
        /// Expiry is set one minute early but at least sixty seconds away: ExpiresIn 3600 gives
        /// 3540 seconds, 90 gives 60, and a missing value counts as 3600.
        /// </summary>
        private bool Accepted(JToken result)
        {
            onConsole?.Invoke("Cognito::Accepted(JToken) #");
            string token = (string)result?["IdToken"] ?? string.Empty;
            if (string.IsNullOrEmpty(token)) return false;
            long life = (long?)result["ExpiresIn"] ?? 3600;
            currentIdToken = token;
            expires = DateTime.UtcNow.AddSeconds(Math.Max(60, life - 60));
            // Keys were issued for the previous ID token, so they are dropped and keys fetches new
            // ones.
            awsKeys = null;
            string refresh = (string)result["RefreshToken"] ?? string.Empty;
            // A refresh response normally carries no new refresh token, so the old one is kept
            // unless one is present.
            if (!string.IsNullOrEmpty(refresh)) refreshToken = refresh;
            return true;
        }

        /// <summary>
        /// Returns true for any non-empty reason. Credential-type reasons mark the login refused
        /// and queue onInvalidLogin; any other reason only queues an error.
        /// </summary>
        private bool FatalAuth(string reason, List<Action> actions)
        {
            if (string.IsNullOrEmpty(reason)) return false;
            onConsole?.Invoke("SAM - Reason: " + reason);
            if (reason.Contains("NotAuthorized") || reason.Contains("UserNotFound") || reason.Contains("UserNotConfirmed") || reason.Contains("PasswordReset"))
            {
                Fatal("Login " + reason, actions);
                return true;
            }
            Report("Login challenge: " + reason, actions);
            return true;
        }

        private void Fatal(string reason, List<Action> actions)
        {
            refusedLogin = true;
            actions.Add(() => onError?.Invoke(reason));
            actions.Add(() => onInvalidLogin?.Invoke());
        }

        private void Report(string reason, List<Action> actions)
        {
            actions.Add(() => onError?.Invoke(reason));
        }

        /// <summary>
        /// Base64 of HMAC-SHA256 over the message followed by the client id, keyed with the client
        /// secret.
        /// </summary>
        private string SecretHash(string message)
        {
            using (var mac = new HMACSHA256(Encoding.UTF8.GetBytes(clientSecret))) return Convert.ToBase64String(mac.ComputeHash(Encoding.UTF8.GetBytes(message + clientId)));
        }

        /// <summary>
        /// Draws 128 random bytes and reduces them modulo N to get the private SRP exponent.
        /// </summary>
        private static BigInteger RandomA()
        {
            byte[] bytes = new byte[128];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Big(Hex(bytes)) % N;
        }

        /// <summary>
        /// An extract-then-expand derivation: HMAC keyed by salt over the message gives a
        /// pseudorandom key. HMAC of that key over the fixed label plus a byte 1 gives a block
        /// whose first 16 bytes are returned.
        /// </summary>
        private static byte[] Digest(byte[] message, byte[] salt)
        {
            using (var extractMac = new HMACSHA256(salt)) { byte[] prk = extractMac.ComputeHash(message); List<byte> data = new List<byte>(Encoding.UTF8.GetBytes("Caldera Derived Key")) { 1 }; using (var expandMac = new HMACSHA256(prk)) { byte[] full = expandMac.ComputeHash(data.ToArray()); byte[] okm = new byte[16]; Array.Copy(full, okm, 16); return okm; } }
        }

        /// <summary>
        /// The leading "0" keeps the hex parse from reading a high first digit as a negative
        /// two's-complement value.
        /// </summary>
        private static BigInteger Big(string hex) { return string.IsNullOrEmpty(hex) ? BigInteger.Zero : BigInteger.Parse("0" + hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture); }
        private static string TrimmedHex(BigInteger n) { string hex = n.ToString("X", CultureInfo.InvariantCulture).TrimStart('0'); return hex.Length == 0 ? "0" : hex; }
        /// <summary>
        /// Pads to whole bytes and adds a zero byte when the top bit is set, so the value reads as
        /// positive. 5 gives "05" and 128 gives "0080"; A, B, u, S and the salt all pass through
        /// this padding before hashing.
        /// </summary>
        private static string Hex(BigInteger n) { string hex = TrimmedHex(n); return hex.Length % 2 == 1 ? ("0" + hex) : (("89ABCDEFabcdef").IndexOf(hex[0]) >= 0 ? ("00" + hex) : hex); }
        private static string HashHex(string hex) { return Hex(Sha256(Bytes(hex))); }
        /// <summary>
        /// Reads two hex digits per byte; every caller passes Hex output, which always has even
        /// length.
        /// </summary>
        private static byte[] Bytes(string s) { byte[] b = new byte[s.Length / 2]; for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16); return b; }
        private static byte[] Sha256(byte[] b) { using (var sha = SHA256.Create()) return sha.ComputeHash(b); }
        private static string Hex(byte[] b) { var sb = new StringBuilder(b.Length * 2); foreach (byte x in b) sb.Append(x.ToString("x2")); return sb.ToString(); }

        private JObject Call(string service, string target, Dictionary<string, object> body)
        {
            string reason; return Call(service, target, body, out reason);
        }

        // reason is empty on success; otherwise it is the text after the last '#' of the
        // service's error, or the HTTP layer's reason when no answer came.
        private JObject Call(string service, string target, Dictionary<string, object> body, out string reason)
        {
            onConsole?.Invoke("Cognito::Call(String, String, Dictionary)out String #post to " + target);
            reason = string.Empty;
            SOLNOTECHttp http = new SOLNOTECHttp(false, true);
            try
            {
                http.onConsole = onConsole;
                http.onException = onException;
                http.TimeOut = timeout;
                http.Link("https://" + service + "." + region + ".amazonaws.com/", timeout, string.Empty);
                string content = JsonConvert.SerializeObject(body);
                string response = http.postString(string.Empty, content, new Dictionary<string, string> { { "X-Amz-Target", target } }, "application/x-amz-json-1.1");
                if (!http.Answered) { reason = "no answer: " + http.NoAnswerReason; return null; }
                JObject parsed = null;
                // A reply that does not parse as JSON leaves parsed null; a successful call then
                // returns null with an empty reason.
                try { parsed = JObject.Parse(string.IsNullOrEmpty(response) ? "{}" : response); }
                catch (Exception ex) { onException?.Invoke("Cognito::Call(/" + target + "/)", ex); }
                if (!http.Succeeded)
                {
                    string detail = (string)parsed?["__type"] ?? string.Format("HTTP {0}", http.Status);
                    reason = detail.Substring(detail.LastIndexOf('#') + 1);
                    string challenge = (string)parsed?["ChallengeName"] ?? (string)parsed?["challengeName"];
                    if (!string.IsNullOrEmpty(challenge)) reason += ", ChallengeName=" + challenge;
                    return null;
                }
                return parsed;
            }
            finally
            {
                http.Dispose();
            }
        }
        /// <summary>
        /// Holds no resources: each HTTP client is disposed inside Call.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("Cognito::Dispose() #");
        }
    }
}
