using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
/// <summary>
/// Auth0 login for a device driver. Signs in through the Universal Login pages the way a
/// browser does, with PKCE and optionally DPoP, renews the access token by refresh token, and
/// reports back through its callbacks once the lock has been released.
/// </summary>
public class SOLNOTECAuth0 : IDisposable
{
    public Action<string>                 onConsole;
    public Action<string, Exception>      onException;
    public Action<string>                 onError;
    public Action                         onInvalidLogin;
    public Action<string>                 onToken;

    /// <summary>minutes to wait after a login is refused for right now, before another try</summary>
    public int      refusedMinutes = 15;
    public const    string              cForm   = "application/x-www-form-urlencoded";

    /// <summary>the User-Agent used while riding the Universal Login page</summary>
    public string   pageAgent
    {
        get { return _pageAgent; }
        set { _pageAgent = value; }
    }
    private string  _pageAgent      = string.Empty;

    /// <summary>the User-Agent used for the token exchange</summary>
    public string   tokenAgent
    {
        get { return _tokenAgent; }
        set { _tokenAgent = value; }
    }
    private string  _tokenAgent     = string.Empty;

    /// <summary>request timeout handed to the HTTP helper</summary>
    public int      timeout
    {
        get { return _timeout; }
        set { _timeout = value; }
    }
    private int     _timeout        = 20;

    /// <summary>extra parameters added to the authorize request</summary>
    public Dictionary<string,string> authorizeExtra
    {
        get { return _authorizeExtra; }
    }
    private Dictionary<string,string>  _authorizeExtra = new Dictionary<string,string>();

    private void SetAuthorizeExtra(Dictionary<string,string> value)
    {
        _authorizeExtra = value;
    }

    /// <summary>when set, tokens are bound to a key through DPoP proofs</summary>
    public bool     useDPoP
    {
        get { return _useDPoP; }
        set { _useDPoP = value; }
    }
    private bool    _useDPoP        = false;

    /// <summary>
    /// Guards all token, key and refusal state. Callbacks are queued in actions while it is held
    /// and run by access() after release.
    /// </summary>
    private readonly object         mutex           = new object();

    private readonly string         authUrl;
    private readonly string         clientId;
    private readonly string         redirectUri;
    private readonly string         audience;
    private readonly string         scope;

    private string                  username        = string.Empty;
    private string                  password        = string.Empty;

    /// <summary>the access token held right now</summary>
    public string accessToken
    {
        get { return _accessToken; }
    }
    private string                  _accessToken    = string.Empty;
    private void SetAccessToken(string value)
    {
        _accessToken = value;
    }

    /// <summary>the refresh token</summary>
    private string                  refreshToken    = string.Empty;

    /// <summary>when the current access token lapses; DateTime.MinValue until we have one</summary>
    public DateTime expires
    {
        get { return _expires; }
    }
    private DateTime                _expires        = DateTime.MinValue;
    private void SetExpires(DateTime value)
    {
        _expires = value;
    }

    /// <summary>saved login token -- refresh token, plus the DPoP key when that is in use --
    /// so the caller can persist it</summary>
    public string token
    {
        get { return _token; }
    }
    private string                  _token          = string.Empty;
    private void SetToken(string value)
    {
        _token = value;
    }

    private CPLLCP256               dpopKey         = null;

    /// <summary>true once a login has been refused and we are waiting the mute time out</summary>
    public bool isRefused
    {
        get
        {
            return Now() < refusedUntil;
        }
    }

    /// <summary>
    /// refusedUntil, refusalAnnouncedAt, holdUntil and rejectStreakAt are seconds on the monotonic
    /// Now() clock. Wall-clock changes do not move them.
    /// </summary>
    private double                  refusedUntil    = 0;
    /// <summary>when a refused login was last announced</summary>
    private double                  refusalAnnouncedAt = 0;
    /// <summary>
    /// End of the back-off window after a failure that may pass. Login attempts return false until
    /// then.
    /// </summary>
    private double                  holdUntil       = 0;

    private int                     backoffSeconds  = 0;

    /// <summary>true once a failed login has already been reported and held off</summary>
    private bool                    failureHandled  = false;

    private double                  rejectStreakAt  = 0;
    private int                     rejectStreak    = 0;

