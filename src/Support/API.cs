/*
 * Gathers the field names, paths, headers, JSON fragments and regex pieces for two kinds of cloud
 * call. One is an OAuth 2.0 authorization-code login with PKCE and DPoP through the Auth0
 * Universal Login pages. The other is an AWS Lambda Invoke signed with Signature Version 4. Many
 * entries are fragments meant to be joined, so their leading and trailing slashes, quotes and
 * braces are part of the contract. The class is internal, so only this assembly can use the names.
 */
namespace SOLNOTEC.Support
{
/// <summary>
/// Names and texts of the cloud calls: the OAuth 2.0 / PKCE / DPoP fields and Universal Login pages
/// SOLNOTECAuth0 rides, and the SigV4 and Lambda Invoke pieces of SOLNOTECAws.
/// </summary>
internal static class API
{
    // OAuth 2.0, PKCE and DPoP fields and values
    public const string Auth0Response               = "response_type";
    /// <summary>
    /// In OAuth, "code" is both the response_type value that asks for an authorization code and the
    /// name of the parameter that carries the code back.
    /// </summary>
    public const string Auth0Code                   = "code";
    public const string Auth0Client                 = "client_id";
    public const string Auth0Redirect               = "redirect_uri";
    public const string Auth0Audience               = "audience";
    public const string Auth0Scope                  = "scope";
    /// <summary>
    /// The OAuth "state" value is sent with the authorize request and echoed back on the redirect,
    /// which lets the reply be matched to its request.
    /// </summary>
    public const string CsrfToken                   = "state";
    public const string Auth0CodeChallenge          = "code_challenge";
    public const string Auth0CodeChallengeMethod    = "code_challenge_method";
    /// <summary>
    /// With S256, code_challenge is the base64url SHA-256 of the code_verifier. The verifier itself
    /// is sent only later, in the token request.
    /// </summary>
    public const string Auth0CcSha256               = "S256";
    /// <summary>
    /// dpop_jkt binds the authorization code to the thumbprint of the DPoP key. The same key must
    /// then sign the proof sent on the token exchange.
    /// </summary>
    public const string Auth0DpopKey                = "dpop_jkt";
    public const string Auth0GrantType              = "grant_type";
    /// <summary>
    /// The grant_type is authorization_code when a code is exchanged and refresh_token when a
    /// refresh token is redeemed.
    /// </summary>
    public const string Auth0GtCode                 = "authorization_code";
    public const string Auth0GtRT                   = "refresh_token";
    public const string Auth0CodeVerifier           = "code_verifier";

    // Universal Login: the tenant's /oauth base, /authorize, /oauth/token and the login pages
    public const string Auth0UniversalLoginOauthSuffix = "/oauth";
    /// <summary>
    /// AuthorizeUrl ends in "?" so the query string can follow it directly. Auth0AuthorizePath is
    /// the same path without the "?".
    /// </summary>
    public const string AuthorizeUrl                = "/authorize?";
    /// <summary>
    /// Appended after Auth0UniversalLoginOauthSuffix, this gives "/oauth/token".
    /// </summary>
    public const string Auth0TokenPath              = "/token";
    public const string Auth0UsernamePage           = "/u/login/identifier";
    public const string Auth0PasswordPage           = "/u/login/password";
    public const string Auth0ContinuePage           = "/u/continue";
    public const string Auth0MfaCodePage            = "/u/mfa";
    public const string Auth0AuthorizePath          = "/authorize";

    // the login forms
    public const string Auth0Username               = "username";
    public const string Auth0Password               = "password";
    public const string Auth0Action                 = "action";
    public const string Auth0ActionDefault          = "default";
    /// <summary>
    /// These form values are the strings "true" and "false", not booleans, because a
    /// form-urlencoded body carries only text.
    /// </summary>
    public const string Auth0JsAvailable            = "js-available";
    public const string Auth0True                   = "true";
    public const string Auth0WebAuthnAvailable      = "webauthn-available";
    public const string Auth0WebAuthnPlatformAvailable = "webauthn-platform-available";
    public const string Auth0False                  = "false";
    public const string Auth0IsBrave                = "is-brave";
    public const string Auth0WrongCredentialsText   = "Wrong username or password";

    // FormValue: a name's value in a query string, then in an input of a page; group 1 is the value
    public const string Auth0FormQueryStart         = "[?&]";
    /// <summary>
    /// The query pattern is start + name + Auth0FormQuery. For "code" it reads
    /// [?&amp;]code=([^&amp;#]*), and group 1 stops at the next &amp; or #. The name is inserted
    /// unescaped.
    /// </summary>
    public const string Auth0FormQuery              = "=([^&#]*)";
    public const string Auth0FormBodyStart          = "name=\"";
    /// <summary>
    /// For "state" the body pattern reads name="state"[^&gt;]*value="([^"]*)". It matches only when
    /// name comes before value inside the same tag.
    /// </summary>
    public const string Auth0FormBody               = "\"[^>]*value=\"([^\"]*)\"";

