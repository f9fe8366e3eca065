/*
 * Sends AWS requests signed with SigV4, either by invoking a Lambda function or through a general
 * signed GET, and hands back the body only when the call succeeded. invokeLambda builds the Lambda
 * host and path and passes them to PostEndPoint. PostEndPoint signs the request, then under the
 * mutex reuses one SOLNOTECHttp helper kept in a field, relinking it only when the host changes.
 * getSigned instead builds a fresh helper for every call. Both reset the four outcome fields first
 * and copy them from the helper afterwards, so Answered, Status, Succeeded and NoAnswerReason
 * describe the latest call made through this instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace SOLNOTEC.Support
{
/// <summary>
/// Minimal AWS Lambda caller for a device driver: invokes a function through the Lambda
/// Invoke API, signing each request with AWS SigV4 from keys the caller holds. No AWS SDK
/// is involved.
/// </summary>
public partial class SOLNOTECAws : IDisposable
{
    public Action<string>                 onConsole;
    public Action<string, Exception>      onException;

    /// <summary>
    /// Guards the shared helper and linkedHost inside PostEndPoint; getSigned does not take it.
    /// </summary>
    private readonly object                 mutex               = new object();

    /// <summary>true once the server has answered this call, whatever the answer was</summary>
    public bool Answered
    {
        get { return _answered; }
    }
    private bool                            _answered           = false;

    /// <summary>the HTTP status the server answered with; 0 until it has answered</summary>
    public int Status
    {
        get { return _status; }
    }
    private int                             _status             = 0;

    /// <summary>true when the server itself processed the call and answered OK</summary>
    public bool Succeeded
    {
        get { return _succeeded; }
    }
    private bool                            _succeeded          = false;

    /// <summary>what went wrong before the server could answer; empty when it did</summary>
    public string NoAnswerReason
    {
        get { return _noAnswerReason; }
    }
    private string                          _noAnswerReason     = string.Empty;

    /// <summary>
    /// Created on first use by PostEndPoint and kept for later posts until Dispose.
    /// </summary>
    private SOLNOTECHttp                       http                = null;
    /// <summary>
    /// Host the shared helper was last linked to; it starts empty, so the first post always links.
    /// </summary>
    private string                          linkedHost          = string.Empty;

    /// <summary>Invokes a Lambda function and returns its answer, or null when the call did
    /// not succeed; the outcome can be read back from Answered, Status, Succeeded and
    /// NoAnswerReason.</summary>
    /// <param name="region">for example <c>eu-west-2</c></param>
    /// <param name="function">the function to invoke</param>
    /// <param name="payload">JSON body passed as the event</param>
    /// <param name="accessKey">AWS access key id</param>
    /// <param name="secretKey">AWS secret access key</param>
    /// <param name="sessionToken">STS session token -- optional</param>
    public string invokeLambda(string region, string function, string payload, string accessKey, string secretKey, string sessionToken = "")
    {
        onConsole?.Invoke("[SOLNOTECAws] - calling " + region + API.Auth0Space + function);
        string host = API.AwsLambdaPre + region + API.AwsLambdaMid;
        string path = API.AwsFunctionsPath + function + API.AwsLambdaUrlPath;
        // This header is added after signing, so it travels unsigned; only host, date and any
        // session token are covered by the signature.
        return PostEndPoint(host, path, API.AwsLambdaService, region, payload, accessKey, secretKey, sessionToken, new Dictionary<string, string> { { API.AwsHeaderLamType, API.AwsLambdaTypeRequest } });
    }

    /// <summary>
    /// Sends a SigV4-signed GET and returns the body, or null when it did not succeed.
    /// </summary>
    public string getSigned(string host, string path, string service, string region, SOLNOTECAwsKeys keys)
    {
        onConsole?.Invoke("[SOLNOTECAws] - signing for get " + host + path);
        // Resetting first means a call that stops early, such as one with null keys, reports
        // Answered false and Status 0 rather than the previous call's outcome.
        _answered       = false;
        _status         = 0;
        _succeeded      = false;
        _noAnswerReason = string.Empty;
        if(keys == null)
            return null;

        try
        {
            // Splits the path at its first '?', for example "/a/b?x=1" gives canonical URI "/a/b"
            // and query "x=1"; the query is signed as it stands, and the body hash is of an empty
            // string.
            int               queryStart = path.IndexOf('?');
            var               headers   = signHeaders(API.AwsGetMethod, host, queryStart < 0 ? path : path.Substring(0, queryStart), queryStart < 0 ? string.Empty : path.Substring(queryStart + 1), string.Empty, service, region, keys.AccessKey, keys.SecretKey, keys.SessionToken);
            using(SOLNOTECHttp               http    = new SOLNOTECHttp(useCookies: false, followRedirects: true))
            {
                http.onConsole      = onConsole;
                http.onException    = onException;
                http.Link(API.AwsHostPre + host + EndPoint.pathSeparator, seconds: 0, API.AwsFormUrlEnc);
                // The signed headers become defaults on this helper alone, which is disposed when
                // the using block ends.
                foreach(var item in headers)
                    http.AddDefaultHeader(item.Key, item.Value);

                // The path is sent relative to the base address the helper was linked to, so its
                // leading slashes are trimmed.
                string        result    = http.getString(path.TrimStart('/'), retries: 1);
                _answered               = http.Answered;
                _status                 = http.Status;
                _succeeded              = http.Succeeded;
                _noAnswerReason         = http.NoAnswerReason;

                // A failed call returns null; the caller reads the reason from the outcome
                // properties.
                return Succeeded ? result : null;
            }
        }

        catch(Exception ex)
        {
            onException?.Invoke(API.AwsGetRequestFailed, ex);
        }
        return null;
    }

    private string PostEndPoint(string host, string path, string service, string region, string payload, string accessKey, string secretKey, string sessionToken, Dictionary<string,string> extra)
    {
        onConsole?.Invoke($"[SOLNOTECAws] - requesting {host}{path}");
        _answered               = false;
        _status                 = 0;
        _succeeded              = false;
        _noAnswerReason         = string.Empty;

        try
        {
            // Signing happens before the lock is taken, and a null payload is treated as empty
            // both here and in the post, so the hashed body matches the one sent.
            var               headers   = signHeaders(API.AwsPostMethod, host, path, string.Empty, payload ?? string.Empty, service, region, accessKey, secretKey, sessionToken);
            if(extra != null)
                foreach(var item in extra) headers[item.Key] = item.Value;

            lock(mutex)
            {
                // Created lazily so that an instance that never posts never opens a connection.
                if(http == null)
                {
                    http = new SOLNOTECHttp(useCookies: false, followRedirects: true);
                    http.onConsole      = onConsole;
                    http.onException    = onException;
                }

                // the link is kept while the host stays the same
                if(linkedHost != host)
                {
                    http.Link(API.AwsHostPre + host + EndPoint.pathSeparator, seconds: 0, API.AwsFormUrlEnc);
                    linkedHost          = host;
                }

                // Sent while still under the lock, so concurrent posts through the one helper go
                // out one at a time.
                string        result    = http.postString(path.TrimStart('/'), payload ?? string.Empty, headers, API.AwsFormUrlEnc);

                _answered               = http.Answered;
                _status                 = http.Status;
                _succeeded              = http.Succeeded;
                _noAnswerReason         = http.NoAnswerReason;

                return Succeeded ? result : null;
            }
        }

        catch(Exception ex)
        {
            // The exception is reported and null returned; outcome fields keep whatever values
            // they held when it was thrown.
            onException?.Invoke(API.AwsPostRequestFailed, ex);
        }
        return null;
    }

    /// <summary>
    /// Returns the headers a SigV4-signed request of this shape and body needs --
    /// x-amz-date, authorization, and x-amz-security-token when a session token is
    /// given.
    /// </summary>
    public Dictionary<string,string> signHeaders(string method, string host, string canonicalUri, string canonicalQuery, string body, string service, string region, string accessKey, string secretKey, string sessionToken = "")
    {
        onConsole?.Invoke($"[SOLNOTECAws] - signing for {service}");
        // A single clock read feeds both amzDate and dateStamp, so the two cannot disagree across
        // midnight.
        DateTime                    now             = DateTime.UtcNow;
        string                      amzDate         = now.ToString(API.AwsAmzDateFormat, CultureInfo.InvariantCulture);
        string                      dateStamp       = now.ToString(API.AwsDatestampFormat, CultureInfo.InvariantCulture);
        // The scope is date, region and service joined by separators, with a fixed ending; the
        // same string goes into the string to sign and into the Credential part of the
        // Authorization header.
        string                      credentialScope = dateStamp + EndPoint.pathSeparator + region + EndPoint.pathSeparator + service + API.AwsScopeEnd;

        // The body is hashed as UTF-8; an empty or null body still yields a hash, that of zero
        // bytes.
        string                      payloadHash     = AwsHex(AwsHash256((body ?? string.Empty)));
        bool                        hasToken        = !string.IsNullOrEmpty(sessionToken);

        // The signed-header list must name exactly the lines in canonicalHeaders, which is why
        // both depend on hasToken.
        string                      signedHeaders   = hasToken ? API.AwsSignedTokenHeaders : API.AwsSignedHeaders;

        string                      canonicalHeaders = $"{API.AwsSignedHostLine}{host}{API.AwsCanonicalNewline}"
                                                                        + $"{API.AwsSignedDateLine}{amzDate}{API.AwsCanonicalNewline}";

        if(hasToken)
        {
            canonicalHeaders        += API.AwsSignedTokenLine + sessionToken + API.AwsCanonicalNewline;
        }

        // The headers block already ends in a newline, so the extra newline after it leaves the
        // blank line the canonical request form calls for before the signed-header list.
        string                      canonicalRequest = method + API.AwsCanonicalNewline
                                                                               + canonicalUri + API.AwsCanonicalNewline
                                                                               + canonicalQuery + API.AwsCanonicalNewline
                                                                               + canonicalHeaders + API.AwsCanonicalNewline
                                                                               + signedHeaders + API.AwsCanonicalNewline
                                                                               + payloadHash;

        // Algorithm, timestamp, scope and the hex hash of the canonical request, one per line.
        string                      stringToSign    = API.AwsAlgorithm + API.AwsCanonicalNewline
                                                                               + amzDate + API.AwsCanonicalNewline
                                                                               + credentialScope + API.AwsCanonicalNewline
                                                                               + AwsHex(AwsHash256(canonicalRequest));

        // Key derivation: the prefixed secret is the first HMAC key, then date, region, service
        // and request type are each hashed in turn, every output becoming the next key.
        byte[]                      signingKey      = AwsHmac(AwsHmac(AwsHmac(AwsHmac(Encoding.UTF8.GetBytes(API.AwsSigV4Pre + secretKey),                  dateStamp),  region), service), API.AwsRequestType);
        string                      signature       = AwsHex(AwsHmac(signingKey, stringToSign));

        var                         headers         = new Dictionary<string, string>();
        headers.Add(API.AwsDateHeader,   amzDate);
        // The credential names the access key and scope, so the server can derive the same key and
        // check the signature.
        headers.Add(API.AwsHeaderAuth,   $"{API.AwsAlgorithm} Credential={accessKey}/{credentialScope}, SignedHeaders={signedHeaders}, Signature={signature}");
        if(hasToken)
            headers[API.AwsSessionTokenHeader] = sessionToken;

        return headers;
    }

    /// <summary>
    /// SHA-256 of the text's UTF-8 bytes.
    /// </summary>
    private byte[] AwsHash256(string text)
    {
        using(var sha256 = SHA256.Create())
            return sha256.ComputeHash(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// HMAC-SHA256 of the text's UTF-8 bytes under the given key; it is used for both key
    /// derivation and the final signature.
    /// </summary>
    private byte[] AwsHmac(byte[] key, string text)
    {
        using(var hmac = new HMACSHA256(key))
            return hmac.ComputeHash(Encoding.UTF8.GetBytes(text));
    }

    private string AwsHex(byte[] bytes)
    {
        // Capacity assumes two characters per byte, as the hex format gives.
        var sb = new StringBuilder(bytes.Length * 2);
        foreach(byte b in bytes)
            sb.Append(b.ToString(API.AwsHexFormat));
        return sb.ToString();
    }


    public void Dispose()
    {
        onConsole?.Invoke("[SOLNOTECAws] - disposing");
        // Only the shared posting helper needs disposing here; getSigned disposes its own helper
        // on each call.
        http?.Dispose();
        http = null;
    }
}
}
