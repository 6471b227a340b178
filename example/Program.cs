// The library's example: every SesApi call against the service at the key's data center
// (run it against stubs/SesServer with SES_API_URL set, as the README shows).

using System;

using MailChimpAmazon.SES;

var api = new SesApi(args[0]);
api.VerifyEmailAddress("ann@example.com");
api.VerifyEmailAddress("bob@example.com");
Console.WriteLine("Verified: " + api.ListVerifiedEmailAddresses());

var from = new EmailAddress("Ann", "ann@example.com");
var to = new[] { new EmailAddress("Carl", "carl@example.com"), new EmailAddress("Dora", "dora@example.com") };
Console.WriteLine("Sent: " + api.SendEmail("Hello", "<p>Hello</p>", "Hello", from, to, new[] { "bob@example.com" }, true, true, new[] { "welcome" }));
Console.WriteLine("Again: " + api.SendEmail("Hello", "<p>Hello</p>", "Hello", from, to));
Console.WriteLine("Unverified: " + api.SendEmail("Hello", "<p>Hello</p>", null, new EmailAddress("Eve", "eve@example.com"), to));

Console.WriteLine("Quota: " + api.GetSendQuota());
foreach (var point in api.GetSendStatistics())
    Console.WriteLine("Statistics: " + point);

api.DeleteVerifiedEmailAddress("bob@example.com");
Console.WriteLine("Verified: " + api.ListVerifiedEmailAddresses());