    // HTTP
    public const string Auth0LinkType               = "text/html";
    public const string Auth0Form                   = "application/x-www-form-urlencoded";
    public const string Auth0Json                   = "application/json";
    public const string Auth0UserAgent              = "User-Agent";
    public const string Auth0OriginHeader           = "Origin";
    public const string Auth0RefererPage            = "Referer";
    public const string Auth0SchemeSeparator        = "://";
    public const string Auth0PostMethod             = "POST";
    public const string Auth0DPoP                   = "DPoP";
    /// <summary>
    /// A server that wants a nonce replies with the use_dpop_nonce error and supplies the nonce in
    /// the DPoP-Nonce header. The proof is then built again with that nonce.
    /// </summary>
    public const string Auth0DpopNonce              = "use_dpop_nonce";
    public const string Auth0DpopNonceHeader        = "DPoP-Nonce";

    // the DPoP key as a JWK (RFC 7638 member order: its hash is the thumbprint) and the proof's JSON
    public const string Auth0JwkCurve               = "{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"";
    /// <summary>
    /// Joined as Auth0JwkCurve + x + Auth0JwkX + y + Auth0JwkClose, these give
    /// {"crv":"P-256","kty":"EC","x":"…","y":"…"} with no whitespace. Any added space changes the
    /// hashed text and therefore the thumbprint.
    /// </summary>
    public const string Auth0JwkX                   = "\",\"y\":\"";
    public const string Auth0JwkClose               = "\"}";
    public const string Auth0ProofHeader            = "{\"typ\":\"dpop+jwt\",\"alg\":\"ES256\",\"jwk\":";
    /// <summary>
    /// This is a format string. Its doubled {{ yields a literal {, and it is left unclosed so the
    /// nonce member (Auth0ProofNonceKey + nonce + Auth0ProofNonceClose) can be added before
    /// Auth0ProofClose.
    /// </summary>
    public const string Auth0ProofPayload           = "{{\"jti\":\"{0}\",\"htm\":\"{1}\",\"htu\":\"{2}\",\"iat\":{3}";
    public const string Auth0ProofNonceKey          = ",\"nonce\":\"";
    public const string Auth0ProofNonceClose        = "\"";
    public const string Auth0ProofClose             = "}";
    /// <summary>
    /// The "." joins the base64url header, payload and signature into the compact JWS form.
    /// </summary>
    public const string Auth0SignatureSplit         = ".";
    public const string Auth0SavedKeySeparator      = "|";

    // console and error texts
    public const string Auth0Space                  = " ";
    public const string Auth0DisposeConsole         = "[Auth0] Disposing";
    public const string Auth0LinkConsolePat         = "[Auth0] Link ~{0}, saved login {1}";
    public const string Auth0AccessConsole          = "[Auth0] Access requested";
    public const string Auth0ClearRefusalConsole    = "[Auth0] Clear the refusal";
    public const string Auth0BackOffConsole         = "[Auth0] Backing off";
    /// <summary>
    /// Auth0BackOffSeconds and Auth0LinkConsolePat are format strings. Each number in braces needs
    /// an argument.
    /// </summary>
    public const string Auth0BackOffSeconds         = "[Auth0] Held off for ~{0}s";
    public const string Auth0ReleaseAction          = "[Auth0] Release";
    public const string Auth0InvalidateConsole      = "[Auth0] Invalidating the access token";
    public const string Auth0ClearInvalidConsole    = "[Auth0] Dropping the refused tokens";
    public const string Auth0TokenAnswerConsole     = "[Auth0] Reading the token answer";
    public const string Auth0RefreshConsole         = "[Auth0] Refreshing the access token";
    public const string Auth0RequestConsole         = "[Auth0] Token request ~";
    public const string Auth0ProofConsole           = "[Auth0] DPoP proof for ";
    public const string Auth0NonceConsole           = ", nonce ~";
    public const string Auth0FailConsole            = "[Auth0] Login refused -- ";
    public const string Auth0OpeningLogin           = "opening the login page";
    public const string Auth0AfterUsername          = "after the username";
    public const string Auth0AfterPassword          = "after the password";
    public const string Auth0FullStop               = ".";
    public const string Auth0NotFormFirst           = "The login did not open on the username page but on ";
    public const string Auth0NoPageText             = "no page";
    public const string Auth0NoPage                 = "The username page led to no page.";
    public const string Auth0UsernameRefused        = "Auth0 refused the username.";
    public const string Auth0OpenedAfterUsername    = "After the username the login opened ";
    public const string Auth0ContinueConsole        = "[Auth0] Continuing past ";
    public const string Auth0PasswordNoPage         = "The password page led to no page.";
    public const string Auth0CallbackNotAllowed     = "Auth0 did not hand the login back to the client: check its allowed callback URL.";
    public const string Auth0CredentialsRefused     = "Auth0 refused the username or password.";
    public const string Auth0LoginRefused           = "Auth0 refused the login.";
    /// <summary>
    /// These pieces read as one sentence when joined: Auth0MfaRequired + page + Auth0MfaSuffix
    /// gives "Auth0 asks for a second factor on X, which can't be answered here."
    /// </summary>
    public const string Auth0MfaRequired            = "Auth0 asks for a second factor on ";
    public const string Auth0MfaSuffix              = ", which can't be answered here.";
    public const string Auth0NoAuthCode             = "The login gave no code on ";
    public const string Auth0ExchangeRefused        = "Auth0 refused the code exchange -- ";
    public const string FailDash                    = " -- ";
    public const string FailMissingLogin            = "No username or password is set.";

