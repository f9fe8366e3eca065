// Stand-in for AWS Lambda (a test fixture, not Amazon's code), written from the calls that SOLNOTECAws makes to
// lambda.<region>.amazonaws.com: every request must carry a SigV4 signature that verifies as AWS describes it
// (canonical request from the method, the URI, the sorted query, the signed headers and the payload's hash; the
// scope's date, region and service; X-Amz-Date within 15 minutes; X-Amz-Security-Token for keys that have one),
// else 403. POST /2015-03-31/functions/{name}/invocations (RequestResponse) answers from the request's payload:
// {"function": name, "event": payload}. GET /2015-03-31/functions/{name}/configuration answers FunctionName and the
// Version from the Qualifier query.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CloudSignIn
{
    public sealed class LambdaService
    {
        readonly string region;
        readonly Dictionary<string, string[]> keys = new Dictionary<string, string[]>();   // access key -> secret, session token

        public LambdaService(string region) { this.region = region; }

        public void AddKey(string accessKey, string secretKey, string sessionToken = "") { lock (keys) keys[accessKey] = new[] { secretKey, sessionToken }; }

        public Response Handle(Request r)
        {
            string refused = Verify(r);
            if (refused != null)
            {
                Response forbidden = Response.Json(403, new { message = refused });
                forbidden.Headers["x-amzn-ErrorType"] = refused.StartsWith("The security token") ? "UnrecognizedClientException" : "InvalidSignatureException";
                return forbidden;
            }
            Match call = Regex.Match(r.Path, "^/2015-03-31/functions/([^/]+)/(invocations|configuration)$");
            string name = Uri.UnescapeDataString(call.Groups[1].Value);
            if (call.Success && r.Method == "POST" && call.Groups[2].Value == "invocations" && r.Header("X-Amz-Invocation-Type") is "" or "RequestResponse")
                return Response.Json(200, new JObject { ["function"] = name, ["event"] = r.Raw.Length == 0 ? null : JToken.Parse(r.Body) });
            if (call.Success && r.Method == "GET" && call.Groups[2].Value == "configuration")
                return Response.Json(200, new { FunctionName = name, Version = r.QueryValues().GetValueOrDefault("Qualifier") ?? "$LATEST" });
            return Response.Json(404, new { Type = "User", message = "Function not found: " + name });
        }

        static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

        static byte[] Hmac(byte[] key, string text) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text));

        static string Encode(string s) => Uri.EscapeDataString(Uri.UnescapeDataString(s.Replace('+', ' ')));

        /// <summary>null when the request's SigV4 signature holds, else why not</summary>
        string Verify(Request r)
        {
            Match auth = Regex.Match(r.Header("Authorization"), @"^AWS4-HMAC-SHA256 Credential=([^/]+)/(\d{8})/([^/]+)/([^/]+)/aws4_request, ?SignedHeaders=([^,]+), ?Signature=([0-9a-f]{64})$");
            if (!auth.Success) return "Authorization header requires a valid AWS4-HMAC-SHA256 Credential, SignedHeaders and Signature.";
            string[] key;
            lock (keys)
                if (!keys.TryGetValue(auth.Groups[1].Value, out key)) return "The security token included in the request is invalid.";
            string date = auth.Groups[2].Value, scope = date + "/" + auth.Groups[3].Value + "/" + auth.Groups[4].Value + "/aws4_request";
            if (auth.Groups[3].Value != region || auth.Groups[4].Value != "lambda") return "Credential should be scoped to a valid region and to the lambda service.";
            if (key[1].Length > 0 && r.Header("X-Amz-Security-Token") != key[1]) return "The security token included in the request is invalid.";
            if (!DateTime.TryParseExact(r.Header("X-Amz-Date"), "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime when)
                || !r.Header("X-Amz-Date").StartsWith(date) || Math.Abs((DateTime.UtcNow - when).TotalMinutes) > 15)
                return "Signature expired or X-Amz-Date is not in the credential's date.";
            string[] signed = auth.Groups[5].Value.Split(';');
            if (!signed.Contains("host") || !signed.Contains("x-amz-date")) return "host and x-amz-date must be signed.";
            string path = string.Join("/", r.Path.Split('/').Select(Uri.EscapeDataString));   // the sent path encoded once more
            string query = string.Join("&", r.Query.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                .Select(p => new[] { Encode(p[0]), p.Length > 1 ? Encode(p[1]) : string.Empty }).OrderBy(p => p[0], StringComparer.Ordinal).ThenBy(p => p[1], StringComparer.Ordinal).Select(p => p[0] + "=" + p[1]));
            string headers = string.Concat(signed.Select(h => h + ":" + r.Header(h).Trim() + "\n"));
            string canonical = r.Method + "\n" + path + "\n" + query + "\n" + headers + "\n" + auth.Groups[5].Value + "\n" + Hex(SHA256.HashData(r.Raw));
            string toSign = "AWS4-HMAC-SHA256\n" + r.Header("X-Amz-Date") + "\n" + scope + "\n" + Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
            byte[] signingKey = Hmac(Hmac(Hmac(Hmac(Encoding.UTF8.GetBytes("AWS4" + key[0]), date), region), "lambda"), "aws4_request");
            return Hex(Hmac(signingKey, toSign)) == auth.Groups[6].Value ? null
                : "The request signature we calculated does not match the signature you provided. Check your AWS Secret Access Key and signing method.";
        }
    }
}