    /// <summary>
    /// The lifetime in seconds that TakeToken granted the current token. StillValid uses it as an
    /// upper bound.
    /// </summary>
    private double                  refreshedAfter  = 0;

    /// <summary>
    /// Callbacks gathered under the mutex. They are swapped out and run only after the lock is
    /// released.
    /// </summary>
    private List<Action>            actions         = new List<Action>();

    public SOLNOTECAuth0(string authUrl, string clientId, string redirectUri, string audience, string scope)
    {
        // The suffix is appended only when missing, so it is never doubled.
        this.authUrl    = authUrl.EndsWith(API.Auth0UniversalLoginOauthSuffix) ? authUrl : authUrl + API.Auth0UniversalLoginOauthSuffix;
        this.clientId   = clientId;
        this.redirectUri = redirectUri;
        this.audience   = audience;
        this.scope      = scope;
    }

    public void Dispose()
    {
        onConsole?.Invoke(API.Auth0DisposeConsole);
        SetAccessToken(String.Empty);
    }

    /// <summary>
    /// username and password, plus whatever was saved before -- a refresh token, and on DPoP
    /// tenants the refresh token and its key separated by a bar
    /// </summary>
    public void Link(string username, string password, string saved = "")
    {
        onConsole?.Invoke(string.Format(API.Auth0LinkConsolePat, username, !string.IsNullOrEmpty(saved)));
        lock(mutex)
        {
            ClearRefusal();
            this.username   = (username ?? string.Empty).Trim();
            this.password   = password ?? string.Empty;
            SetAccessToken(string.Empty);
            SetExpires(DateTime.MinValue);
            // UseSaved reads useDPoP, so set useDPoP before calling Link or a saved key is
            // ignored.
            UseSaved(saved);
        }
    }

    /// <summary>
    /// current access token, renewing it when needed. Callbacks queued on the way are run
    /// once the lock has been released.
    /// </summary>
    public string access()
    {
        onConsole?.Invoke(API.Auth0AccessConsole);
        string token;
        List<Action> toRun;
        lock(mutex)
        {
            token   = Access();
            // The queue is swapped under the lock so callbacks run without the mutex held.
            toRun   = actions;
            actions = new List<Action>();
        }
        Release(toRun);
        return token;
    }

    private string Access()
    {
        onConsole?.Invoke("[Auth0] Access");
        if(accessToken.Length > 0 && StillValid())
            return accessToken;

        if(refreshToken.Length > 0)
        {
            if(Refresh())
                return accessToken;

            // a refresh token that is still kept gives way to a new sign-in only once its
            // refresh has kept failing for long enough
            if(refreshToken.Length > 0 && !RefusalPersists())
                return string.Empty;
        }

        // Reached with no refresh token, after a refused one was cleared, or once RefusalPersists
        // has returned true.
        if(!LoginWithPassword())
            return string.Empty;

        return accessToken;
    }

    /// <summary>
    /// clears any refusal so the next login is attempted straight away
    /// </summary>
    public void clearRefusal()
    {
        onConsole?.Invoke(API.Auth0ClearRefusalConsole);
        lock(mutex)
            ClearRefusal();
    }

    private void ClearRefusal()
    {
        onConsole?.Invoke("[Auth0] Clearing the refusal");
        refusedUntil    = 0;
        refusalAnnouncedAt = 0;
        holdUntil       = 0;
        backoffSeconds  = 0;

        rejectStreakAt  = 0;
        rejectStreak    = 0;
    }

    private static readonly Stopwatch liveWatch = Stopwatch.StartNew();
    private static double Now()
    {
        return liveWatch.Elapsed.TotalSeconds;
    }

    private bool StillValid()
    {
        double left = (expires - DateTime.UtcNow).TotalSeconds;
        // Fresh tokens start with exactly refreshedAfter seconds left. An expiry further out than
        // that plus 5 s means the wall clock moved back, and it is treated as lapsed.
        return left > 0 && left <= refreshedAfter + 5;
    }

