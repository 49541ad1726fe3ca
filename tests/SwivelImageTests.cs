/*
 * Drives SwivelImage against the helper through ImageHost and checks both the request targets the
 * helper logs and the events the control raises. The tests cover the parameterless constructor
 * reading the shipped settings, escaping of the username, a refresh dropped while another is in
 * flight, and the endpoint chosen by ImageType. They also cover failover across servers unless
 * ServerName pins one, self-signed HTTPS certificates, and the choice of proxy. Each test owns its
 * host and disposes it, which kills the helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using com.CydaLix.Taskbar.Tools;
using Xunit;

namespace com.CydaLix.Taskbar.Image.Tests
{
    public class SwivelImageTests
    {
        private static Settings SettingsOf(string username, params ServerSettings[] servers)
        {
            // PermitSelfSigned stays false unless a test sets it.
            return new Settings { Username = username, Servers = new List<ServerSettings>(servers) };
        }

        [Fact]
        public void DesignerConstructorLoadsShippedSettings()
        {
            // The parameterless constructor is expected to load the Settings.xml next to the
            // tests: user "demo" and one server named "local".
            var image = new SwivelImage();

            Assert.Equal("demo", image.Username);
            Assert.Equal(1, image.Settings.ServerCount);
            Assert.Equal("http://localhost:8080/image", image.Settings["local"].ImageUrl);
        }

        [Fact]
        public void ShowsImageOfSettingsUserAndDropsCallsInFlight()
        {
            using (var host = new ImageHost())
            {
                var image = host.Show(SettingsOf("demo &user", host.Server("a")));

                image.RefreshImage();
                // This second call comes while the first is pending, so it is expected to be
                // dropped: only one request is logged and one change is counted.
                image.RefreshImage();
                host.WaitForEvent();

                // The space becomes %20 and the ampersand %26, so "demo &user" is sent as
                // "demo%20%26user".
                Assert.Equal(new[] { "/image?username=demo%20%26user" }, host.Requests(1));
                Assert.Equal(1, host.Changes);
                Assert.Equal(200, image.Width);
                Assert.Equal(50, image.Height);

                // An empty username is still sent, as an empty query value.
                image.Username = "";
                image.RefreshImage();
                host.WaitForEvent();
                Assert.Equal("/image?username=", host.Requests(2)[1]);
            }
        }

        [Fact]
        public void ImageTypeChoosesUrlAndReloadsOnlyOnChange()
        {
            using (var host = new ImageHost())
            {
                var image = host.Show(SettingsOf("demo", host.Server("a")));

                // Setting ImageType starts a load by itself, without RefreshImage.
                image.ImageType = ImageType.Index;
                host.WaitForEvent();
                // Were the same value to reload, that request would still be in flight and drop the next one.
                image.ImageType = ImageType.Index;
                image.ImageType = ImageType.StringRequest;
                host.WaitForEvent();

                Assert.Equal(new[] { "/index?username=demo", "/string?username=demo" }, host.Requests(2));
            }
        }

        [Fact]
        public void FailsOverToNextServerUnlessServerNameIsSet()
        {
            using (var host = new ImageHost())
            {
                // The first server points at loopback port 1, where the connection is expected to
                // fail.
                var image = host.Show(SettingsOf("demo", host.Server("closed", "http://127.0.0.1:1"), host.Server("b")));

                // With no ServerName, the failure on "closed" should fall through to "b" and raise
                // no error event.
                image.RefreshImage();
                host.WaitForEvent();
                image.ServerName = "b";
                image.RefreshImage();
                host.WaitForEvent();
                // One change and one logged request come from the failover and one each from the
                // pinned server: two of each.
                Assert.Equal(2, host.Changes);
                Assert.Equal(2, host.Requests(2).Length);

                image.ServerName = "closed";
                image.RefreshImage();
                host.WaitForEvent();
                image.RefreshImage();
                host.WaitForEvent();

                // Pinned to "closed", neither refresh fails over, so the helper logs nothing new
                // and each call raises an error.
                Assert.Equal(2, host.Requests(2).Length);
                Assert.Equal(2, host.Errors.Count);
                Assert.IsType<WebException>(host.Errors[0].GetException());
                Assert.NotEqual(host.Errors[0].EventID, host.Errors[1].EventID);
                Assert.True(host.Errors[0].SameEvent(host.Errors[0].EventID));
                Assert.False(host.Errors[0].SameEvent(host.Errors[1].EventID));

                // Python source stands in for a server that answers with no image: each call reports it.
                ServerSettings text = host.Server("text");
                // A file URI to the script itself returns bytes that are not an image, and the
                // test expects ArgumentException.
                text.ImageUrl = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "image_server.py")).AbsoluteUri;
                image.ServerName = "text";
                image.Settings = SettingsOf("demo", text);
                image.RefreshImage();
                host.WaitForEvent();
                image.RefreshImage();
                host.WaitForEvent();
                // Errors three and four come from the two refreshes against the text server.
                Assert.Equal(4, host.Errors.Count);
                Assert.IsType<ArgumentException>(host.Errors[3].GetException());
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HttpsAcceptsSelfSignedOnlyWhenPermitted(bool permitSelfSigned)
        {
            using (var host = new ImageHost("--tls"))
            {
                // The process-wide protocol starts as Tls so the test can see it replaced by the
                // server's TlsType.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                ServerSettings server = host.Server("tls", "https://localhost:" + host.Port);
                server.SslEnabled = true;
                server.TlsType = SecurityProtocolType.Tls12;
                Settings settings = SettingsOf("demo", server);
                settings.PermitSelfSigned = permitSelfSigned;

                host.Show(settings).RefreshImage();
                host.WaitForEvent();

                Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
                // With permission the load succeeds once; without it the certificate failure is
                // reported as one error.
                Assert.Equal(permitSelfSigned ? 1 : 0, host.Changes);
                Assert.Equal(permitSelfSigned ? 0 : 1, host.Errors.Count);
                // The permission is the control's own: other HTTPS calls in the process still refuse the certificate.
                Assert.Throws<WebException>(() => new WebClient().DownloadData("https://localhost:" + host.Port + "/image"));
            }
        }

        [Fact]
        public void ProxyIsUsedUnlessAutomaticOrNoProxy()
        {
            using (var host = new ImageHost())
            {
                // The .invalid domain never resolves, so this request can only succeed through the
                // proxy.
                ServerSettings server = host.Server("proxied", "http://image.invalid");
                server.UseAutomaticProxy = false;
                server.Proxy = "http://127.0.0.1:" + host.Port;
                var image = host.Show(SettingsOf("demo", server));

                image.RefreshImage();
                host.WaitForEvent();
                // A proxied request carries the absolute URI, which shows it went through the
                // helper acting as proxy.
                Assert.Equal(new[] { "http://image.invalid/image?username=demo" }, host.Requests(1));

                // Both go direct, where image.invalid resolves nowhere.
                server.NoProxy = true;
                image.RefreshImage();
                host.WaitForEvent();
                server.NoProxy = false;
                server.UseAutomaticProxy = true;
                image.RefreshImage();
                host.WaitForEvent();
                Assert.Equal(2, host.Errors.Count);
                // A single logged line confirms neither direct attempt reached the helper.
                Assert.Single(host.Requests(1));
            }
        }
    }
}