    // AWS SigV4 and Lambda Invoke
    public const string AwsHostPre                  = "https://";
    public const string AwsLambdaPre                = "lambda.";
    public const string AwsLambdaMid                = ".amazonaws.com";
    /// <summary>
    /// The Invoke path is AwsFunctionsPath + function name + AwsLambdaUrlPath.
    /// </summary>
    public const string AwsFunctionsPath            = "/2015-03-31/functions/";
    public const string AwsLambdaUrlPath            = "/invocations";
    public const string AwsLambdaService            = "lambda";
    public const string AwsHeaderLamType            = "X-Amz-Invocation-Type";
    /// <summary>
    /// With the RequestResponse invocation type, Lambda runs the function synchronously and returns
    /// its result in the response.
    /// </summary>
    public const string AwsLambdaTypeRequest        = "RequestResponse";
    public const string AwsGetMethod                = "GET";
    public const string AwsPostMethod               = "POST";
    public const string AwsFormUrlEnc               = "application/x-www-form-urlencoded";
    public const string AwsAlgorithm                = "AWS4-HMAC-SHA256";
    /// <summary>
    /// The SigV4 signing key is an HMAC chain. It starts from "AWS4" + secret key, then applies the
    /// date stamp, region, service "lambda" and "aws4_request".
    /// </summary>
    public const string AwsSigV4Pre                 = "AWS4";
    public const string AwsRequestType              = "aws4_request";
    /// <summary>
    /// The credential scope is datestamp/region/service/aws4_request, which is why this piece
    /// starts with a slash.
    /// </summary>
    public const string AwsScopeEnd                 = "/aws4_request";
    /// <summary>
    /// 'T' and 'Z' are literal characters in these formats, so the time must already be in UTC. The
    /// datestamp must also match the date part of x-amz-date.
    /// </summary>
    public const string AwsAmzDateFormat            = "yyyyMMdd'T'HHmmss'Z'";
    public const string AwsDatestampFormat          = "yyyyMMdd";
    public const string AwsCanonicalNewline         = "\n";
    /// <summary>
    /// Signed header names are lowercase, sorted and joined with ";". The canonical lines host:,
    /// x-amz-date: and x-amz-security-token: must appear in the same order, each ended by
    /// AwsCanonicalNewline.
    /// </summary>
    public const string AwsSignedHeaders            = "host;x-amz-date";
    /// <summary>
    /// The list with the token header is the one to use when the credentials carry a session token.
    /// </summary>
    public const string AwsSignedTokenHeaders       = "host;x-amz-date;x-amz-security-token";
    public const string AwsSignedHostLine           = "host:";
    public const string AwsSignedDateLine           = "x-amz-date:";
    public const string AwsSignedTokenLine          = "x-amz-security-token:";
    public const string AwsDateHeader               = "X-Amz-Date";
    public const string AwsHeaderAuth               = "Authorization";
    public const string AwsSessionTokenHeader       = "X-Amz-Security-Token";
    /// <summary>
    /// "x2" writes two lowercase hex digits per byte, which is what SigV4 expects for hashes and
    /// signatures.
    /// </summary>
    public const string AwsHexFormat                = "x2";
    public const string AwsGetRequestFailed         = "[SOLNOTECAws] - signed get";
    public const string AwsPostRequestFailed        = "[SOLNOTECAws] - signed post";
}
}