    /// <summary>
    /// true once, after at least five failures in a row spread over fifteen minutes or more
    /// </summary>
    private bool RefusalPersists()
    {
        double now = Now();

        if(rejectStreak == 0)
            rejectStreakAt = now;
        rejectStreak++;

        onConsole?.Invoke($"[Auth0] Exchange refused ~{rejectStreak} time(s) in next,{now - rejectStreakAt:0.0}s");

        // Password sign-in is allowed only after 5 or more failed refreshes, with at least 900 s
        // since the first. The streak restarts after that, on any token success, and on
        // ClearRefusal.
        if(rejectStreak < 5 || now - rejectStreakAt < 900)
            return false;

        rejectStreak = 0;
        return true;
    }

    private void BackOff(SOLNOTECHttp http)
    {
        onConsole?.Invoke(API.Auth0BackOffConsole);
        int defaultBackOff  = (http != null && http.Answered && http.Status == 429) ? 300 : 60;
        // Doubles from 60 s, or from 300 s after a 429, and is capped at 900 s: 60, 120, 240, 480,
        // 900. After a 429: 300, 600, 900. TakeToken and ClearRefusal reset it.
        backoffSeconds      = backoffSeconds <= 0 ? defaultBackOff : Math.Min(900, Math.Max(defaultBackOff, backoffSeconds * 2));
        holdUntil           = Now() + backoffSeconds;
        failureHandled      = true;
        onConsole?.Invoke(string.Format(API.Auth0BackOffSeconds, backoffSeconds));
    }

    private void Release(List<Action> toRun)
    {
        onConsole?.Invoke($"[Auth0] Releasing ~{toRun.Count}");
        foreach(var item in toRun)
        {
            try   { item(); }
            catch(Exception ex) { onException?.Invoke(API.Auth0ReleaseAction, ex); }
        }
    }

    private void Report(string text)
    {
        onConsole?.Invoke($"[Auth0] ~{text}");
        // The handler is copied now, so the queued call uses the handler present when the error
        // occurred.
        Action<string> error = onError;
        if(error != null)
            actions.Add(() => error(text));
    }

    /// <summary>
    /// True when the error is one to keep trying through: the request never got an answer, the
    /// server is rate limiting, or the server itself is down.
    /// </summary>
    internal static bool Retryable(SOLNOTECHttp http)
    {
        int status = http.Status;
        return !http.Answered || status == 429 || status >= 500;
    }

    /// <summary>
    /// Marks the access token as lapsed, so the next access renews it.
    /// </summary>
    public void invalidate()
    {
        onConsole?.Invoke(API.Auth0InvalidateConsole);
        lock(mutex)
            SetExpires(DateTime.MinValue);
    }

    private void UseSaved(string saved)
    {
        onConsole?.Invoke("[Auth0] Reading the saved login");
        refreshToken    = string.Empty;
        dpopKey         = null;
        SetToken(string.Empty);

        // Saved form is "refresh|key". Split always yields at least one part, and an empty first
        // part means nothing was saved. Under DPoP a missing or unreadable key discards the
        // refresh token as well.
        string[] parts = (saved ?? string.Empty).Trim().Split('|');
        if(parts[0].Length == 0)
            return;

        if(useDPoP)
        {
            dpopKey = parts.Length > 1 ? CPLLCP256.fromPrivate(parts[1]) : null;
            if(dpopKey == null)
                return;
        }

        refreshToken    = parts[0];
        SetToken(saved.Trim());
    }

    private void ClearInvalid()
    {
        onConsole?.Invoke(API.Auth0ClearInvalidConsole);
        refreshToken    = string.Empty;
        SetAccessToken(string.Empty);
        SetExpires(DateTime.MinValue);
    }

    /// <summary>
    /// takes the tokens out of a token response; false when it holds no access token
    /// </summary>
    private bool TakeToken(string body)
    {
        onConsole?.Invoke(API.Auth0TokenAnswerConsole);
        SOLNOTECAuth0Token result = null;
        try { result = JsonConvert.DeserializeObject<SOLNOTECAuth0Token>(body ?? string.Empty); }
        catch { }

        if(string.IsNullOrEmpty(result?.access_token))
            return false;

        SetAccessToken(result.access_token);
        // Renewal is due 60 s before the server's expiry, but never sooner than 60 s. expires_in
        // 3600 or missing gives 3540; expires_in 90 gives 60.
        refreshedAfter = Math.Max(60, result.expires_in.GetValueOrDefault(3600) - 60);
        SetExpires(DateTime.UtcNow.AddSeconds(refreshedAfter));
        holdUntil       = 0;
        backoffSeconds  = 0;
        rejectStreak    = 0;
        // A response without a refresh token keeps the one already held.
        if(!string.IsNullOrEmpty(result.refresh_token))
            refreshToken = result.refresh_token;
        string stored   = useDPoP && dpopKey != null ? refreshToken + API.Auth0SavedKeySeparator + dpopKey.privateKey : refreshToken;
        // onToken fires only when the stored form changes, and is queued to run after the lock is
        // released.
        if(stored != token)
        {
            SetToken(stored);
            Action<string> tokenHandler = onToken;
            if(tokenHandler != null)
                actions.Add(() => tokenHandler(stored));
        }
        return true;
    }

