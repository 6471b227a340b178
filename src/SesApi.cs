#region

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Hammock;
using Hammock.Serialization;
using Hammock.Web;

using MailChimpAmazon.SES.Results;

#endregion

namespace MailChimpAmazon.SES {
    /// <summary>
    /// Wraps the service's REST calls. The URL and REST client are built once from the API key
    /// given at construction.
    /// </summary>
    public class SesApi {
        #region AWS SES Parameters

        internal const string ParamApiKey = "apikey";

        #endregion

        #region Api Endpoints and ApiKey

        private const string ApiUrlTemplate = "https://us{0}.sts.mailchimp.com/1.0/";
        private string _apiUrl;

        internal string Key { get; private set; }

        private string ApiUrl {
            get {
                // Computed once and cached. Key is only set in the constructor, so the cached URL
                // cannot go out of step with it.
                if (_apiUrl == null) {
                    try {
                        // Matches the digits directly after "-us" at the very end of the key.
                        var regex = new Regex("-us([0-9]+)$");
                        var match = regex.Match(Key);

                        string dataCenter = match.Groups[1].Value;
                        // SES_API_URL, when set, points the calls at another host.
                        _apiUrl = string.Format(Environment.GetEnvironmentVariable("SES_API_URL") ?? ApiUrlTemplate, dataCenter);
                    } catch (Exception e) {
                        // A null key makes Regex.Match throw. That failure is rethrown with the
                        // original as inner exception.
                        throw new Exception("Unable to work out API url for provided key.", e);
                    }
                }
                return _apiUrl;
            }
        }

        #endregion

        /// <summary>
        /// Create a new SesApi wrapper.
        /// </summary>
        /// <param name="key">Provide your MailChimp API key to use with this wrapper.</param>
        public SesApi(string key) {
            Key = key;
        }

        private RestClient _restClient;

        /// <summary>
        /// REST client used to build and execute AWS SES API Calls
        /// </summary>
        internal RestClient SesClient {
            get {
                // Built lazily on first call, so the key is only parsed when a request is actually
                // made. The same client then serves every later call.
                if (_restClient == null) {
                    // One JSON serializer instance both writes requests and reads responses into
                    // the result classes.
                    var serializer = new HammockDataContractJsonSerializer();

                    _restClient = new RestClient {
                        Authority = ApiUrl,
                        Serializer = serializer,
                        Deserializer = serializer
                    };

                    _restClient.AddHeader("User-Agent", ApiUserAgentName + "1");
                }

                return _restClient;
            }
        }

        private const string ApiUserAgentName = "RalroVex SES Wrapper";

        /// <summary>
        /// Get an account's current sending quota.
        /// If the daily_quota is -1, then the account is in the sandbox. In the sandbox, the Amazon SES system will throttle the send rate if the number of messages you attempt to send exceeds the max_send_rate. Which can currently be 1 message per second. (08-08-2011)
        /// </summary>
        /// <returns></returns>
        public GetSendQuotaResult GetSendQuota() {
            var client = SesClient;
            var request = CreateRequest("GetSendQuota");
            var response = client.Request<GetSendQuotaResult>(request);
            // Throws ApiException only when the response carries an inner exception. Otherwise the
            // deserialized entity is returned as is.
            checkForError(response);
            return response.ContentEntity;
        }
        


        /// <summary>
        /// Retrieve your sending statistics. Statistics are gathered at 15-minute intervals.
        /// </summary>
        public IEnumerable<GetSendStatisticsResult> GetSendStatistics() {
            var client = SesClient;
            var request = CreateRequest("GetSendStatistics");
            var response = client.Request<IEnumerable<GetSendStatisticsResult>>(request);
            checkForError(response);
            return response.ContentEntity;
        }

