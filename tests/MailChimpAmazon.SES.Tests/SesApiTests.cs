/*
 * Runs SesApi against an in-process SesServer. The constructor picks a free loopback port, starts
 * a server under /us1/ that takes the test key, and points SES_API_URL at that port. Each test
 * then calls SesApi and checks both the parsed results and what the server recorded in Sends.
 * Dispose stops the server, so the next test's server can start on a fresh port.
 */
using System;
using System.Net;
using System.Net.Sockets;

using MailChimpAmazon.SES.Results;

using SesServer;

using Xunit;

namespace MailChimpAmazon.SES.Tests {
    /// <summary>
    /// Each test gets its own stubs/SesServer on a free port, so the sends of one never throttle
    /// another's; xunit runs the tests of one class one after another.
    /// </summary>
    public class SesApiTests : IDisposable {
        private const string Key = "0123456789abcdef-us1";
        private readonly Server _server;
        private readonly int _port;
        private readonly SesApi _api = new SesApi(Key);
        private readonly EmailAddress _ann = new EmailAddress("Ann", "ann@example.com");

        public SesApiTests() {
            // Binding port 0 lets the system choose a free port; the listener is stopped again so
            // the server can claim that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // With the /us1/ prefix, the server strips that path and matches the rest as
            // 1.0/<call>.
            _server = new Server(string.Format("http://127.0.0.1:{0}/us1/", _port), Key);
            _server.Start();
            Environment.SetEnvironmentVariable("SES_API_URL", string.Format("http://127.0.0.1:{0}/us{{0}}/1.0/", _port));
        }

        public void Dispose() {
            _server.Stop();
        }

        /// <summary>
        /// Sends to two recipients with one reply-to address and one tag, with opens tracked and
        /// clicks not, so the server's record can be checked field by field.
        /// </summary>
        private SendEmailResult Send(EmailAddress from) {
            var to = new[] { new EmailAddress("Carl", "carl@example.com"), new EmailAddress("Dora", "dora@example.com") };
            return _api.SendEmail("Hello", "<p>Hello</p>", "Hello", from, to, new[] { "bob@example.com" }, true, false, new[] { "welcome" });
        }

        [Fact]
        public void VerifiedAddressesAreListed() {
            _api.VerifyEmailAddress("ann@example.com");
            _api.VerifyEmailAddress("bob@example.com");
            // The server keeps addresses in the order they were verified, so the expected array
            // lists them in call order.
            Assert.Equal(new[] { "ann@example.com", "bob@example.com" }, _api.ListVerifiedEmailAddresses().email_addresses);
        }

        [Fact]
        public void DeletedAddressLeavesTheOther() {
            _api.VerifyEmailAddress("ann@example.com");
            _api.VerifyEmailAddress("bob@example.com");
            _api.DeleteVerifiedEmailAddress("ann@example.com");
            Assert.Equal(new[] { "bob@example.com" }, _api.ListVerifiedEmailAddresses().email_addresses);
        }

        [Fact]
        public void SendEmailReachesEveryRecipient() {
            _api.VerifyEmailAddress(_ann.Email);
            var result = Send(_ann);
            Assert.Equal("sent", result.status);
            Assert.NotEmpty(result.message_id);
            var sent = Assert.Single(_server.Sends);
            Assert.Equal(new[] { ("Carl", "carl@example.com"), ("Dora", "dora@example.com") }, sent.To);
            Assert.Equal(new[] { "bob@example.com" }, sent.ReplyTo);
            Assert.Equal(new[] { "welcome" }, sent.Tags);
            Assert.True(sent.TrackOpens);
            Assert.False(sent.TrackClicks);
        }

        [Fact]
        public void SendQuotaCountsTheSend() {
            _api.VerifyEmailAddress(_ann.Email);
            Send(_ann);
            var quota = _api.GetSendQuota();
            // 200 and 1 are the Server constructor's default daily quota and max send rate.
            Assert.Equal(200, quota.daily_quota);
            Assert.Equal(1, quota.max_send_rate);
            Assert.Equal(1, quota.sent_last_24_hours);

            // A two-digit data center is reached at its own host.
            var us12 = new Server(string.Format("http://127.0.0.1:{0}/us12/", _port), "0123456789abcdef-us12");
            us12.Start();
            try {
                Assert.Equal(0, new SesApi("0123456789abcdef-us12").GetSendQuota().sent_last_24_hours);
            } finally {
                us12.Stop();
            }
        }

        [Fact]
        public void SendStatisticsShowDeliveryAttempts() {
            _api.VerifyEmailAddress(_ann.Email);
            Send(_ann);
            // The one send had two recipients, which fall into a single 15-minute group, giving 2
            // delivery attempts.
            Assert.Equal(2, Assert.Single(_api.GetSendStatistics()).delivery_attempts);
        }

        [Fact]
        public void ThrottledAndRejectedSendsComeBackAsResults() {
            _api.VerifyEmailAddress(_ann.Email);
            Send(_ann);
            // With the default max send rate of 1, a second send within a second finds one send in
            // the last second (1 >= 1), and the server answers Throttling.
            var throttled = Send(_ann);
            Assert.Equal("throttled", throttled.status);
            Assert.Equal("Not sent due to throttling", throttled.msg);
            // Eve was never verified, so the server answers MessageRejected, and Assert.Single
            // then shows that neither failed send was recorded.
            Assert.Equal("rejected", Send(new EmailAddress("Eve", "eve@example.com")).status);
            Assert.Single(_server.Sends);
        }

        [Fact]
        public void BadKeysRaise() {
            // The first key fails the server's key check with 403; the second asks for /us2/,
            // which no listener serves, so both are expected to surface as ApiException with the
            // cause inside.
            foreach (var key in new[] { "fedcba9876543210-us1", "0123456789abcdef-us2" })
                Assert.NotNull(Assert.Throws<ApiException>(() => new SesApi(key).GetSendQuota()).InnerException);
            // Assert.Throws needs the exact type, so a null key must raise a plain Exception and
            // not a subclass.
            var e = Assert.Throws<Exception>(() => new SesApi(null).GetSendQuota());
            Assert.Equal("Unable to work out API url for provided key.", e.Message);
        }
    }
}