    private bool Refresh()
    {
        onConsole?.Invoke(API.Auth0RefreshConsole);
        using(SOLNOTECHttp http = CreateHelper())
        {
            var form        = new Dictionary<string,string> { { API.Auth0GrantType, API.Auth0GtRT }, { API.Auth0Client, this.clientId }, { API.Auth0GtRT, this.refreshToken } };
            string result   = Request(http, form);
            if(TakeToken(result))
                return true;

            // A retryable failure keeps the refresh token, so Access waits for RefusalPersists.
            // Any other failure clears it, so the next step is a password sign-in.
            int code        = http.Status;
            // a refusal that may pass keeps the refresh token; any other one clears it
            if(Retryable(http))
                Report("Could not refresh the credentials because of " + (http.Answered ? string.Format("status {0}", code) : http.NoAnswerReason));
            else
            {
                onConsole?.Invoke($"[Auth0] Refresh token exchange refused too status {code}");
                ClearInvalid();
            }
        }

        return false;
    }

    private string Request(SOLNOTECHttp http, Dictionary<string,string> form)
    {
        onConsole?.Invoke(API.Auth0RequestConsole + form[API.Auth0GrantType]);
        string   url    = authUrl + API.Auth0TokenPath;
        // The form is sent as a JSON body with the JSON content type.
        string   json   = JsonConvert.SerializeObject(form);
        string   nonce  = string.Empty;
        string   body   = string.Empty;
        // At most two posts. The second is made only when DPoP is on, the answer is a 400
        // mentioning the nonce, and the server sent a nonce header.
        for(int attempt = 0; attempt < 2; attempt++)
        {
            var headers = new Dictionary<string,string>();
            headers["Content-Type"] = API.Auth0Json;
            if(tokenAgent.Length > 0)  headers[API.Auth0UserAgent] = tokenAgent;
            // A fresh proof is built for each attempt, with a new GUID and timestamp, carrying the
            // nonce once the server has supplied one.
            if(useDPoP)                headers[API.Auth0DPoP]      = ProofFor(API.Auth0PostMethod, url, nonce);

            body            = http.postString(url, json, headers, API.Auth0Json);
            if(!useDPoP || http.Status != 400 || !body.Contains(API.Auth0DpopNonce))
                break;

            nonce           = Header(http, API.Auth0DpopNonceHeader);
            if(nonce.Length == 0)
                break;
        }
        return body;
    }

    /// <summary>a response header off <paramref name="http"/>, or empty when it is not there</summary>
    private static string Header(SOLNOTECHttp http, string name)
    {
        IEnumerable<string> values;
        return http.Response != null && http.Response.Headers.TryGetValues(name, out values) ? values.FirstOrDefault() ?? string.Empty : string.Empty;
    }

    /// <summary>the signing key's public half as a JWK</summary>
    private string Jwk()
    {
        return API.Auth0JwkCurve + CPLLCP256.base64Url(dpopKey.x) + API.Auth0JwkX + CPLLCP256.base64Url(dpopKey.y) + API.Auth0JwkClose;
    }

    /// <summary>the key's JWK thumbprint, sent with the authorize request</summary>
    private string Thumbprint()
    {
        using(SHA256 sha = SHA256.Create())
            return CPLLCP256.base64Url(sha.ComputeHash(Encoding.UTF8.GetBytes(Jwk())));
    }

