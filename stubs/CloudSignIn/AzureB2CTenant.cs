// Stand-in for an Azure AD B2C tenant's sign-in (a test fixture, not Microsoft's code), written from the calls that
// SOLNOTECAzureB2C makes under /{tenant}/{policy}/: GET oauth2/v2.0/authorize (code flow, PKCE S256) answers a page
// carrying `var SETTINGS = {...}` with csrf, transId, api and hosts.policy/b2cAuth; POST SelfAsserted?tx=...&p=...
// checks the X-CSRF-TOKEN header, the transaction and the password ({"status":"200"} or {"status":"400"});
// GET api/{api}/confirmed?csrf_token=...&tx=... redirects to the redirect_uri with code and state once the password
// was right; POST oauth2/v2.0/token (form) trades the code (client_id, redirect_uri, code_verifier) or a refresh
// token (rotated) for an id_token and an access_token, JWTs carrying sub, name, exp.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using static CloudSignIn.HttpsStandIn;

namespace CloudSignIn
{
    public sealed class AzureB2CTenant
    {
        const string Api = "CombinedSigninAndSignup";
        readonly string tenant, policy, clientId, username, password, subject = Guid.NewGuid().ToString();
        readonly object sync = new object();
        readonly Dictionary<string, Flow> flows = new Dictionary<string, Flow>(), codes = new Dictionary<string, Flow>();
        readonly HashSet<string> refreshTokens = new HashSet<string>();

        /// <summary>password posts seen; right ones</summary>
        public int passwordPosts, signIns;

        class Flow { public string csrf, state, redirectUri, challenge; public bool signedIn; }

        public AzureB2CTenant(string tenant, string policy, string clientId, string username, string password)
        {
            this.tenant = tenant;
            this.policy = policy;
            this.clientId = clientId;
            this.username = username;
            this.password = password;
        }

        public Response Handle(Request r)
        {
            lock (sync)
            {
                string root = "/" + tenant + "/" + policy + "/";
                string path = r.Path.StartsWith(root) ? r.Path.Substring(root.Length) : string.Empty;
                var q = r.QueryValues();
                if (path == "oauth2/v2.0/authorize")
                {
                    if (q.GetValueOrDefault("client_id") != clientId || q.GetValueOrDefault("response_type") != "code" || q.GetValueOrDefault("code_challenge_method") != "S256")
                        return Response.Html(400, "AADB2C90079: invalid request");
                    string tx = "StateProperties=" + Random();
                    var flow = flows[tx] = new Flow { csrf = Random(), state = q.GetValueOrDefault("state"), redirectUri = q["redirect_uri"], challenge = q["code_challenge"] };
                    var settings = new JObject { ["csrf"] = flow.csrf, ["transId"] = tx, ["api"] = Api, ["hosts"] = new JObject { ["tenant"] = "/" + tenant, ["policy"] = root, ["b2cAuth"] = policy } };
                    return Response.Html(200, "<html><head><script>var SETTINGS = " + settings.ToString() + ";</script></head><body></body></html>");
                }
                if (path == "oauth2/v2.0/token" && r.Method == "POST")
                    return Token(r.Form());
                if (!flows.TryGetValue(q.GetValueOrDefault("tx") ?? string.Empty, out Flow current) || q.GetValueOrDefault("p") != policy)
                    return Response.Json(400, new { status = "400", message = "The transaction is not known." });
                if (path == "SelfAsserted" && r.Method == "POST")
                {
                    if (r.Header("X-CSRF-TOKEN") != current.csrf) return Response.Json(403, new { status = "403", message = "CSRF token mismatch." });
                    var form = r.Form();
                    passwordPosts++;
                    current.signedIn = form.GetValueOrDefault("signInName") == username && form.GetValueOrDefault("password") == password;
                    if (!current.signedIn) return Response.Json(200, new { status = "400", errorCode = "AADB2C90225", message = "The username or password provided in the request are invalid." });
                    signIns++;
                    return Response.Json(200, new { status = "200" });
                }
                if (path == "api/" + Api + "/confirmed" && q.GetValueOrDefault("csrf_token") == current.csrf && current.signedIn)
                {
                    flows.Remove(q["tx"]);
                    string code = Random();
                    codes[code] = current;
                    return Response.Redirect(current.redirectUri + "?state=" + Uri.EscapeDataString(current.state ?? string.Empty) + "&code=" + code);
                }
                return Response.Html(400, "AADB2C90077: the sign-in did not complete");
            }
        }

        Response Token(Dictionary<string, string> f)
        {
            if (f.GetValueOrDefault("client_id") != clientId) return Response.Json(400, new { error = "invalid_client" });
            if (f.GetValueOrDefault("grant_type") == "authorization_code")
            {
                if (!codes.Remove(f.GetValueOrDefault("code") ?? string.Empty, out Flow flow) || f.GetValueOrDefault("redirect_uri") != flow.redirectUri
                    || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(f.GetValueOrDefault("code_verifier") ?? string.Empty))) != flow.challenge)
                    return Response.Json(400, new { error = "invalid_grant", error_description = "AADB2C90080: The provided grant is not valid." });
            }
            else if (f.GetValueOrDefault("grant_type") != "refresh_token" || !refreshTokens.Remove(f.GetValueOrDefault("refresh_token") ?? string.Empty))
                return Response.Json(400, new { error = "invalid_grant", error_description = "AADB2C90129: The provided grant has been revoked." });
            string refresh = Random();
            refreshTokens.Add(refresh);
            // The id and access tokens carry only sub, name, aud, iat, exp and jti. B2C's tokens
            // also carry claims such as iss, nbf and ver.
            var claims = new JObject { ["sub"] = subject, ["name"] = username, ["aud"] = clientId, ["iat"] = Now, ["exp"] = Now + 3600, ["jti"] = Random(8) };
            // The answer has no id_token_expires_in or refresh_token_expires_in, which B2C's token
            // answer includes.
            return Response.Json(200, new JObject { ["id_token"] = Jwt(claims), ["access_token"] = Jwt(claims), ["token_type"] = "Bearer", ["expires_in"] = 3600, ["refresh_token"] = refresh });
        }
    }
}
