/*
 * Exercises the cloud sign-in classes for Auth0, Azure B2C and Cognito, AWS request signing and a
 * P-256 key class through their public calls, against local HTTPS servers that simulate each
 * service. The constructor makes a self-signed certificate and trusts it, and Dispose puts back
 * the default proxy, closes the server and removes the certificate. Each network test calls Serve
 * once with its service's handler before building a client, because clients take the server's root
 * or port. Two shared helpers check the common outcomes: one password sign-in followed by a
 * renewal, and a wrong password that is refused and not tried again.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CloudSignIn;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    ///     The cloud sign-in and signing classes through their public calls, against the stand-ins of stubs/CloudSignIn on
    ///     127.0.0.1 over HTTPS with a certificate made here. Cognito and Lambda have fixed amazonaws.com hosts: they are
    ///     reached through the stand-in's CONNECT proxy, set as the process's default proxy for the test.
    /// </summary>
    public class CloudTests : IDisposable
    {
        /// <summary>
        /// Redirect URI given to the Auth0 and B2C clients; the reserved .invalid domain cannot
        /// name a real host.
        /// </summary>
        const string Callback = "https://driver.invalid/callback";
        /// <summary>
        /// Captured at construction, before any test changes it, so Dispose can restore the
        /// process-wide default proxy that proxied tests replace.
        /// </summary>
        readonly IWebProxy proxyWas = HttpClient.DefaultProxy;
        readonly X509Certificate2 certificate;
        /// <summary>
        /// Stays null in the test that serves nothing, which is why Dispose disposes it with a null
        /// check.
        /// </summary>
        HttpsStandIn server;

        public CloudTests()
        {
            // The loopback IP covers direct connections to 127.0.0.1. The wildcard covers
            // one-label hosts such as lambda.eu-west-2.amazonaws.com, which proxied requests still
            // name.
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("*.eu-west-2.amazonaws.com");
            using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
                request.CertificateExtensions.Add(names.Build());
                // Valid from a day ago to a day ahead, so small clock differences do not make it
                // not yet valid, and it lapses soon if Dispose never removes it.
                certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            }
            // SOLNOTECHttp accepts only certificates that validate: this one is trusted while the test runs
            Trusted(store => store.Add(certificate));
        }

        public void Dispose()
        {
            HttpClient.DefaultProxy = proxyWas;
            server?.Dispose();
            // Removal undoes the trust added in the constructor.
            Trusted(store => store.Remove(certificate));
            certificate.Dispose();
        }

        /// <summary>
        /// Opens the current user's root store read-write for one change; the using closes it
        /// afterwards.
        /// </summary>
        static void Trusted(Action<X509Store> change)
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                change(store);
            }
        }

        /// <summary>
        /// asProxy is for clients with fixed amazonaws.com hosts: the server becomes the
        /// process-wide default proxy, which Dispose resets.
        /// </summary>
        void Serve(Func<Request, Response> handler, bool asProxy = false)
        {
            server = new HttpsStandIn(certificate, handler);
            if (asProxy) HttpClient.DefaultProxy = server.Proxy;
        }

        /// <summary>Signs in, then renews after invalidate(): another token, and still a single password sign-in.</summary>
        static void SignsInAndRenews(Func<string> access, Action invalidate, Func<int> signIns)
        {
            string first = access();
            Assert.NotEqual("", first);
            invalidate();
            string renewed = access();
            Assert.NotEqual("", renewed);
            // An empty string means no token. A changed token together with a single sign-in shows
            // that renewal used the refresh path and did not send the password again.
            Assert.NotEqual(first, renewed);
            Assert.Equal(1, signIns());
        }

        /// <summary>A wrong password: no token, onInvalidLogin once, refused, and the next call sends no password again.</summary>
        static void RefusesAndTriesNoMore(Func<string> access, Func<int> invalid, Func<bool> refused, Func<int> passwordTries)
        {
            Assert.Equal("", access());
            // Counted after the first refused call, so the second call must add no password
            // attempt at all.
            int tries = passwordTries();
            Assert.Equal("", access());
            Assert.Equal(tries, passwordTries());
            Assert.Equal(1, invalid());
            Assert.True(refused());
        }

        [Fact]
        public void Auth0SignsInThroughTheLoginPagesRenewsByRefreshTokenAndRefusesAWrongPassword()
        {
            var tenant = new Auth0Tenant("driver", "ann@example.com", "s3cret");
            Serve(tenant.Handle);
            string saved = null;
            int invalid = 0;
            // onToken receives each issued token, and the check after renewal compares it with the
            // client's current token.
            using var auth0 = new SOLNOTECAuth0(server.Root, "driver", Callback, "https://api.example", "openid offline_access") { onToken = t => saved = t, onInvalidLogin = () => invalid++ };
            auth0.Link("ann@example.com", "s3cret");
            SignsInAndRenews(auth0.access, auth0.invalidate, () => tenant.signIns);
            Assert.Equal(auth0.token, saved);

            // Linking the same client again with a bad password; refusal is measured by the
            // tenant's password posts.
            auth0.Link("ann@example.com", "wrong");
            RefusesAndTriesNoMore(auth0.access, () => invalid, () => auth0.isRefused, () => tenant.passwordPosts);
        }

        [Fact]
        public void Auth0WithDPoPSignsInWithProofsAfterTheNonceAndRenewsWithTheSavedKey()
        {
            var tenant = new Auth0Tenant("driver", "ann@example.com", "s3cret");
            Serve(tenant.Handle);
            using var auth0 = new SOLNOTECAuth0(server.Root, "driver", Callback, "https://api.example", "openid offline_access") { useDPoP = true };
            auth0.Link("ann@example.com", "s3cret");
            Assert.NotEqual("", auth0.access());
            string saved = auth0.token;
            // With DPoP the saved token holds parts joined by '|'. Handing it to a new client lets
            // that client renew without a password, so signIns stays at 1 and the new token
            // differs.
            Assert.Contains("|", saved);

            using var restarted = new SOLNOTECAuth0(server.Root, "driver", Callback, "https://api.example", "openid offline_access") { useDPoP = true };
            restarted.Link("ann@example.com", "s3cret", saved);
            Assert.NotEqual("", restarted.access());
            Assert.Equal(1, tenant.signIns);
            Assert.NotEqual(saved, restarted.token);
        }

        [Fact]
        public void AzureB2CSignsInRenewsByRefreshTokenReadsClaimsAndRefusesAWrongPassword()
        {
            var tenant = new AzureB2CTenant("contoso.onmicrosoft.com", "B2C_1_signin", "driver", "ann@example.com", "s3cret");
            Serve(tenant.Handle);
            int invalid = 0;
            // B2C takes host:port rather than a root URL, so it is built from the server's port.
            using var b2c = new SOLNOTECAzureB2C("127.0.0.1:" + server.Port, "contoso.onmicrosoft.com", "B2C_1_signin", "driver", Callback, "openid offline_access") { onInvalidLogin = () => invalid++ };
            b2c.Link("ann@example.com", "s3cret");
            SignsInAndRenews(b2c.access, b2c.invalidate, () => tenant.signIns);
            Assert.Equal("ann@example.com", b2c.claim("name"));

            b2c.Link("ann@example.com", "wrong");
            RefusesAndTriesNoMore(b2c.access, () => invalid, () => b2c.isRefused, () => tenant.passwordPosts);
        }

        [Fact]
        public void CognitoSignsInBySrpRenewsByRefreshTokenGivesAwsKeysAndDoesNotRetryAWrongPassword()
        {
            var cognito = new CognitoService("eu-west-2", "eu-west-2_Pool1", "driver", "eu-west-2:pool", "ann@example.com", "s3cret");
            Serve(cognito.Handle, asProxy: true);
            int invalid = 0;
            using var client = new SOLNOTECCognito("eu-west-2", "eu-west-2_Pool1", "driver") { onInvalidLogin = () => invalid++ };
            client.Link("ann@example.com", "s3cret");
            // Cognito signs in by SRP; srpStarts serves as the password-try count in the refusal
            // check below.
            SignsInAndRenews(client.idToken, client.invalidate, () => cognito.signIns);
            SOLNOTECAwsKeys keys = client.keys("eu-west-2:pool");
            Assert.StartsWith("ASIA", keys.AccessKey);
            Assert.NotEmpty(keys.SecretKey);
            Assert.NotEmpty(keys.SessionToken);
            // The keys should expire about an hour after issue; the 59 to 61 minute window allows
            // for test timing.
            Assert.InRange(keys.Expires, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
            // Asked twice, an unknown identity pool gives null both times, and the known pool
            // still gives temporary keys (the ASIA prefix) afterwards.
            Assert.Null(client.keys("eu-west-2:other"));
            Assert.Null(client.keys("eu-west-2:other"));
            Assert.StartsWith("ASIA", client.keys("eu-west-2:pool").AccessKey);

            client.Link("ann@example.com", "wrong");
            RefusesAndTriesNoMore(client.idToken, () => invalid, () => client.refused, () => cognito.srpStarts);
        }

        [Fact]
        public void AwsInvokesLambdaAndSignsAGetWithAQueryThatSigV4AcceptsWhileWrongKeysGet403()
        {
            var lambda = new LambdaService("eu-west-2");
            // One long-term key and one temporary key with a session token; the service accepts
            // only requests signed with a registered secret.
            lambda.AddKey("AKIDEXAMPLE", "secret-key");
            lambda.AddKey("ASIAEXAMPLE", "temporary-secret", "session-token");
            Serve(lambda.Handle, asProxy: true);
            using var aws = new SOLNOTECAws();
            JObject answer = JObject.Parse(aws.invokeLambda("eu-west-2", "door-report", "{\"door\":1,\"state\":\"open\"}", "AKIDEXAMPLE", "secret-key"));
            Assert.True(aws.Succeeded);
            Assert.Equal(200, aws.Status);
            Assert.Equal("door-report", (string)answer["function"]);
            Assert.Equal("open", (string)answer["event"]["state"]);

            var keys = new SOLNOTECAwsKeys { AccessKey = "ASIAEXAMPLE", SecretKey = "temporary-secret", SessionToken = "session-token" };
            // The signed path carries the query Qualifier=7, and the service answers Version 7
            // only if the signature over it checks out.
            string configuration = aws.getSigned("lambda.eu-west-2.amazonaws.com", "/2015-03-31/functions/door-report/configuration?Qualifier=7", "lambda", "eu-west-2", keys);
            Assert.Equal("7", (string)JObject.Parse(configuration)["Version"]);

            // A wrong secret gives null, yet Answered stays true with status 403, which tells a
            // refused request apart from no answer.
            Assert.Null(aws.invokeLambda("eu-west-2", "door-report", "{}", "AKIDEXAMPLE", "wrong-secret"));
            Assert.True(aws.Answered);
            Assert.Equal(403, aws.Status);
            Assert.False(aws.Succeeded);
        }

        [Fact]
        public void P256SignaturesVerifyWithDotNetAndBackFromPrivateGivesTheSamePublicKeyAndAChangedMessageFails()
        {
            byte[] message = Encoding.UTF8.GetBytes("door 1 open"), changed = Encoding.UTF8.GetBytes("door 1 shut");
            CPLLCP256 key = CPLLCP256.create();
            byte[] signature = key.sign(message);
            // A key made by CPLLCP256 is checked by .NET from its x and y alone. VerifyData here
            // expects the 64-byte r||s form, so sign must produce that form.
            using (ECDsa dotnet = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = key.x, Y = key.y } }))
            {
                Assert.True(dotnet.VerifyData(message, signature, HashAlgorithmName.SHA256));
                Assert.False(dotnet.VerifyData(changed, signature, HashAlgorithmName.SHA256));
            }
            using (ECDsa dotnet = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                ECParameters keys = dotnet.ExportParameters(true);
                // .NET's private scalar D, passed in base64url, must rebuild the same public
                // point. A .NET signature must then verify with CPLLCP256.verify and fail on the
                // changed message.
                CPLLCP256 same = CPLLCP256.fromPrivate(CPLLCP256.base64Url(keys.D));
                Assert.Equal(keys.Q.X, same.x);
                Assert.Equal(keys.Q.Y, same.y);
                signature = dotnet.SignData(message, HashAlgorithmName.SHA256);
                Assert.True(CPLLCP256.verify(same.x, same.y, message, signature));
                Assert.False(CPLLCP256.verify(same.x, same.y, changed, signature));
            }
        }
    }
}
