using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CloudSignIn;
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
        const string Callback = "https://driver.invalid/callback";
        readonly IWebProxy proxyWas = HttpClient.DefaultProxy;
        readonly X509Certificate2 certificate;
        HttpsStandIn server;

        public CloudTests()
        {
            using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        }

        public void Dispose()
        {
            HttpClient.DefaultProxy = proxyWas;
            server?.Dispose();
            certificate.Dispose();
        }

        HttpsStandIn Serve(Func<Request, Response> handler, bool asProxy = false)
        {
            server = new HttpsStandIn(certificate, handler);
            if (asProxy) HttpClient.DefaultProxy = server.Proxy;
            return server;
        }

        [Fact]
        public void Auth0SignsInThroughTheLoginPagesRenewsByRefreshTokenAndRefusesAWrongPassword()
        {
            var tenant = new Auth0Tenant("driver", "ann@example.com", "s3cret");
            Serve(tenant.Handle);
            string saved = null;
            int invalid = 0;
            using var auth0 = new SOLNOTECAuth0(server.Root, "driver", Callback, "https://api.example", "openid offline_access") { onToken = t => saved = t, onInvalidLogin = () => invalid++ };
            auth0.Link("ann@example.com", "s3cret");
            string first = auth0.access();
            Assert.NotEqual("", first);
            Assert.Equal(auth0.token, saved);
            auth0.invalidate();
            string renewed = auth0.access();
            Assert.NotEqual("", renewed);
            Assert.NotEqual(first, renewed);
            Assert.Equal(1, tenant.signIns);

            auth0.Link("ann@example.com", "wrong");
            Assert.Equal("", auth0.access());
            Assert.Equal("", auth0.access());
            Assert.Equal(1, invalid);
            Assert.True(auth0.isRefused);
            Assert.Equal(2, tenant.passwordPosts);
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
            using var b2c = new SOLNOTECAzureB2C("127.0.0.1:" + server.Port, "contoso.onmicrosoft.com", "B2C_1_signin", "driver", Callback, "openid offline_access") { onInvalidLogin = () => invalid++ };
            b2c.Link("ann@example.com", "s3cret");
            string first = b2c.access();
            Assert.NotEqual("", first);
            Assert.Equal("ann@example.com", b2c.claim("name"));
            b2c.invalidate();
            string renewed = b2c.access();
            Assert.NotEqual("", renewed);
            Assert.NotEqual(first, renewed);
            Assert.Equal(1, tenant.signIns);

            b2c.Link("ann@example.com", "wrong");
            Assert.Equal("", b2c.access());
            Assert.Equal(1, invalid);
            Assert.True(b2c.isRefused);
        }
    }
}
