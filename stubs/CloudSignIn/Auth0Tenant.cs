// Stand-in for an Auth0 tenant's Universal Login (a test fixture, not Auth0's code), written from the calls that
// SOLNOTECAuth0 makes: GET /authorize (code flow with PKCE S256, optionally dpop_jkt) redirects to the username page
// /u/login/identifier?state=..., whose POST leads to /u/login/password?state=...; a right password redirects to the
// redirect_uri with code and state, a wrong one answers 400 with the password page again. POST /oauth/token (JSON)
// trades the code (checking client_id, redirect_uri and the code_verifier against the challenge) or a refresh token
// (rotated) for tokens. DPoP: a proof on the token call is verified (ES256 signature by its jwk, htm, htu, iat, jti,
// the jwk thumbprint against dpop_jkt or the refresh token's key), and a proof without the current nonce gets
// 400 use_dpop_nonce with a DPoP-Nonce header.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using static CloudSignIn.HttpsStandIn;

namespace CloudSignIn
{
    public sealed class Auth0Tenant
    {
        readonly string clientId, username, password;
        readonly string nonce = Random(16);
        readonly object sync = new object();
        readonly Dictionary<string, Login> logins = new Dictionary<string, Login>(), codes = new Dictionary<string, Login>();
        readonly Dictionary<string, string> refreshKeys = new Dictionary<string, string>();   // refresh token -> bound jkt ("" for none)
        readonly HashSet<string> proofIds = new HashSet<string>();

        /// <summary>password posts seen; sign-ins that gave a code</summary>
        public int passwordPosts, signIns;

        class Login { public string state, redirectUri, challenge, jkt, user; }

        public Auth0Tenant(string clientId, string username, string password)
        {
            this.clientId = clientId;
            this.username = username;
            this.password = password;
        }

        public Response Handle(Request r)
        {
            lock (sync)
            {
                var q = r.QueryValues();
                if (r.Path == "/authorize")
                {
                    if (q.GetValueOrDefault("client_id") != clientId || q.GetValueOrDefault("response_type") != "code" || q.GetValueOrDefault("code_challenge_method") != "S256")
                        return Response.Html(400, "invalid_request");
                    string state = Random();
                    logins[state] = new Login { state = q.GetValueOrDefault("state"), redirectUri = q["redirect_uri"], challenge = q["code_challenge"], jkt = q.GetValueOrDefault("dpop_jkt") };
                    return Response.Redirect("/u/login/identifier?state=" + state);
                }
                if (r.Path == "/oauth/token" && r.Method == "POST")
                    return Token(r, r.Json());
                if (!logins.TryGetValue(q.GetValueOrDefault("state") ?? string.Empty, out Login login))
                    return Response.Html(400, "invalid_state");
                string page = r.Path.Substring(r.Path.LastIndexOf('/') + 1);
                if (r.Method == "GET")
                    return Response.Html(200, Page(page, q["state"], null));
                var form = r.Form();
                if (form.GetValueOrDefault("state") != q["state"])
                    return Response.Html(400, "invalid_state");
                if (page == "identifier")
                {
                    login.user = form.GetValueOrDefault("username");
                    return Response.Redirect("/u/login/password?state=" + q["state"]);
                }
                passwordPosts++;
                if (login.user != username || form.GetValueOrDefault("password") != password)
                    return Response.Html(400, Page(page, q["state"], "Wrong username or password"));
                signIns++;
                logins.Remove(q["state"]);
                string code = Random();
                codes[code] = login;
                return Response.Redirect(login.redirectUri + "?code=" + code + "&state=" + Uri.EscapeDataString(login.state ?? string.Empty));
            }
        }

        static string Page(string page, string state, string error) =>
            $"<html><body><form method=\"POST\"><input type=\"hidden\" name=\"state\" value=\"{WebUtility.HtmlEncode(state)}\">" +
            (error == null ? string.Empty : $"<span class=\"error\">{error}</span>") +
            $"<input name=\"{(page == "identifier" ? "username" : "password")}\"><button name=\"action\" value=\"default\">Continue</button></form></body></html>";