    /// <summary>
    /// Builds a DPoP proof for a request, signed with the key. A nonce Auth0 asked for is
    /// carried in it.
    /// </summary>
    private string ProofFor(string method, string url, string nonce)
    {
        onConsole?.Invoke(API.Auth0ProofConsole + method + API.Auth0Space + url + API.Auth0NonceConsole + nonce);
        // Unix time in whole seconds for the proof's issue time.
        long      seconds = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        string    headerJson = API.Auth0ProofHeader + Jwk() + API.Auth0ProofClose;
        string    payloadJson = string.Format(API.Auth0ProofPayload, Guid.NewGuid(), method, url, seconds)
        + (nonce.Length > 0 ? API.Auth0ProofNonceKey + nonce + API.Auth0ProofNonceClose : string.Empty)
        + API.Auth0ProofClose;
        string    signingInput = CPLLCP256.base64Url(Encoding.UTF8.GetBytes(headerJson)) + API.Auth0SignatureSplit + CPLLCP256.base64Url(Encoding.UTF8.GetBytes(payloadJson));
        // The signature covers the ASCII bytes of "header.payload", both base64url encoded.
        byte[]    signature = dpopKey.sign(Encoding.ASCII.GetBytes(signingInput));
        return signingInput + API.Auth0SignatureSplit + CPLLCP256.base64Url(signature);
    }

    /// <summary>random, url-safe string for PKCE verifiers and states</summary>
    private static string Random(int byteCount)
    {
        var bytes = new byte[byteCount];
        using(var random = new RNGCryptoServiceProvider())
            random.GetBytes(bytes);

        return CPLLCP256.base64Url(bytes);
    }

    /// <summary>builds an application/x-www-form-urlencoded body, escaping each value</summary>
    public static string form(params string[] pairs)
    {
        return SOLNOTECHttp.form(pairs);
    }

    /// <summary>reads a value out of the URL's query first, then out of the page body; decoded either way</summary>
    private static string FormValue(Uri uri, string body, string name)
    {
        Match match     = Regex.Match(uri?.Query ?? string.Empty, API.Auth0FormQueryStart + name + API.Auth0FormQuery);
        if(match.Success)
            return Uri.UnescapeDataString(match.Groups[1].Value);

        match           = Regex.Match(body ?? string.Empty, API.Auth0FormBodyStart + name + API.Auth0FormBody);
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : string.Empty;
    }

    private SOLNOTECHttp CreateHelper()
    {
        // Cookies are kept so the login pages' session carries across the page posts of one
        // sign-in.
        var http = new SOLNOTECHttp(useCookies: true, followRedirects: false)
        {
            onConsole = onConsole,
            onException = onException,
        };
        http.Link(authUrl, timeout, API.Auth0LinkType);
        if(pageAgent.Length > 0)  http.AddDefaultHeader(API.Auth0UserAgent, pageAgent);
        return http;
    }

    /// <summary>
    /// Posts a form back to a login page the way the page itself does, with the headers a
    /// browser sends along, and returns the answer.
    /// </summary>
    private string SignIn(SOLNOTECHttp http, Uri page, string body)
    {
        // Origin is scheme plus host of the page, and Referer is the page itself, as the page's
        // own form would send.
        var headers     = new Dictionary<string,string> { { API.Auth0OriginHeader,   page.Scheme + API.Auth0SchemeSeparator + page.Host }, { API.Auth0RefererPage, page.AbsoluteUri } };
        return http.postString(page.AbsoluteUri, body, headers, API.Auth0Form);
    }

    /// <summary>true, once reported and held off, when the request failed in a way that may pass</summary>
    private bool Transient(SOLNOTECHttp http, string where)
    {
        onConsole?.Invoke("[Auth0] Checking the answer " + where);
        if(!Retryable(http))
            return false;

        Report(http.Answered ? string.Format("Auth0 refused -- status {0} {1}", http.Status, where) : "Could not reach Auth0 " + where + " because of " + http.NoAnswerReason + API.Auth0FullStop);
        BackOff(http);
        return true;
    }

    /// <summary>
    /// Must be called with mutex already locked. Refuses further logins for refusedMinutes
    /// and reports the text; always false.
    /// </summary>
    private bool Fail(string text)
    {
        onConsole?.Invoke(API.Auth0FailConsole + text);
        refusedUntil    = Now() + refusedMinutes * 60.0;
        refusalAnnouncedAt = Now();
        holdUntil       = 0;
        backoffSeconds  = 0;
        failureHandled  = true;
        Report(text);
        if(onInvalidLogin != null)
            actions.Add(onInvalidLogin);

        return false;
    }

