using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support {

  /// <summary>
  /// Signs a user into an Azure AD B2C tenant by driving its sign-in pages through the
  /// authorization-code and PKCE flow, then keeps the token fresh with the refresh token. All state
  /// is guarded by sync. Callbacks are queued in pending and fired only after sync is released.
  /// </summary>
  public class SOLNOTECAzureB2C : IDisposable {
    public const string cForm = "application/x-www-form-urlencoded";

    //Public callbacks; deferred ones fire on the calling thread, outside the lock.
    public Action<string> onConsole;               //trace
    public Action<string, Exception> onException;  //a thrown exception, with context
    public Action<string> onError;                 //a failure to obtain a token
    public Action onInvalidLogin;                  //the credentials were rejected
    public Action<string> onToken;                 //a new refresh token arrived (persist it)

    private readonly string tenantHost; //B2C tenant host
    private readonly string authorizeEndpoint, tokenEndpoint, appId, returnUri, requestedScope;

    private readonly object sync = new object();
    private string userName = string.Empty;
    private string userPassword = string.Empty;
    /// <summary>
    /// Multiplied by 60 when a refusal is recorded, so the default of 15 gives a 900-second window.
    /// </summary>
    public int refusedMinutes = 15;   //quiet period after rejected credentials
    private string currentRefresh = string.Empty;           //the refresh token
    private JObject tokenClaims = new JObject(); //token claims
    /// <summary>
    /// These deadlines are in seconds of the process-wide stopwatch, not wall-clock time, so
    /// changes to the system clock do not move them. Zero always lies in the past.
    /// </summary>
    private double refusedUntil;      //refusal quiet-period deadline
    private double lastInvalidLogin;      //last "invalid login" callback time
    private double backoffUntil;      //transient-failure back-off deadline
    private int backoffSeconds;    //current transient-failure back-off
    private bool failureRecorded;      //a failure was recorded during this attempt
    private double streakStart;       //when the current refresh-failure streak began
    private double tokenLifetime;         //lifetime of the current token
    private int streakCount;   //refresh failures seen in this streak
    private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    private List<Action> pending = new List<Action>(); //deferred callbacks, fired outside the lock
    private string agent = "Crestron";
    private int requestTimeout = 20;  //seconds per HTTP call
    private string accessTokenValue = string.Empty;
    private string idTokenValue = string.Empty;
    private DateTime expiresValue = DateTime.MinValue;
    private string tokenValue = string.Empty;

    public SOLNOTECAzureB2C(string host, string tenant, string policy, string clientId, string redirectUri, string scope) {
      tenantHost = host;
      authorizeEndpoint = "https://" + host + "/" + tenant + "/" + policy + "/oauth2/v2.0/authorize";
      tokenEndpoint = "https://" + host + "/" + tenant + "/" + policy + "/oauth2/v2.0/token";
      appId = clientId;
      returnUri = redirectUri;
      requestedScope = scope;
    } //ctor

    //User-agent sent with every request.
    public string pageAgent { get { return agent; } set { agent = value; } }

    //Seconds each HTTP call waits.
    public int timeout { get { return requestTimeout; } set { requestTimeout = value; } }

    public string accessToken { get { return accessTokenValue; } private set { accessTokenValue = value; } }
    public string idToken { get { return idTokenValue; } private set { idTokenValue = value; } }
    public DateTime expires { get { return expiresValue; } private set { expiresValue = value; } }
    public string token { get { return tokenValue; } private set { tokenValue = value; } }

    //True while the quiet period after rejected credentials lasts.
    public bool isRefused { get { return elapsed() < refusedUntil; } }

    public void Dispose() {
      onConsole?.Invoke("dispose");
      accessToken = string.Empty;
      idToken = string.Empty;
    } //dispose

    //Provide credentials and whatever refresh token was saved from a previous run.  Clears any
    //refusal and drops the cached tokens, so the next access() tries the refresh token first.
    public void Link(string username, string password, string saved = "") {
      onConsole?.Invoke("link '" + (username ?? string.Empty) + "', saved " + !string.IsNullOrEmpty(saved));
      lock (sync) {
        resetRefusal();
        userName = (username ?? string.Empty).Trim();
        userPassword = password ?? string.Empty;
        currentRefresh = (saved ?? string.Empty).Trim();
        // token tracks the refresh token last handed out. Seeding it with the saved value means
        // onToken fires only when the server returns a different one.
        token = currentRefresh;
        accessToken = string.Empty;
        idToken = string.Empty;
        expires = DateTime.MinValue; //nothing to present yet: the next access() tries the refresh token
      } //lock
    } //link

    //A valid token when one can be had, else empty.  Callbacks are deferred until the lock is released.
    public string access() {
      onConsole?.Invoke("access");
      string result;
      List<Action> todo;
      // The pending list is swapped out under the lock. Callbacks queued after this go to the next
      // batch, and these handlers run without holding sync.
      lock (sync) {
        result = accessLocked();
        todo = pending;
        pending = new List<Action>();
      } //lock
      invokeAll(todo);
      return result;
    } //access

    private string accessLocked() {
      onConsole?.Invoke("access locked");
      // current() is empty until a token has been accepted, and isWarm() rejects any token whose
      // expiry was reset to DateTime.MinValue.
      if (current().Length > 0 && isWarm()) { return current(); } //serve the cached token while it has not expired

      if (currentRefresh.Length > 0) {
        // refresh() runs on every call while a refresh token is kept. A non-retryable failure
        // clears currentRefresh, so control falls through to the credential sign-in below.
        if (refresh()) { return current(); } //exercise the current refresh token first
        // After a retryable failure the refresh token is kept and this returns empty. The call
        // falls through to a credential sign-in only when retestDue() allows it.
        if (currentRefresh.Length > 0 && !retestDue()) { return string.Empty; } //a kept refresh token that failed is only re-tested on a cadence
      }                      //else sign in with the credentials
      if (!signIn()) { return string.Empty; } //either no account is known or the sign-in failed
      return current();
    } //locked get

    //Let the next attempt start immediately.
    public void clearRefusal() {
      onConsole?.Invoke("clear refusal");
      lock (sync) {
        resetRefusal();
      } //lock
    } //clearRefusal

    private void resetRefusal() {   //a calm, fresh start
      onConsole?.Invoke("clear refusal locked");
      refusedUntil = 0;
      lastInvalidLogin = 0;
      backoffUntil = 0;
      backoffSeconds = 0;
      streakStart = 0;
      streakCount = 0;
    } //resetRefusal

    private static double elapsed() { //seconds since process start
      return clock.Elapsed.TotalSeconds;
    } //now

    private bool isWarm() { //the cached token is servable
      double left = (expires - DateTime.UtcNow).TotalSeconds;
      // This also rejects a token with more time left than it was issued with, which happens when
      // the wall clock moves backwards. tokenLifetime starts at 0, so nothing is warm before the
      // first acceptTokens.
      return left > 0 && left <= tokenLifetime + 5; //5 s leeway above the lifetime
    } //warm

    private bool retestDue() { //failed refreshes only re-test once the streak is long enough
      double n = elapsed();
      // Every failed refresh counts toward the streak. Example: five failures within two minutes
      // still return false until 900 s have passed since the first; the first call after that
      // returns true and starts a new streak.
      if (streakCount == 0) { streakStart = n; }
      streakCount++;
      onConsole?.Invoke("cleared streak " + streakCount + " over " + (n - streakStart) + " seconds");
      if (streakCount < 5 || n - streakStart < 900) { return false; } //at least 5 attempts over 15 minutes
      streakCount = 0;
      return true;
    } //clear

    private void backOff(SOLNOTECHttp http) { //record a transient failure and back off
      onConsole?.Invoke("failed");
      // Example sequence for repeated plain failures: 60, 120, 240, 480 s, then 900 s from then
      // on. A 429 answer jumps straight to at least 300 s.
      int delay = http != null && http.Answered && http.Status == 429 ? 5 * 60 : 60; //rate limited waits longer
      backoffSeconds = backoffSeconds <= 0 ? delay : Math.Min(15 * 60, Math.Max(delay, backoffSeconds * 2)); //doubles each time; hard cap 15m
      backoffUntil = elapsed() + backoffSeconds;
      // Tells signIn() that this attempt already recorded a back-off, so it does not add a second
      // one.
      failureRecorded = true;
      onConsole?.Invoke("failed, back off for " + backoffSeconds + " seconds");
    } //backOff

    private void invokeAll(List<Action> todo) { //fire deferred callbacks - always called outside the lock
      onConsole?.Invoke("callbacks " + todo.Count + " invoking");
      foreach (Action callback in todo) {
        try {
          callback();
        }
        catch (Exception e) {
          // A failing handler is reported and does not stop the remaining callbacks from running.
          onException?.Invoke("error in callback", e);
        } //catch
      } //each callback
    } //invoke

    private void deferError(string message) { //record a failure - reported once the lock is released
      onConsole?.Invoke("error deferred: " + message);
      Action<string> handler = onError;
      // The handler is captured now. If onError is null at this point, the message is dropped even
      // if a handler is set later.
      if (handler != null) { pending.Add(() => handler(message)); }
    } //error

    //Drop the cached token's expiry so the next access() goes back to the identity server.
    public void invalidate() {
      onConsole?.Invoke("invalidate");
      lock (sync) {
        // Only the expiry is cleared. The refresh token is kept, so the next access() starts with
        // refresh().
        expires = DateTime.MinValue;
      } //lock
    } //invalidate

    //A top-level claim of the current token as text ("" when missing).
    public string claim(string name) {
      lock (sync) {
        JToken token = tokenClaims[name];
        return token == null || token.Type == JTokenType.Null ? string.Empty : token.ToString();
      } //lock
    } //claim

    private string current() { //the access token when held, else the id_token (callers already hold the lock)
      return accessToken.Length > 0 ? accessToken : idToken;
    } //current
    private void abandonToken() { //abandon the current refresh token (callers already hold the lock)
      onConsole?.Invoke("abandon token");
      currentRefresh = string.Empty;
      accessToken = string.Empty;
      idToken = string.Empty;
      expires = DateTime.MinValue;
    } //abandonToken

    private bool acceptTokens(string payload) { //pull the tokens and the refresh token out of a token response
      onConsole?.Invoke("tokens");
      JObject o = null;
      try { o = JObject.Parse(payload ?? string.Empty); }
      catch { }
      string accessValue = (string) o?["access_token"] ?? string.Empty;
      string id = (string) o?["id_token"] ?? string.Empty;
      // Past this check o is never null, because a failed parse leaves both values empty.
      if (accessValue.Length == 0 && id.Length == 0) { return false; }
      idToken = id;
      accessToken = accessValue;
      // The refresh-failure streak is cleared too, so a later refresh failure starts a fresh
      // count.
      backoffUntil = 0; backoffSeconds = 0; streakCount = 0; //a good answer ends any back-off streak
      tokenClaims = claims(accessValue.Length > 0 ? accessValue : id);
      long exp = (long?) tokenClaims["exp"] ?? 0;
      int seconds = (int?) o["expires_in"] ?? (int?) o["refresh_token_expires_in"] ?? 3600;
      // Expiry comes from the exp claim when the token decodes as a JWT, and from the response
      // otherwise; either way it is set a minute early. Example: no exp claim and expires_in 3600
      // give 3540 s; expires_in 30 is raised to 60 s.
      expires = exp > 0 ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(exp - 60) : DateTime.UtcNow.AddSeconds(System.Math.Max(60, seconds - 60)); //a minute early
      tokenLifetime = System.Math.Max(0, (expires - DateTime.UtcNow).TotalSeconds); //its lifetime
      string rotated = (string) o["refresh_token"] ?? string.Empty;
      // A response without a refresh_token keeps the previous one.
      if (rotated.Length > 0) { currentRefresh = rotated; }
      if (currentRefresh != token) {
        token = currentRefresh;
        string delivered = token;
        Action<string> handler = onToken;
        // delivered is copied so the deferred call reports this rotation even if token changes
        // again before the call runs.
        if (handler != null) { pending.Add(() => handler(delivered)); } //let the caller persist it - deferred
      } //rotation
      return true;
    } //accept

    //The claims of a JWT (the middle segment, decoded).
    public static JObject claims(string jwt) {
      try {
        string[] segments = (jwt ?? string.Empty).Split('.');
        if (segments.Length < 2) { return new JObject(); }
        string b64 = segments[1].Replace('-', '+').Replace('_', '/');
        // Base64url drops padding, so it is restored here. Example: a segment of 22 characters
        // gets "==", and one of 24 characters gets none.
        b64 += new string('=', (4 - b64.Length % 4) % 4); //base64url padding
        return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
      }
      catch {
        return new JObject(); //not a JWT: claims simply are not available
      } //catch
    } //claims

    private bool refresh() { //present the refresh token to the token endpoint (lock held)
      onConsole?.Invoke("refresh");
      using (SOLNOTECHttp http = newClient()) {
        string answer = http.postString(tokenEndpoint, form("grant_type", "refresh_token", "client_id", appId, "refresh_token", currentRefresh, "scope", requestedScope), null, cForm);
        if (acceptTokens(answer)) { return true; }
        int status = http.Status;
        // Retryable failures keep the refresh token and record no back-off. Any other outcome,
        // including an answer with no usable token, abandons it.
        if (SOLNOTECAuth0.Retryable(http)) { deferError("Network error: could not reach B2C: " + (http.Answered ? "HTTP " + status : http.NoAnswerReason)); }
        else {
          onConsole?.Invoke("TE refresh " + status);
          abandonToken(); //refused: abandon it so the next attempt signs in
        } //else refresh refused
      } //block
      return false;
    } //refresh

    private static string randomUrl(int n) { //n cryptographically random bytes, base64url encoded
      byte[] bytes = new byte[n];
      using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) { rng.GetBytes(bytes); }
      return CPLLCP256.base64Url(bytes);
    } //randomUrl

    public static string form(params string[] pairs) { //"k1","v1","k2","v2" -> a form-encoded body
      return SOLNOTECAuth0.form(pairs);
    } //form

    private SOLNOTECHttp newClient() { //a client for the tenant's pages and token endpoint
      // Cookies are kept across the page requests, and redirects are not followed, so the
      // confirmation step's redirect can be read from Location instead of being fetched.
      SOLNOTECHttp http = new SOLNOTECHttp(true, false);
      http.onConsole = onConsole;
      http.onException = onException;
      http.Link("https://" + tenantHost + "/", timeout, "*/*");
      if (pageAgent.Length > 0) { http.AddDefaultHeader("User-Agent", pageAgent); }
      return http;
    } //client

    private bool refused(string msg) { //the credentials were rejected - no rapid retries
      onConsole?.Invoke("invalid login · " + msg);
      // Both isRefused and signIn() read this deadline.
      refusedUntil = elapsed() + refusedMinutes * 60; //no retry within the window
      lastInvalidLogin = elapsed(); //starts the callback cadence
      // Clearing the back-off leaves the refusal window as the only wait.
      backoffUntil = 0; //transient trouble, if any, is moot now
      backoffSeconds = 0;
      failureRecorded = true;
      deferError(msg);
      Action handler = onInvalidLogin;
      if (handler != null) { pending.Add(handler); }
      return false;
    } //refused

    private bool transient(SOLNOTECHttp http, string what) { //transient network failure / 5xx (true when there WAS one, after recording it)
      onConsole?.Invoke("transient · " + what);
      // Returns false without recording anything when the failure is not retryable, leaving the
      // caller to inspect the answer.
      if (!SOLNOTECAuth0.Retryable(http)) { return false; }
      deferError(http.Answered ? "HTTP " + http.Status + " · " + what + ": B2C is having difficulty responding"
                        : "Network error: " + what + " (" + http.NoAnswerReason + ")");
      backOff(http);
      return true;
    } //transient

    private static JObject pageSettings(string html) { //the page settings are embedded as 'var SETTINGS = {...};'
      Match match = Regex.Match(html ?? string.Empty, @"var\s+SETTINGS\s*=\s*");
      if (!match.Success) { return null; }
      // Counts braces from the first character after "=", skipping those inside double-quoted
      // strings, and parses up to the matching closing brace. Single-quoted strings are not
      // tracked.
      int start = match.Index + match.Length;
      int depth = 0;
      bool text = false;
      for (int index = start; index < html.Length; index++) {
        char c = html[index];
        if (text) {
          if (c == '\\') { index++; } //escaped character (an escaped quote does not end the text)
          else if (c == '"') { text = false; }
        } //text
        else if (c == '"') { text = true; }
        else if (c == '{') { depth++; }
        else if (c == '}' && --depth == 0) {
          try { return JObject.Parse(html.Substring(start, index - start + 1)); }
          catch { return null; }
        } //end of object
      } //each character
      return null;
    } //settings

    private bool signIn() { //obtain fresh tokens with username + password (caller holds the lock)
      onConsole?.Invoke("email " + userName);
      double now = elapsed();
      if (now < refusedUntil) { //credentials already rejected - no retry until the window passes
        onConsole?.Invoke("locked for " + (refusedUntil - now) + " seconds");
        // During the window, onInvalidLogin repeats at most once every 60 s, however often
        // access() is called.
        if (now - lastInvalidLogin >= 60) {
          lastInvalidLogin = now;
          Action handler = onInvalidLogin;
          if (handler != null) { pending.Add(handler); }
        } //repeat once a minute
        return false;
      } //refused
      if (now < backoffUntil) { //back-off after a transient failure
        onConsole?.Invoke("transient back-off for " + (backoffUntil - now) + " seconds");
        return false;
      } //back-off
      // deferError alone does not set failureRecorded. Paths that only report an error (missing
      // page settings, a rejected page, a state mismatch, an exception) therefore still get the
      // 60-second back-off through backOff(null).
      failureRecorded = false;
      bool ok = signInLocked();
      if (!ok && !failureRecorded) { backOff(null); } //a failure nothing else recorded still backs off
      return ok;
    } //signIn

    private bool signInLocked() { //the authorization-code + PKCE flow against the tenant's sign-in pages (caller holds the lock)
      onConsole?.Invoke("sign in as " + userName);
      try {
        // Cleared up front so that any failed sign-in leaves nothing to serve. current() stays
        // empty until acceptTokens succeeds.
        accessToken = string.Empty;
        idToken = string.Empty;
        expires = DateTime.MinValue;

        // Missing credentials are treated as a refusal, so retries wait out the window. Link()
        // clears the refusal when new credentials arrive.
        if (userName.Length == 0 || userPassword.Length == 0) { return refused("No account is known: set the email and password"); }
        string verifier = randomUrl(64);
        string state = randomUrl(32);
        string challenge;
        // The S256 challenge sent here must match the verifier presented at the code exchange
        // below.
        using (SHA256 sha = SHA256.Create()) { challenge = CPLLCP256.base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))); } //S256 challenge
        using (SOLNOTECHttp http = newClient()) {
          string authorizeUri = authorizeEndpoint + "?" + form("client_id", appId, "response_type", "code",
            "redirect_uri", returnUri, "scope", requestedScope, "state", state, "code_challenge", challenge,
            "code_challenge_method", "S256", "response_mode", "query");
          string page = http.getString(authorizeUri, 1);
          if (transient(http, "could not reach B2C")) { return false; }
          JObject settings = pageSettings(page);
          string csrf = (string) settings?["csrf"] ?? string.Empty;
          string tx = (string) settings?["transId"] ?? string.Empty;
          string policy = (string) settings?["hosts"]?["policy"] ?? string.Empty;
          string idp = (string) settings?["hosts"]?["b2cAuth"] ?? string.Empty;
          string api = (string) settings?["api"] ?? string.Empty;
          // All five settings are needed for the SelfAsserted post and the confirmation request
          // that follow.
          if (csrf.Length == 0 || tx.Length == 0 || policy.Length == 0 || idp.Length == 0 || api.Length == 0) {
            deferError("Sign-in unavailable (HTTP " + http.Status + "): the account page did not respond as expected");
            return false;
          } //settings not found
          // An '=' the tenant already encoded would be encoded a second time; this undoes that.
          // Example: "ab%3D" escapes to "ab%253D" and is turned back into "ab%3D".
          string txParam = Uri.EscapeDataString(tx).Replace("%253D", "%3D");
          Dictionary<string, string> headers = new Dictionary<string, string> {
            { "X-CSRF-TOKEN", csrf }, { "X-Requested-With", "XMLHttpRequest" }, { "Accept", "application/json" },
            { "X-TARGET-ORIGIN", "https://" + tenantHost }, { "Referer", authorizeUri } };
          string body = http.postString("https://" + tenantHost + policy + "SelfAsserted?tx=" + txParam + "&p=" + idp, form("request_type", "RESPONSE", "signInName", userName, "password", userPassword), headers, cForm);
          if (transient(http, "could not reach B2C")) { return false; }
          int status = http.Status;
          string bodycode = string.Empty;
          try { bodycode = (string) JObject.Parse(body ?? string.Empty)["status"] ?? string.Empty; } catch { }
          // A 400, either as the HTTP status or as the status field of the JSON body, counts as
          // wrong credentials.
          if (status == 400 || bodycode == "400") { return refused("Login failed · invalid account or password"); } //wrong credentials
          // Success needs both an HTTP 200 and a body status of "200".
          if (status != 200 || bodycode != "200") {
            deferError("A page rejected sign-in (code " + status + "): " + body);
            return false;
          } //page rejected
          // The answer is expected to be a redirect to the return URI, carrying code and state in
          // its query.
          http.getString("https://" + tenantHost + policy + "api/" + api + "/confirmed?rememberMe=false&csrf_token=" + Uri.EscapeDataString(csrf) + "&tx=" + txParam + "&p=" + idp, 1);
          if (transient(http, "could not reach B2C")) { return false; }
          Uri location = http.Location;
          if (location == null) {
            // A 200 with no redirect is treated as a refusal of this account, not as a transient
            // fault.
            if (http.Status == 200) { return refused("That account is not registered to sign in to this tenant"); }
            deferError("The sign-in confirmation page did not respond as expected (HTTP " + http.Status + ")");
            return false;
          } //no redirect
          string query = location.Query;
          string code = Regex.Match(query, @"[?&]code=([^&]+)").Groups[1].Value;
          string returnedState = Regex.Match(query, @"[?&]state=([^&]+)").Groups[1].Value;
          if (code.Length == 0) {
            string error = Regex.Match(query, @"[?&]error=([^&]+)").Groups[1].Value;
            string desc = Regex.Match(query, @"[?&]error_description=([^&]+)").Groups[1].Value;
            if (error == "access_denied" || error == "unauthorized_client") { //policy refusals
              deferError("The tenant refused that action (" + error + "): " + desc + "; recovery may require the policy to be corrected");
              // Policy refusals back off instead of starting the refusal window, so they are
              // retried once the back-off has passed.
              backOff(http);
              return false;
            } //refusal
            return refused("Tenant returned no sign-in code (" + desc + ")");
          } //no code
          // state is compared after unescaping, so a percent-encoded copy of the value sent still
          // matches.
          if (Uri.UnescapeDataString(returnedState) != state) {
            deferError("Sign-in did not complete: state mismatch");
            return false;
          } //state

          // Makes at most three posts. The loop repeats only when Retryable judges the failure
          // retryable; any other HTTP answer ends it.
          for (int attempt = 0; attempt < 3; attempt++) { //only a transport failure earns a retry
            body = http.postString(tokenEndpoint,
              form("grant_type", "authorization_code", "client_id", appId, "code", Uri.UnescapeDataString(code),
                "redirect_uri", returnUri, "code_verifier", verifier), null, cForm);
            if (acceptTokens(body)) { return true; }
            if (!SOLNOTECAuth0.Retryable(http)) { break; } //an HTTP response (any status) is conclusive
          } //attempt
          // Reached after a conclusive failure or after three retryable failures.
          backOff(http);
          deferError("Sign-in completed, but the code exchange failed " + (http.Answered ? "(HTTP " + http.Status + ")" : http.NoAnswerReason) + ": " + body);
        } //http
      }
      catch (Exception e) {
        onException?.Invoke("Error during sign-in", e);
      } //catch
      return false;
    } //link locked execution
  }

}