        static Response Error(int status, string error, string text) => Response.Json(status, new { error, error_description = text });

        Response Token(Request r, JObject f)
        {
            if ((string)f["client_id"] != clientId) return Error(401, "invalid_client", "Unknown client");
            string jkt = string.Empty;
            if (r.Header("DPoP").Length > 0)
            {
                Response refused = Proof(r, out jkt);
                if (refused != null) return refused;
            }
            string grant = (string)f["grant_type"], refreshToken = (string)f["refresh_token"] ?? string.Empty;
            if (grant == "authorization_code")
            {
                if (!codes.Remove((string)f["code"] ?? string.Empty, out Login login)) return Error(403, "invalid_grant", "Invalid authorization code");
                if ((string)f["redirect_uri"] != login.redirectUri) return Error(403, "invalid_grant", "redirect_uri does not match");
                string verifier = (string)f["code_verifier"] ?? string.Empty;
                if (Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != login.challenge) return Error(403, "invalid_grant", "Failed to verify code verifier");
                if (!string.IsNullOrEmpty(login.jkt) && login.jkt != jkt) return Error(400, "invalid_dpop_proof", "The proof's key is not the one the authorization was bound to");
            }
            else if (grant != "refresh_token" || !refreshKeys.Remove(refreshToken, out string bound))
                return Error(403, "invalid_grant", "Unknown or invalid refresh token.");
            else if (bound != jkt)
                return Error(400, "invalid_dpop_proof", "The proof's key is not the one the refresh token is bound to");
            string rotated = Random();
            refreshKeys[rotated] = jkt;
            // Every answer carries a refresh_token and no id_token, whatever scope was asked for.
            // Auth0 returns an id_token only for the openid scope and a refresh token only for
            // offline_access.
            return Response.Json(200, new JObject { ["access_token"] = Random(), ["refresh_token"] = rotated, ["expires_in"] = 86400, ["token_type"] = jkt.Length > 0 ? "DPoP" : "Bearer" });
        }

        /// <summary>null when the DPoP proof holds (jkt is its key's RFC 7638 thumbprint), else the refusal</summary>
        Response Proof(Request r, out string jkt)
        {
            jkt = string.Empty;
            try
            {
                string[] parts = r.Header("DPoP").Split('.');
                JObject head = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
                JObject claims = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
                JToken jwk = head["jwk"];
                if ((string)head["typ"] != "dpop+jwt" || (string)head["alg"] != "ES256" || (string)jwk["kty"] != "EC" || (string)jwk["crv"] != "P-256")
                    return Error(400, "invalid_dpop_proof", "Unsupported proof header");
                using (ECDsa key = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = FromBase64Url((string)jwk["x"]), Y = FromBase64Url((string)jwk["y"]) } }))
                    if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]), HashAlgorithmName.SHA256))
                        return Error(400, "invalid_dpop_proof", "Invalid proof signature");
                if ((string)claims["htm"] != r.Method || (string)claims["htu"] != r.Url || Math.Abs(Now - (long)claims["iat"]) > 60 || !proofIds.Add((string)claims["jti"] ?? string.Empty))
                    return Error(400, "invalid_dpop_proof", "The proof does not match this request");
                if ((string)claims["nonce"] != nonce)
                {
                    Response ask = Error(400, "use_dpop_nonce", "Authorization server requires nonce in DPoP proof");
                    ask.Headers["DPoP-Nonce"] = nonce;
                    return ask;
                }
                string canonical = "{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"" + (string)jwk["x"] + "\",\"y\":\"" + (string)jwk["y"] + "\"}";
                jkt = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
                return null;
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is NullReferenceException || e is Newtonsoft.Json.JsonException || e is CryptographicException)
            {
                return Error(400, "invalid_dpop_proof", "Malformed proof");
            }
        }
    }
}