    private bool LoginWithPassword()
    {
        onConsole?.Invoke($"[Auth0] Signing in as ~{username}");

        double      now     = Now();
        if(now < refusedUntil)
        {
            onConsole?.Invoke($"[Auth0] Still refused -- ~{refusedUntil - now:0.0}s left");
            // While refused, onInvalidLogin is repeated at most once a minute.
            if(now - refusalAnnouncedAt >= 60)
            {
                refusalAnnouncedAt = now;

                if(onInvalidLogin != null)
                    actions.Add(onInvalidLogin);
            }
            return false;
        }
        else if(now < holdUntil)
        {
            onConsole?.Invoke($"[Auth0] Held off ~{holdUntil - now:0.0}s");
            return false;
        }

        // On failure the previous key is restored, so a kept refresh token stays paired with the
        // key it was issued for.
        CPLLCP256   dpopWas = dpopKey;
        failureHandled      = false;
        bool        done    = LoginWithBuiltInFlow();
        if(!done)
            dpopKey = dpopWas;

        // Failures not already reported, including exceptions, still get a back-off: 60 s first,
        // doubling after that.
        if(!done && !failureHandled)
            BackOff(null);

        return done;
    }

    /// <summary>
    /// Signs in through the Universal Login pages as a browser would, with PKCE, and trades
    /// the code it lands on for tokens.
    /// </summary>
    private bool LoginWithBuiltInFlow()
    {
        onConsole?.Invoke($"[Auth0] Logging in as effectively a browser: ~{username}");

        try
        {
            SetAccessToken(string.Empty);
            SetExpires(DateTime.MinValue);

            if(username.Length == 0 || password.Length == 0)
                return Fail(API.FailMissingLogin);

            if(useDPoP)
                dpopKey         = CPLLCP256.create();

            // PKCE S256: 32 random bytes give a 43-character verifier, and the challenge is
            // base64url(SHA-256(verifier)).
            string      verifier        = Random(32);
            string      challenge;
            using(SHA256 sha = SHA256.Create())
                challenge       = CPLLCP256.base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));

