// Stand-in for the remote e-mail sending service: an HttpListener on 127.0.0.1 that answers
// SesApi's six calls (1.0/<call>) from state held in memory. It sends no mail.
// Arguments: prefix (e.g. http://127.0.0.1:8125/us1/), API key, [daily quota], [max send rate].

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Web;

namespace SesServer {
    public record Sent(DateTime Time, string From, (string Name, string Email)[] To, string Subject,
        string[] ReplyTo, string[] Tags, bool TrackOpens, bool TrackClicks);

    public class Server {
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _path;
        private readonly string _key;
        private readonly double _dailyQuota;
        private readonly double _maxSendRate;

        public List<string> Verified { get; } = new List<string>();
        public List<Sent> Sends { get; } = new List<Sent>();
        public List<DateTime> Rejected { get; } = new List<DateTime>();

        public Server(string prefix, string key, double dailyQuota = 200, double maxSendRate = 1) {
            _listener.Prefixes.Add(prefix);
            _path = new Uri(prefix).AbsolutePath;
            _key = key;
            _dailyQuota = dailyQuota;
            _maxSendRate = maxSendRate;
        }

        public static void Main(string[] args) {
            new Server(args[0], args[1], args.Length > 2 ? double.Parse(args[2]) : 200, args.Length > 3 ? double.Parse(args[3]) : 1).Start();
            Console.WriteLine("Listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start() {
            _listener.Start();
            new Thread(() => {
                try {
                    while (true)
                        Handle(_listener.GetContext());
                } catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) {
                    // Stop closed the listener.
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context) {
            var p = HttpUtility.ParseQueryString(context.Request.Url.Query);
            using (var reader = new StreamReader(context.Request.InputStream))
                p.Add(HttpUtility.ParseQueryString(reader.ReadToEnd()));
            var (status, body) = p["apikey"] != _key
                ? (403, new { msg = "Invalid API key" })
                : Answer(context.Request.Url.AbsolutePath.Substring(_path.Length), p);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(body));
            context.Response.Close();
        }

        private (int, object) Answer(string call, NameValueCollection p) {
            var now = DateTime.UtcNow;
            switch (call) {
                case "1.0/VerifyEmailAddress":
                    // The address counts as verified at once here, whereas the real service leaves
                    // it pending until the confirmation mail's link is followed.
                    if (!Verified.Contains(p["email"]))
                        Verified.Add(p["email"]);
                    Console.WriteLine("Would send a confirmation mail to " + p["email"]);
                    return (200, true);
                case "1.0/DeleteVerifiedEmailAddress":
                    Verified.Remove(p["email"]);
                    return (200, true);
                case "1.0/ListVerifiedEmailAddresses":
                    return (200, new { email_addresses = Verified });
                case "1.0/GetSendQuota":
                    return (200, new { daily_quota = _dailyQuota, max_send_rate = _maxSendRate, sent_last_24_hours = SentSince(now.AddDays(-1)) });
                case "1.0/GetSendStatistics":
                    // Bounces and complaints are always 0 here, whereas the real service counts
                    // those it receives for each 15-minute point.
                    return (200, Sends.Select(s => (s.Time, Attempts: s.To.Length, Rejects: 0))
                        .Concat(Rejected.Select(time => (Time: time, Attempts: 0, Rejects: 1)))
                        .GroupBy(e => new DateTime(e.Time.Ticks - e.Time.Ticks % Interval.Ticks))
                        .Select(g => new {
                            timestamp = g.Key.ToString("yyyy-MM-dd HH:mm:ss"), delivery_attempts = g.Sum(e => e.Attempts),
                            bounces = 0, complaints = 0, rejects = g.Sum(e => e.Rejects)
                        }));
                case "1.0/SendEmail":
                    return SendEmail(p, now);
                default:
                    return (404, new { msg = "Unknown call " + call });
            }
        }

        private (int, object) SendEmail(NameValueCollection p, DateTime now) {
            var from = p["message[from_email]"];
            if (string.IsNullOrEmpty(p["message[subject]"]) || string.IsNullOrEmpty(p["message[to_email][0]"]))
                return (400, new { msg = "message[subject] and message[to_email][0] are required" });
            if (!Verified.Contains(from)) {
                Rejected.Add(now);
                return (400, new { aws_code = "MessageRejected", msg = "Email address is not verified: " + from });
            }
            if (SentSince(now.AddSeconds(-1)) >= _maxSendRate || SentSince(now.AddDays(-1)) >= _dailyQuota)
                return (400, new { aws_code = "Throttling", msg = "Maximum sending rate exceeded" });
            var sent = new Sent(now, from,
                Indexed(p, "message[to_email]").Select((email, i) => (p[$"message[to_name][{i}]"], email)).ToArray(),
                p["message[subject]"], Indexed(p, "message[reply_to]"), Indexed(p, "tags"),
                bool.TryParse(p["track_opens"], out var opens) && opens, bool.TryParse(p["track_clicks"], out var clicks) && clicks);
            Sends.Add(sent);
            Console.WriteLine($"Sent '{sent.Subject}' from {from} to {string.Join(", ", sent.To.Select(t => t.Email))}");
            return (200, new { message_id = Guid.NewGuid().ToString("N"), status = "sent" });
        }

        private int SentSince(DateTime time) {
            return Sends.Count(s => s.Time > time);
        }

        private static string[] Indexed(NameValueCollection p, string name) {
            var values = new List<string>();
            while (p[$"{name}[{values.Count}]"] is string value)
                values.Add(value);
            return values.ToArray();
        }
    }
}