        /// <summary>
        /// Once the from_address has been verified, send an email with the from address you validated.
        /// </summary>
        /// <param name="subject">The email subject</param>
        /// <param name="htmlMessage">The email HTML message body</param>
        /// <param name="textMessage">The email text message body</param>
        /// <param name="fromEmail">The email address this message will be from</param>
        /// <param name="toEmailAddresses">The email addresses the email will be sent to</param>
        /// <param name="replyToEmails">Set the email addresses you would like replies to be sent to</param>
        /// <param name="trackOpens">Track if the email has been opened</param>
        /// <param name="trackClicks">Track if any of the links in the email have been clicked</param>
        /// <param name="tags">Tags that will be associated to the email</param>
        /// <returns></returns>
        public SendEmailResult SendEmail(
            string subject,
            string htmlMessage,
            string textMessage,
            EmailAddress fromEmail,
            IEnumerable<EmailAddress> toEmailAddresses,
            IEnumerable<string> replyToEmails = null,
            bool trackOpens = false,
            bool trackClicks = false,
            IEnumerable<string> tags = null
            ) {
            var client = SesClient;
            var request = CreateRequest("SendEmail", WebMethod.Post);

            #region Add parameters

            request.AddParameter("message[subject]", subject);

            request.AddParameter("message[html]", htmlMessage);

            // The text body is optional and left out entirely when null. The HTML body is always
            // sent.
            if (textMessage != null)
                request.AddParameter("message[text]", textMessage);
            // fromEmail must not be null. Its Name and Email go out as separate fields.
            request.AddParameter("message[from_email]", fromEmail.Email);
            request.AddParameter("message[from_name]", fromEmail.Name);

            // Recipients become indexed pairs. Two addresses give to_name[0], to_email[0],
            // to_name[1], to_email[1].
            int index = 0;
            foreach (var to in toEmailAddresses) {
                request.AddParameter(string.Format("message[to_name][{0}]", index), to.Name);
                request.AddParameter(string.Format("message[to_email][{0}]", index), to.Email);
                ++index;
            }

            if (replyToEmails != null) {
                // Each list restarts at zero, so reply_to and tags are numbered independently of
                // the recipients.
                index = 0;
                foreach (var reply in replyToEmails) {
                    request.AddParameter(string.Format("message[reply_to][{0}]", index), reply);
                    ++index;
                }
            }

            // bool.ToString sends "True" or "False".
            request.AddParameter("track_opens", trackOpens.ToString());
            request.AddParameter("track_clicks", trackClicks.ToString());

            if (tags != null) {
                index = 0;
                foreach (var tag in tags) {
                    request.AddParameter(string.Format("tags[{0}]", index), tag);
                    ++index;
                }
            }

            #endregion

            var response = client.Request<SendEmailResult>(request);
            // The entity is read before any error check, so throttled and rejected sends come back
            // as results instead of throwing.
            var result = response.ContentEntity;
            // Any other outcome, including a missing entity, goes through the usual error check.
            if (result == null || (result.aws_code != "Throttling" && result.aws_code != "MessageRejected")) {
                checkForError(response);
            } else {
                // Only these two codes reach here. Status and msg are replaced with fixed values
                // the caller can test.
                switch (result.aws_code) {
                    case "Throttling":
                        result.status = "throttled";
                        result.msg = "Not sent due to throttling";
                        break;
                    case "MessageRejected":
                        result.status = "rejected";
                        result.msg = "The message was rejected";
                        break;
                }
            }

            return result;
        }


        /// <summary>
        /// Returns a list of all email addresses that have been verified.
        /// </summary>
        public ListVerifiedEmailAddressesResult ListVerifiedEmailAddresses() {
            var client = SesClient;
            var request = CreateRequest("ListVerifiedEmailAddresses");
            var response = client.Request<ListVerifiedEmailAddressesResult>(request);
            checkForError(response);
            return response.ContentEntity;
        }

        /// <summary>
        /// Verify a email address. This will trigger a confirmation email to the address provided.
        /// </summary>
        public void VerifyEmailAddress(string emailAddess) {
            var client = SesClient;
            var request = CreateRequest("VerifyEmailAddress", WebMethod.Post);
            // Posts the address as the "email" parameter, which triggers the confirmation email.
            request.AddParameter("email", emailAddess);
            var response = client.Request(request);
            checkForError(response);
        }


        /// <summary>
        /// Remove an email address from the verified list.
        /// </summary>
        public void DeleteVerifiedEmailAddress(string emailAddess) {
            var client = SesClient;
            var request = CreateRequest("DeleteVerifiedEmailAddress", WebMethod.Post);
            request.AddParameter("email", emailAddess);
            var response = client.Request(request);
            checkForError(response);
        }


        /// <summary>
        /// Only a failure recorded in the response's InnerException is raised. It is kept as the
        /// ApiException's inner exception.
        /// </summary>
        private void checkForError(RestResponseBase response) {
            if (response.InnerException != null) {
                throw new ApiException("MailChimp Amazon SES Wrapper Exception", response.InnerException);
            }
        }

        /// <summary>
        /// Every call carries the API key as the "apikey" parameter. Path names the API method
        /// relative to the data-center URL, and GET is used unless another method is given.
        /// </summary>
        protected RestRequest CreateRequest(string path, WebMethod method = WebMethod.Get) {
            var request = new RestRequest {
                Method = method,
                Path = path
            };

            request.AddParameter(ParamApiKey, Key);

            return request;
        }
    }
}