            using(SOLNOTECHttp http = CreateHelper())
            {
                var authorize   = new List<string> { API.Auth0Response, API.Auth0Code, API.Auth0Client, this.clientId,
                    API.Auth0Redirect, this.redirectUri, API.Auth0Audience, this.audience, API.Auth0Scope, this.scope,
                    API.CsrfToken, Random(32), API.Auth0CodeChallenge, challenge,   API.Auth0CodeChallengeMethod, API.Auth0CcSha256 };
                if(useDPoP)
                    authorize.AddRange(new[] { API.Auth0DpopKey, Thumbprint() });

                foreach(var extra in authorizeExtra)
                    authorize.AddRange(new[] { extra.Key, extra.Value });

                string result = http.getString($"{API.AuthorizeUrl}{form(authorize.ToArray())}", retries: 1);

                Uri            page = http.landed(ref result, 10);
                if(Transient(http, API.Auth0OpeningLogin))
                    return false;

                // The first page reached must be the username page. Anything else is reported
                // without refusing further logins.
                if(page == null || !page.AbsolutePath.Contains(API.Auth0UsernamePage))
                {
                    Report($"{API.Auth0NotFormFirst}{page?.AbsolutePath ?? API.Auth0NoPageText}{API.Auth0FullStop}");
                    return false;
                }

                // the login asks for the username on a page of its own first
                result          = SignIn(http, page, form(API.CsrfToken, FormValue(page, result, API.CsrfToken), API.Auth0Username, username, API.Auth0JsAvailable, API.Auth0True, API.Auth0WebAuthnAvailable, API.Auth0True, API.Auth0WebAuthnPlatformAvailable, API.Auth0False, API.Auth0IsBrave, API.Auth0True, API.Auth0Action, API.Auth0ActionDefault));

                page            = http.landed(ref result, 10);
                if(Transient(http, API.Auth0AfterUsername))
                    return false;

                if(page == null)
                {
                    Report(API.Auth0NoPage);
                    return false;
                }

                if(!page.AbsolutePath.Contains(API.Auth0PasswordPage))
                {
                    // Being sent back to the username page means the username was not accepted.
                    // That refuses logins for refusedMinutes.
                    if(page.AbsolutePath.Contains(API.Auth0UsernamePage))
                        return Fail(API.Auth0UsernameRefused);

                    Report($"{API.Auth0OpenedAfterUsername}{page.AbsolutePath}{API.Auth0FullStop}");
                    return false;
                }

                result          = SignIn(http, page, form(API.CsrfToken, FormValue(page, result, API.CsrfToken), API.Auth0Username, username, API.Auth0Password, password, API.Auth0Action, API.Auth0ActionDefault));
                page            = http.landed(ref result, 10);

                int hop         = 0;
                // Up to three intermediate continue pages are passed, and only while answers are
                // not retryable.
                while(hop < 3 && !Retryable(http) && (page?.AbsolutePath ?? string.Empty).Contains(API.Auth0ContinuePage))
                {
                    onConsole?.Invoke($"{API.Auth0ContinueConsole}{page.AbsolutePath}{API.Auth0FullStop}");
                    result      = SignIn(http, page, form(API.CsrfToken, FormValue(page, result, API.CsrfToken), API.Auth0Action, API.Auth0ActionDefault));
                    page        = http.landed(ref result, 10);
                    hop++;
                }

                if(Transient(http, API.Auth0AfterPassword))
                    return false;

                if(page == null)
                {
                    Report(API.Auth0PasswordNoPage);
                    return false;
                }

                string      landed  = page?.AbsolutePath ?? string.Empty;
                string      code    = FormValue(page, null, API.Auth0Code);
                // Landing on the authorize path instead of the redirect means the callback was not
                // accepted.
                if(landed.Contains(API.Auth0AuthorizePath))
                    return Fail(API.Auth0CallbackNotAllowed);

                // Being returned to the password page is a refused login. The message depends on
                // status 400 and the page text.
                if(landed.Contains(API.Auth0PasswordPage))
                    return Fail(http.Status != 400 || (result ?? String.Empty).Contains(API.Auth0WrongCredentialsText) ? API.Auth0CredentialsRefused : API.Auth0LoginRefused);

                if(landed.Contains(API.Auth0MfaCodePage))
                    return Fail($"{API.Auth0MfaRequired}{landed}{API.Auth0MfaSuffix}");

                if(code.Length == 0)
                {
                    Report($"{API.Auth0NoAuthCode}{landed}{API.Auth0FullStop}");
                    return false;
                }

                var         login   = new Dictionary<string,string> { { API.Auth0GrantType, API.Auth0GtCode }, { API.Auth0Client, this.clientId }, { API.Auth0Code, code }, { API.Auth0CodeVerifier, verifier }, { API.Auth0Redirect, this.redirectUri } };
                var         was     = refreshToken;
                bool        trusted = false;
                string      body    = string.Empty;
                try
                {
                    // Cleared so a refresh token is taken only from this response. On failure the
                    // previous one is put back.
                    refreshToken    = String.Empty;
                    body            = Request(http, login);
                    trusted         = TakeToken(body);
                }
                finally
                {
                    if(!trusted)
                        refreshToken = was;
                }

                if(trusted)
                    return true;

                // A failed code exchange always backs off, whatever the status.
                BackOff(http);
                Report(API.Auth0ExchangeRefused + (http.Answered ? string.Format("status {0}", http.Status) : http.NoAnswerReason) + API.FailDash + body);
            }
        }
        catch(Exception ex)
        {
            // Exceptions leave failureHandled false, so LoginWithPassword backs off afterwards.
            onException?.Invoke("[Auth0] Login", ex);
        }

        return false;
    }
}

/// <summary>
/// Token endpoint response. expires_in is nullable so a missing field falls back to 3600 in
/// TakeToken.
/// </summary>
public class SOLNOTECAuth0Token
{
    [JsonProperty("access_token")]
    public string access_token      { get; set; }

    [JsonProperty("refresh_token")]
    public string refresh_token     { get; set; }

    [JsonProperty("expires_in")]
    public int?     expires_in  { get; set; }

    [JsonProperty("token_type")]
    public string token_type    { get; set; }
}
}
